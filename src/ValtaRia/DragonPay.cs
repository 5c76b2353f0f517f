/*
 * Distributes a payment amount across fee records in list order, maps single-letter gateway status
 * codes to an enum, and builds a lowercase hex SHA-1 digest. DistAdvancedPayment lowers Balance
 * directly, while DistAmount and AdjustNeg fill DistAmt and leave Balance unchanged.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ValtaRia {
  public static class DragonPay{
    public static readonly string[] DpCurrencyCode = { "", "PHP", "USD", "EUR" };

    public static void DistAdvancedPayment(List<DistAmountRec> fees, decimal amount){
      foreach (var fee in fees){
        if(fee.Balance > 0 && amount > 0){
          // Example: with balances 30 and 50 and an amount of 40, the balances end as 0 and 40;
          // once amount reaches 0, later fees are left as they are.
          if(fee.Balance < amount){
            amount -= fee.Balance;
            fee.Balance = 0;
          }else{
            fee.Balance -= amount;
            amount = 0;
          }
        }
      }
    }

    public static void DistAmount(List<DistAmountRec> fees, decimal amount, out decimal totNeg){
      totNeg = 0;
      foreach (var fee in fees){
        // A negative Balance falls below any non-negative amount, so it lands here: it is copied
        // to DistAmt and added to totNeg without reducing amount.
        if (fee.Balance < amount){
          fee.DistAmt = fee.Balance;
          if(fee.DistAmt < 0){
            totNeg += fee.DistAmt;
          }else{
            amount -= fee.DistAmt;
          }
        } else {
          fee.DistAmt = amount;
          amount = 0;
        }
      }
      // Any amount left after all balances goes to the last fee; an empty list leaves it
      // undistributed.
      if(amount > 0){
        int max = fees.Count;
        if (max > 0)
          fees[max - 1].DistAmt += amount;
      }
    }
    public static void AdjustNeg(List<DistAmountRec> fees, decimal amount){
      foreach(var fee in fees) {
        // Fees whose DistAmt is already at or above Balance get nothing; the others are raised by
        // up to the gap, in list order.
        if (fee.Balance > fee.DistAmt){
          var diff = fee.Balance - fee.DistAmt;
          if(diff >= amount){
            fee.DistAmt += amount;
            amount = 0;
          }else{
            fee.DistAmt += diff;
            amount -= diff;
          }
        }
      }
    }

    public static DpStatusCodes DpStatusToEnum(char status) {
      switch (status){
        case 'S': return DpStatusCodes.Success;
        case 'F': return DpStatusCodes.Failure;
        case 'P': return DpStatusCodes.Pending;
        case 'U': return DpStatusCodes.Unknown;
        case 'R': return DpStatusCodes.Refund;
        case 'K': return DpStatusCodes.Chargeback;
        case 'V': return DpStatusCodes.Void;
        case 'A': return DpStatusCodes.Authorized;
      }
      // Any other character, including lowercase letters, maps to None.
      return DpStatusCodes.None;
    }

    /// <summary>
    /// Each of the 20 hash bytes becomes two lowercase hex digits, giving 40 characters.
    /// </summary>
    public static string GetSHA1Digest(string message) { //hexa digest
      var data = Encoding.ASCII.GetBytes(message);
      var sha1 = new SHA1CryptoServiceProvider();
      var hashbytes = sha1.ComputeHash(data);
      var sb = new StringBuilder();
      for (int i = 0; i < hashbytes.Length; i++) {
        sb.Append(hashbytes[i].ToString("x2"));
      }
      return sb.ToString().ToLower();
    }
  }
}
