using System.Collections.Generic;
using MySqlConnector;

namespace ValtaRia {
    // Setup values the account controller reads through "using static ValtaRia.TGlobal".
    public static class TGlobal {
        public static class GlobSetup {
            public static string Db => TApp.Database;
        }
    }

    public static partial class Lms {
        // The billing schedule (the same table Account.BillPeriod reads) grouped by level and course.
        public static Dictionary<byte, Dictionary<ushort, List<LearnEnlistBillSchedRec>>> BillSched(MySqlCommand cm) {
            var result = new Dictionary<byte, Dictionary<ushort, List<LearnEnlistBillSchedRec>>>();
            foreach (var rec in GetLearnEnlistBillSched(cm, ResourceStrings.LookupString(21169))) {
                if (!result.TryGetValue(rec.Level, out var byCourse))
                    result.Add(rec.Level, byCourse = new Dictionary<ushort, List<LearnEnlistBillSchedRec>>());
                if (!byCourse.TryGetValue(rec.Course, out var list))
                    byCourse.Add(rec.Course, list = new List<LearnEnlistBillSchedRec>());
                list.Add(rec);
            }
            return result;
        }
    }
}

namespace ValtaRia {
    // Counts of rows added and deleted by one job, sent back to the client.
    public class AddedDeletedPair<TAdded, TDeleted> {
        public TAdded Added;
        public TDeleted Deleted;
        public AddedDeletedPair(TAdded added, TDeleted deleted) { Added = added; Deleted = deleted; }
    }
}
