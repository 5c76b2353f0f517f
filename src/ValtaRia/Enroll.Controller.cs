using MySqlConnector;
using System.Collections.Generic;
using System.Linq;

namespace ValtaRia
{
public static partial class Enroll
{
// Column and parameter names of the enrollment jobs (EnrollController.ClassScheds): SUB_TAKEN.SUB holds the enrollment number.
public const string Field_EnrollNo = "SUB", Field_Period = "PERIOD", Field_Level = "LEVEL";
/// <summary>
/// The enrolled subjects of the given students in a period, one row (student, subject) each.
/// Only entries of subs that parse as numbers go into the query.
/// </summary>
public static List<object[]> GetEnrolledSubjects(TConnection conn, ushort period, string subs)
{
  subs = string.Join(",", (subs ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => uint.TryParse(s, out _)));
  var res = new List<object[]>();
  using (new PooledReader(conn, out MySqlDataReader r, ResourceStrings.LookupString(125193) + subs + ResourceStrings.LookupString(125182),
    TConnection.Parameter(ResourceStrings.LookupString(125144), MySqlDbType.UInt16, period)))
    while (r.Read()) res.Add(new object[] { r.GetUInt32(0), r.GetUInt16(1) });
  return res;
}
}
}
