namespace TWebApi
{
    /// <summary>The texts a client sends for an unset value of each kind (see TWebUtil.ParamEmpty).</summary>
    public static class BaseApi
    {
        public const string TBlob = "", NumberNull = "0", MoneyNull = "0.00", NumberOff = "0", NumberOn = "1",
            MoneyOff = "0.00", MoneyOn = "1.00", DateNull = "0", TimeNull = "0";
    }
}
