using MySqlConnector;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TWebApi;
using ValtaRia.Controllers;

namespace ValtaRia
{
public static partial class Enroll
{
/// <summary>
/// Evaluates the regular flag of a student's enrollment in a period from the subjects of its classes (route enrolldata2);
/// with enroll set the flag is stored when it differs. Returns the flag (0 when there is no enrollment).
/// </summary>
public static byte EnrollData(TConnection conn, uint sub, ushort period, bool enroll)
{
  uint enrollNo = GetEnrollNo(conn, sub, period);
  if(enrollNo == 0) return 0;
  HashSet<ushort> subjectHash = EnrolledSubjects(conn, sub, period);
  return conn.ExecFunc(cm =>
  {
    EnrollNoCacheRec enrollNoRec = Lookup.EnrollNoCache.GetOrAdd(cm, enrollNo);
    byte regular = EnrolledRegular(cm, subjectHash, enrollNoRec.Curr, enrollNoRec.Year, TLookup.GetByte(cm, Lookup.Table_Period, Lookup.Field_Term, period));
    if(enroll && enrollNoRec.Regular != regular) SetEnrolledRegular(cm, enrollNo, regular);
    return regular;
  });
}
}

// The enrollment data of a student for a period as a table (route enrolldata): the enrollment record when the student is
// enrolled (old), else the student's own record (new), read by the queries of EnrollController.InitialData. True when old.
public static class TSqlBasics
{
    public static bool EnrollDataNewOld(TConnection conn, uint sub, ushort period, byte level, ushort course, byte periodTerm, int periodStart,
        byte autoEval, byte enrollMinBal, ref DataTable dataSource)
    {
        uint enrollNo = Enroll.GetEnrollNo(conn, sub, period);
        dataSource = new DataTable();
        using (new PooledReader(conn, out MySqlDataReader r, ResourceStrings.LookupString(enrollNo != 0 ? 103426 : 103999), enrollNo != 0
            ? TConnection.Parameter(ResourceStrings.LookupString(103437), MySqlDbType.UInt32, enrollNo)
            : TConnection.Parameter(ResourceStrings.LookupString(103684), MySqlDbType.UInt32, sub)))
            dataSource.Load(r);
        return enrollNo != 0;
    }
}

// The advisers of the pre-enlistment job (route preenlisted): a StudLevelAdviser puts the subjects the student pre-enlisted
// for the period on the subject adviser's list; SubjAdviser.Load caches their code, name and Shared value.
public sealed class StudLevelAdviser
{
    public StudLevelAdviser(TConnection conn, uint sub, ushort curr, ushort period) =>
        conn.NewDataReader(r => { Lookup.Instance.SubjAdviser.Pending.TryAdd((ushort)r.GetUInt32(0), true); return true; },
            "SELECT `pe`.`Subject` FROM `isis_sia`.`pre_enlist` `pe` INNER JOIN `isis_sia`.`enrollees` `e` ON (`e`.`Sub`=`pe`.`Sub` AND `e`.`Period`=@Period) WHERE `pe`.`Sub`=@Sub;",
            TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), TConnection.Parameter("Period", MySqlDbType.UInt16, period));
}

public sealed class SubjAdviser
{
    public readonly ConcurrentDictionary<ushort, bool> Pending = new ConcurrentDictionary<ushort, bool>();

    // Loads the listed subjects into the cache (an entry already there keeps its NSTP flag), then takes them off the list.
    public void Load(ConcurrentDictionary<ushort, EnrollController.SubjectRec> cache, TConnection conn)
    {
        ushort[] ids = Pending.Keys.ToArray();
        if (ids.Length == 0) return;
        conn.NewDataReader(r =>
        {
            var rec = new EnrollController.SubjectRec { code = r.GetStringOrNull(1), name = r.GetStringOrNull(2), Shared = r.GetUInt16(3) };
            cache.AddOrUpdate((ushort)r.GetUInt32(0), rec, (_, old) => { rec.NstpFlag = old.NstpFlag; return rec; });
            return true;
        }, "SELECT `Id`,`Code`,`Name`,`Shared` FROM `isis_sia`.`subj` WHERE `Id` IN (" + string.Join(",", ids) + ");");
        foreach (ushort id in ids) Pending.TryRemove(id, out _);
    }
}

public sealed class LookupAdvisers
{
    public readonly SubjAdviser SubjAdviser = new SubjAdviser();
}

public static partial class Lookup
{
    public static readonly LookupAdvisers Instance = new LookupAdvisers();
}
}
