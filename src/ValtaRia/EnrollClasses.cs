using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Http;
using MessagePack;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using ValtaRia.Controllers;
using System.Collections.Concurrent;
using System.Data.Common;

namespace ValtaRia
{
/// <summary>
/// Provides data caching and utility functions for the enrollment module.
/// </summary>
public static partial class Enroll
{
#region CurrLookups
/// <summary>
/// Compares curriculum details by year and term.
/// </summary>
private static Comparer<CurrDetRec> curr_det_cmp = Comparer<CurrDetRec>.Create((a, b) => (a.Year * 100 + a.Term).CompareTo(b.Year * 100 + b.Term));
/// <summary>
/// Sort clauses indexed by CurrDetOrderBy.
/// </summary>
private static string[] SortCurrDet = new string[] { ResourceStrings.LookupString(29758), ResourceStrings.LookupString(29737) };
/// <summary>
/// Curriculum detail record.
/// </summary>
[MessagePackObject]
public struct CurrDetRec
{
  /// <summary>
  /// MessagePack keys fix the serialized layout; reordering them breaks data already serialized
  /// with the old keys.
  /// </summary>
  [Key(0)] public ushort Subject;
  [Key(1)] public byte Year;
  [Key(2)] public byte Term;
  [Key(3)] public ushort Units;
  [Key(4)] public byte Optional;
}
public static List<CurrDetRec> GetCurrDet(MySqlCommand cm, ushort curr, CurrDetOrderBy orderBy)
{
  var currDetList = new List<CurrDetRec>();
  // orderBy indexes SortCurrDet, so the enum values and the array entries must stay aligned.
  // EnrolledRegular's binary search depends on the year-term order this query returns.
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_CurrDetSub + SortCurrDet[(int)orderBy],
    TConnection.Parameter(Lookup.Field_Curr, MySqlDbType.UInt16, curr)
  ))
    while(dr.Read())
      currDetList.Add(new CurrDetRec()
      {
        Subject = dr.GetUInt16(0), Year = dr.GetByte(1), Term = dr.GetByte(2), Units = dr.GetUInt16(3), Optional = dr.GetByte(4)
      });
  return currDetList;
}
public static Dictionary<ushort, bool> GetCurr(TConnection conn, ushort curr)
{
  using(new PooledCommand(conn, out MySqlCommand cm))
    return GetCurr(cm, curr);
}
public static Dictionary<ushort, bool> GetCurr(MySqlCommand cm, ushort curr)
{
  var curriculum = new Dictionary<ushort, bool>();
  // 0 means no curriculum and gives an empty dictionary. Each subject appears once, with value
  // false.
  if(curr == 0) return curriculum;
  using(MySqlDataReader dr = TConnection.NewReader(cm, Lookup.SQL_CurrDetSubSel,
    TConnection.Parameter(Lookup.Field_Curr, MySqlDbType.UInt16, curr)
  ))
    while(dr.Read())
      curriculum[dr.GetUInt16(0)] = false;
  return curriculum;
}
#endregion

}//Class
}//Ns
