/*
 * Plain record of fee, department, campus, Sub and Coa ids, with a balance and a distributed
 * amount.
 */
using System.Data.Common;
using MessagePack;
using MySqlConnector;
using ValtaRia;

namespace ValtaRia
{
    public class DistAmountRec
    {
        public ushort Fee;
        public byte Dept;
        public byte Campus;
        public uint Sub;
        public ushort Coa;
        public decimal Balance;
        public decimal DistAmt;
    }
}
