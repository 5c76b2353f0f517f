using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController
    {
        /// <summary>
        /// Builds a preview of fee reassessment for one period. Each row whose stored amount
        /// differs from the recomputed fee yields code, name, old and new amount. Rows that fail to
        /// compute go to errors instead.
        /// </summary>
        public async Task<IHttpActionResult> ReassessPreview()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestReassess>(Request);
                ushort period = req.Period;
                int progressId = req.ProgressId;
                List<string[]> changes = new List<string[]>();

                MySqlParameter pPeriod = TConnection.Parameter(ResourceStrings.LookupString(83105), MySqlDbType.UInt16, period);
                // The count uses the same appended condition and period parameter as the main
                // reader, so the progress total matches the rows walked. Rows later skipped by the
                // concession filter are still counted.
                uint count = TConvert.ToUInt(connection.ExecScalar(ResourceStrings.LookupString(83096) + req.Cond, pPeriod));
                TWebUtil.InitProgress(progressId, 0, count);

                HashSet<uint> concessionSubs = new HashSet<uint>();
                // A discount of zero turns the concession filter off. Otherwise only subs returned
                // by the concession query are reassessed.
                bool concession = req.Discount != 0;
                if (concession)
                {
                    int disMonth = TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
                    using (PooledReader rd = new PooledReader(connection, out MySqlDataReader r, ResourceStrings.LookupString(83150), pPeriod, TConnection.Parameter(ResourceStrings.LookupString(83161), MySqlDbType.UInt16, req.Discount), TConnection.Parameter(ResourceStrings.LookupString(83167), MySqlDbType.Int32, disMonth)))
                        while (r.Read())
                            concessionSubs.Add(r.GetUInt32(0));
                }

                List<string> errors = new List<string>();

                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                using (PooledReaderCommand rd = new PooledReaderCommand(connection, out MySqlDataReader r, out MySqlCommand cmd, ResourceStrings.LookupString(83866) + req.Cond, pPeriod))
                {
                    uint processed = 0;
                    while (r.Read())
                    {
                        if (++processed % 50 == 0)
                            TWebUtil.SetProgress(progressId, processed);

                        uint sub = r.GetUInt32(0);
                        decimal subject = TConvert.ToDecimal(r[1]);
                        if (concession && !concessionSubs.Contains(sub))
                            continue;

                        decimal fee = Account.ComputeAssess(connection, sub, period, out AssessError error);
                        if (error == AssessError.None)
                        {
                            // Rows whose recomputed fee equals the stored amount produce no entry.
                            if (subject != fee)
                            {
                                SubCacheRec subRec = subCache.GetOrAdd(cmd, sub);
                                changes.Add(new string[] { subRec.Code.TrimEnd(), subRec.Name.TrimEnd(), subject.ToString(), fee.ToString() });
                            }
                        }
                        else
                        {
                            SubCacheRec subRec = subCache.GetOrAdd(cmd, sub);
                            // The error code and name are joined with no separator. For example,
                            // code 3 and name "Chan" give "3Chan".
                            errors.Add(((byte)error).ToString() + subRec.Name.TrimEnd());
                        }
                    }
                }
                TWebUtil.CloseProgress(progressId);

                return TWebUtil.OkJson(new { changes, errors });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }
    }
}
