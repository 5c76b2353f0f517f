using System;
using System.Web.Http;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using ValtaRia;

namespace ValtaRia.Controllers
{
	public partial class TableController : ApiController
	{
        /// <summary>
        /// Returns "1" for "1" or "true" in any case, and "0" for any other value, including a
        /// missing setting.
        /// </summary>
        [HttpGet]
        [Route("enableimportdata")]
        public IHttpActionResult EnableImportData()
        {
            try
            {
                string val = TWebApi.TWebUtil.AppSettings("AllowImportData", string.Empty);
                return Ok(val == "1" || val.ToUpper() == "TRUE" ? "1" : "0");
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("progress")]
        public async Task<IHttpActionResult> Progress()
        {
            try
            {
                return await ProgressAsync();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        /// <summary>
        /// The TWebApi basic-auth filter runs before this action. The other wrappers here without
        /// the attribute do not get it.
        /// </summary>
        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("markvalue")]
        public async Task<IHttpActionResult> MarkValue()
        {
            try
            {
                return await MarkValueAsync();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("marktime")]
        public async Task<IHttpActionResult> MarkDateMin()
        {
            try
            {
                return await PostMarkTime();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("countsubaccts")]
        public async Task<IHttpActionResult> CountSubAccts()
        {
            try
            {
                return await PostCountSubAccts();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("savesignatories")]
        public async Task<IHttpActionResult> SaveSignatories()
        {
            try
            {
                return await PostSaveSignatories();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        /// <summary>
        /// Escapes text for use inside a single-quoted literal but adds no quotes. For example,
        /// O'Brien\x becomes O''Brien\\x, and null becomes an empty string.
        /// </summary>
        static string SqlText(string value)
        {
            return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Quotes each dot-separated part with backticks and doubles inner backticks. For example,
        /// db.my`t becomes `db`.`my``t`. A null name throws, and an empty name gives ``.
        /// </summary>
        static string SqlName(string name)
        {
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = "`" + parts[i].Replace("`", "``") + "`";
            return string.Join(".", parts);
        }

        [HttpPost]
        [Route("getsignatories")]
        public async Task<IHttpActionResult> GetSignatories()
        {
            try
            {
                return await PostGetSignatories();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("newcode")]
        public async Task<IHttpActionResult> NewCode()
        {
            try
            {
                return await PostNewCode();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("dbcheckrepair")]
        public async Task<IHttpActionResult> DbCheckRepair()
        {
            try
            {
                return await PostCheckRepairTables();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        #region cache

        /// <summary>
        /// The int is cast to TableIndex when used, and the route issues no SQL itself.
        /// </summary>
        public class RequestCacheDeleteRow
        {
            public int TableIndex;
            public uint Id;
        }

        [HttpPost]
        [Route("deleterow")]
        public async Task<IHttpActionResult> RequestDeleteRow()
        {
            try
            {
                RequestCacheDeleteRow req = await TWebApi.TWebUtil.RequestJson<RequestCacheDeleteRow>(Request);
                // Only the cached lookup row is dropped.
                TWebApi.TLookup.DeleteRow((TWebApi.TableIndex)req.TableIndex, req.Id);
                return TWebApi.TWebUtil.OkNull();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        public class RequestCacheDeleteCode
        {
            public int TableIndex;
            public string Code;
        }

        [HttpPost]
        [Route("deletecode")]
        public async Task<IHttpActionResult> RequestDeleteCode()
        {
            try
            {
                RequestCacheDeleteCode req = await TWebApi.TWebUtil.RequestJson<RequestCacheDeleteCode>(Request);
                TWebApi.TLookup.DeleteCode((TWebApi.TableIndex)req.TableIndex, req.Code);
                return TWebApi.TWebUtil.OkNull();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        /// <summary>
        /// Has no fields. The body is parsed, and a malformed body still ends in ErrorResult.
        /// </summary>
        public class RequestCacheDeleteSetup
        {
        }
        [HttpPost]
        [Route("deletesetup")]
        public async Task<IHttpActionResult> RequestDeleteSetup()
        {
            try
            {
                RequestCacheDeleteSetup req = await TWebApi.TWebUtil.RequestJson<RequestCacheDeleteSetup>(Request);
                // Setup is cached as row 1, the same row the branchconfig routes read.
                TWebApi.TLookup.DeleteRow(Lookup.Table_Setup, 1);
                return TWebApi.TWebUtil.OkNull();
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

        #endregion

        #region database backup

        public class RequestDatabaseBackupUrl
        {
            public string Database;
        }

        #endregion

		/// <summary>
		/// Web API creates a controller per request, so this static connection is shared by every
		/// request.
		/// </summary>
		static readonly TConnection Connection = new TConnection();
		static string cachedBranch = null;
		static ConcurrentDictionary<int, string> stringCache = new ConcurrentDictionary<int, string>();
		static DateTime lastRefreshTime = DateTime.Now.AddHours(-8);

        #region Request...
        public class RequestNewRecord
        {
            public string TableName;
            public TWebApi.RequestParam[] Pars;
            /// <summary>
            /// -1 disables the check. Otherwise each decimal digit is a Pars index, and short
            /// allows at most five digits.
            /// </summary>
            public short UniqIndex;
            public string UniqCond;

            public int ExecBefore;
            public int ExecAfter;
            /// <summary>
            /// -1 means all Pars. Otherwise it gives how many leading Pars form the statement.
            /// </summary>
            public short ExecPar;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateRecord
        {
            public string TableName;
            /// <summary>
            /// Null falls back to "Id".
            /// </summary>
            public string Field;
            public uint Id;
            /// <summary>
            /// Appended right after the id value, so it needs a leading " and".
            /// </summary>
            public string Cond;
            public TWebApi.RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;

            public int ExecBefore;
            public int ExecAfter;
            public short ExecPar;

            /// <summary>
            /// -1 means no cache invalidation.
            /// </summary>
            public int TableIndex;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            public TWebApi.RequestParam Par;
            public byte ExecAfter;
            public int TableIndex;
        }

        public class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public TWebApi.RequestParam[] Pars;
            public byte ExecAfter;
            public int TableIndex;
        }

        public class RequestDeleteRecord
        {
            public string TableName;
            /// <summary>
            /// Comma list of "table" or "table.field", checked before deleting.
            /// </summary>
            public string TranTables;
            public string TranCond;
            public uint Id;
            public string Cond;
            public byte ExecBefore;
            public byte ExecAfter;
            public TWebApi.RequestParam[] ExecPars;
            public int TableIndex;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }
        #endregion

        #region Request New Numbers
        public class RequestNewTranId
        {
            public string TranTable;
            /// <summary>
            /// Padded to two digits in the lock key. Values of 100 and up produce three.
            /// </summary>
            public byte DocType;
            public uint TranNo;
            /// <summary>
            /// Empty means the transaction table has no station column.
            /// </summary>
            public string StationField;
            /// <summary>
            /// Padded to five digits in the lock key, which covers the full ushort range.
            /// </summary>
            public ushort StationId;
            public ushort User;
        }
        public class RequestNewTranNo
        {
            public string TranTable;
            public byte DocType;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }
        #endregion

        #region Transaction
        #region Request RUD
        public class RequestTranDeleteItems
        {
            public string TranTable;
            public string TranDet;
            public uint Id;
            public uint TranNo;
            public byte DocType;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
        }
        public class RequestTranExist
        {
            public string Field;
            public string TranTables;
            public string Cond;
            public uint Id;
        }

        public class RequestMergeToId
        {
            public string TableName;
            public int MergeUnique;
            public uint OldId;
            public uint NewId;
            public string Tables;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }
        #endregion
        #endregion

        #region Query/Sql
        public class RequestQuery
        {
            /// <summary>
            /// Not plain SQL. Handlers run it through TSecurity.DecryptXpr first.
            /// </summary>
            public byte[] Sql;
            public TWebApi.RequestParam[] Pars;
        }
        public class RequestQueryProgress
        {
            public byte[] Sql;
            public TWebApi.RequestParam[] Pars;
            public int ProgressId;
        }
        public class RequestSqlQueryProgress
        {
            public int Index;
            public string[] Format;
            public TWebApi.RequestParam[] Pars;
            public int ProgressId;
        }
        public class RequestSqlQuery
        {
            /// <summary>
            /// Selects the Program.SqlQuery entry, which builds the SQL from Format.
            /// </summary>
            public int Index;
            public string[] Format;
            public TWebApi.RequestParam[] Pars;
        }
        #endregion

        #region Commands
        #region Request Ids
        public class RequestIdFromField
        {
            public string TableName;
            public string Field;
            public string Value;
        }

        public class RequestIdFromCond
        {
            public string TableName;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestSearchId
        {
            public string TableName;
            public uint Id;
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestSearchCode
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestSearchNext
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Operator;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestSearchLike
        {
            public string TableName;
            public string Field;
            public string Value;
            public byte[] Sql;
            public string OtherFields;
            public byte IsName;
            public byte IsWhere;
            public byte FullText;
            public string Cond;
            public ushort Limit;
            public TWebApi.RequestParam[] Pars;
        }
        #endregion

        #region Request Any
        public class RequestFieldFromId
        {
            public string TableName;
            public string Field;
            public uint Id;
        }

        public class RequestFieldsFromId
        {
            public string TableName;
            public string Fields;
            public uint Id;
        }

        public class RequestIdFieldArr
        {
            public string TableName;
            public string Field;
            public string Cond;
            public TWebApi.RequestParam[] Pars;
        }

        public class RequestIdCheckExist
        {
            public string Table;
            public string Cond;
        }

        public class RequestIdName
        {
            public string TableName;
            public string Name;
            public bool AutoCode;
            public bool Casing;
        }
        #endregion
        #endregion

        #region NonQuery
        public class RequestNonQuery
        {
            public byte[] Sql;
            public TWebApi.RequestParam[] Pars;
            public byte Multiple;
            public byte ExecBefore;
            public byte ExecAfter;
            public short ExecPar;

            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestChangePassword
        {
            public uint UserId;
            public byte UserType;
            public string OldPp;
            public string NewPp;
            public string Retype;

            public uint RUserId;//Request User
            public byte RUserType; //Request User
            public byte RActForm; //Request User
            public string RActInfo; //Request User
        }

        public class RequestInitPassword
        {
            public string TableName;
        }
        public class RequestResetTechSup
        {
            public string Menu;
        }
        #endregion

        public class RequestRetrieveFile
        {
            public string SaveFolder;
            public string Database;
            public string ImageTable;
            public uint ImageId;
            public string FileName;
        }

        public class RequestMarkValue
        {
            public string TableName;
            public string Field;
            public byte Value;
            public string UserField;
            public ushort User;
            public uint[] IdArr;
        }

        public class RequestMarkTime
        {
            public string TableName;
            public string Field;
            public string UserField;
            public ushort User;
            public IdCheckedRec[] Items;
        }

        public class RequestCountSubAccts
        {
            public string TableName; // GLTable
            public ushort Parent; // Parent account 
        }

        public class RequestSaveSignatories // be aware of Program.LoadUserActFormApprovalData
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public byte Level; // 0 - Own, 1 - Supervisor, 2 - Office Admin, 3 - Transaction, 4 - Report
            public string[][] Data;
        }

        public class RequestGetSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public byte Level;
        }

        public class RequestNewCode
        {
            public string TableName;
            public string Prefix;
            public byte Digits;
            public string Cond;
        }

		/// <summary>
		/// Logo fields are fixed to empty and 0 here, and branchconfigex fills them.
		/// </summary>
		[HttpGet]
		[Route("branchconfig")]
		public async Task<IHttpActionResult> BranchConfigGet()
		{
			try
			{
				// Awaiting a completed task continues synchronously and keeps the method async
				// without a real await.
				await Task.CompletedTask;
                string[] row = TWebApi.TLookup.GetRowX(Lookup.Table_Setup, 1);

				return TWebApi.TWebUtil.OkJson(new BranchRec
				{
                    id = Program.BranchId,
                    name = Program.BranchName,
                    nameHide = TWebApi.TLookup.GetByte(row, Lookup.Table_Setup, Lookup.Field_CompanyHide),
                    nameStyle = TWebApi.TLookup.GetString(row, Lookup.Table_Setup, Lookup.Field_CompanyStyle),
					address = Program.BranchAddress,
					telNo = Program.BranchTelNo,
					database = TApp.Database,
                    logo = string.Empty,
                    logoWidth = 0,
                    logoHeight = 0,
                    menuColor = TWebApi.TLookup.GetString(row, Lookup.Table_Setup, Lookup.Field_MenuColor),
                    others = Program.BranchOthers(),
                });
			}
			catch (Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

        [HttpGet]
        [Route("branchconfigex")]
        public async Task<IHttpActionResult> BranchConfigExGet()
        {
            try
            {
                await Task.CompletedTask;
                string[] row = TWebApi.TLookup.GetRowX(Lookup.Table_Setup, 1);
                // This byte is the key used to look up the logo file name in DbFilesSetupPics.
                byte pix = TWebApi.TLookup.GetByte(row, Lookup.Table_Setup, Lookup.Field_LogoMain);

                return TWebApi.TWebUtil.OkJson(new BranchRec
                {
                    id = Program.BranchId,
                    name = Program.BranchName,
                    nameHide = TWebApi.TLookup.GetByte(row, Lookup.Table_Setup, Lookup.Field_CompanyHide),
                    nameStyle = TWebApi.TLookup.GetString(row, Lookup.Table_Setup, Lookup.Field_CompanyStyle),
                    address = Program.BranchAddress,
                    telNo = Program.BranchTelNo,
                    database = TApp.Database,
                    logo = TWebApi.TLookup.GetStringX(Lookup.Table_DbFilesSetupPics, Lookup.Field_FileName, pix),
                    logoWidth = TWebApi.TLookup.GetUShort(row, Lookup.Table_Setup, Lookup.Field_LogoWidth),
                    logoHeight = TWebApi.TLookup.GetUShort(row, Lookup.Table_Setup, Lookup.Field_LogoHeight),
                    menuColor = TWebApi.TLookup.GetString(row, Lookup.Table_Setup, Lookup.Field_MenuColor),
                    others = Program.BranchOthers(),
                });
            }
            catch (Exception ex)
            {
                return new TWebApi.ErrorResult(ex);
            }
        }

		/// <summary>
		/// Setup is reloaded before the body is read, so the reload still happens when parsing the
		/// login data fails.
		/// </summary>
		[HttpPost]
		[Route("refresh")]
		public async Task<IHttpActionResult> Refresh()
		{
			try
			{
				Program.LoadSetup(Connection);
				TWebApi.RequestLoginData req = await TWebApi.TWebUtil.RequestJson<TWebApi.RequestLoginData>(Request);

				return Program.Login(req);
			}
			catch (Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}
    }
}
