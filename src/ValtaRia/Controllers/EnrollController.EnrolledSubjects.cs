using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
   /// <summary>
   /// Interface of ValtaRia for the maintenance of enrolled subjects.
   /// </summary>
   public partial class EnrollController: ApiController
   {
      [Route ("api/EnrollController/GetAllSubjectSchedule")]
      /// <summary>
      /// Retrieves schedule of all subjects from the Class table.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/GetAllSubjectSchedule; header: string authorization; body: JSON object "RequestSubjectSched".
      /// </remarks>
      public async Task<IHttpActionResult> GetAllSubjectSchedule ()
      {
         try {
            var J0 = await TWebUtil.RequestJson <RequestSubjectSched> (Request);
            var H3 = Lookup.ClassCache;
            var Ra = new List <String[]> ();
            // Cond enters the statement text between two fixed fragments. Period and Subject are
            // bound as UInt16 parameters.
            using (var H4 = new PooledReaderCommand (Connection, out var Z1, out var J1, String.Concat (ResourceStrings.LookupString (100890), J0.Cond, ResourceStrings.LookupString (101875)),
               TConnection.Parameter (ResourceStrings.LookupString (101836), MySqlDbType.UInt16, J0.Period),
               TConnection.Parameter (ResourceStrings.LookupString (101831), MySqlDbType.UInt16, J0.Subject)))
            {
               var Z2 = new MyReader (Z1);
               while (Z1.Read ()) {
                  var P8 = Z1.GetUInt32 (0);
                  var Rc = Z2.GetUInt16 (1);
                  var Rd = Z2.GetUInt16 (2);
                  var Re = Z2.GetUInt16 (3);
                  // Lookups go through J1 from the pooled command because Connection cannot run
                  // another command while Z1 is open.
                  var Rf = H3.GetOrAdd (J1, P8);
                  var Rg = TLookup.GetString (J1, Lookup.Table_Section, Lookup.Field_Code, Rf.Section);
                  var Rh = TLookup.GetString (J1, Lookup.Table_Sched, Lookup.Field_Name, Rc);
                  var Ri = TLookup.GetString (J1, Lookup.Table_Room, Lookup.Field_Code, Rd);
                  var Rj = TLookup.GetString (J1, Lookup.Table_Inst, Lookup.Field_CallName, Re);
                  // These 11 cells, in order, are the response layout: class code, section code,
                  // schedule name joined to room code, units, TF units, lab units, subject,
                  // section, department, class id and instructor call name.
                  Ra.Add (new String [11] { Rf.Code, Rg, String.Concat (Rh, ResourceStrings.LookupString (101695), Ri), Rf.Units.ToString (), Rf.TfUnits.ToString (), Rf.LabUnits.ToString (), Rf.Subject.ToString (), Rf.Section.ToString (), Rf.Dept.ToString (), P8.ToString (), Rj });
               }
            }
            return TWebUtil.OkJson (Ra);
         }
         catch (Exception Pv) {
            // Any exception, including a malformed body, becomes an ErrorResult instead of
            // propagating.
            return new ErrorResult (Pv);
         }
      }

      [Route ("api/EnrollController/GetAllEnrolledSubjectSchedule")]
      /// <summary>
      /// Retrieves schedule of all subjects from the EnrolledClass table.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/GetAllEnrolledSubjectSchedule; header: string authorization; body: JSON object "RequestEnrolledSubjectSched".
      /// </remarks>
      public async Task<IHttpActionResult> GetAllEnrolledSubjectSchedule ()
      {
         try {
            var Je = await TWebUtil.RequestJson <RequestEnrolledSubjectSched> (Request);
            var H3 = Lookup.ClassCache;
            var Ra = new List <String[]> ();
            // Unlike GetAllSubjectSchedule, no request text enters the statement. EnrollNo is
            // bound as UInt32 and Subject as UInt16.
            using (var H4 = new PooledReaderCommand (Connection, out var Z1, out var J1, ResourceStrings.LookupString (101144),
               TConnection.Parameter (ResourceStrings.LookupString (100911), MySqlDbType.UInt32, Je.EnrollNo),
               TConnection.Parameter (ResourceStrings.LookupString (100900), MySqlDbType.UInt16, Je.Subject)))
            {
               var Z2 = new MyReader (Z1);
               while (Z1.Read ()) {
                  var P8 = Z1.GetUInt32 (0);
                  var Rc = Z2.GetUInt16 (1);
                  var Rd = Z2.GetUInt16 (2);
                  var Re = Z2.GetUInt16 (3);
                  var Rf = H3.GetOrAdd (J1, P8);
                  var Rg = TLookup.GetString (J1, Lookup.Table_Section, Lookup.Field_Code, Rf.Section);
                  var Rh = TLookup.GetString (J1, Lookup.Table_Sched, Lookup.Field_Name, Rc);
                  var Ri = TLookup.GetString (J1, Lookup.Table_Room, Lookup.Field_Code, Rd);
                  var Rj = TLookup.GetString (J1, Lookup.Table_Inst, Lookup.Field_CallName, Re);
                  // Same 11-cell layout as GetAllSubjectSchedule, with the separator taken from a
                  // different resource string.
                  Ra.Add (new String [11] { Rf.Code, Rg, String.Concat (Rh, ResourceStrings.LookupString (100892), Ri), Rf.Units.ToString (), Rf.TfUnits.ToString (), Rf.LabUnits.ToString (), Rf.Subject.ToString (), Rf.Section.ToString (), Rf.Dept.ToString (), P8.ToString (), Rj });
               }
            }
            return TWebUtil.OkJson (Ra);
         }
         catch (Exception Pv) {
            return new ErrorResult (Pv);
         }
      }

      [Route ("api/EnrollController/TransferStudentSection")]
      /// <summary>
      /// Transfers the enrolled classes of a student to the classes of another section having the same sched.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/TransferStudentSection; header: string authorization; body: JSON object "RequestTransferSection".
      /// </remarks>
      public async Task<IHttpActionResult> TransferStudentSection ()
      {
         try {
            var Ll = await TWebUtil.RequestJson <RequestTransferSection> (Request);
            var IM = new List <(UInt32, UInt32, UInt16)> ();
            var Jk = TConnection.Parameter (ResourceStrings.LookupString (100754), MySqlDbType.UInt32, Ll.EnrollNo);
            var Jw = TConnection.Parameter (ResourceStrings.LookupString (100747), MySqlDbType.UInt32, Ll.Sub);
            var Jj = TConnection.Parameter (ResourceStrings.LookupString (100743), MySqlDbType.UInt16, Ll.Period);
            var Jl = TConnection.Parameter (ResourceStrings.LookupString (100862), MySqlDbType.UInt16, Ll.SectionTo);
            // These parameters start as 0 or empty and are reassigned before each use. The same
            // objects are shared by every matched row and every option.
            var Jx = TConnection.Parameter (ResourceStrings.LookupString (100852), MySqlDbType.UInt32, 0);
            var Jy = TConnection.Parameter (ResourceStrings.LookupString (100851), MySqlDbType.UInt32, 0);
            var Jm = TConnection.Parameter (ResourceStrings.LookupString (100845), MySqlDbType.UByte, 0);
            var Jn = TConnection.Parameter (ResourceStrings.LookupString (100836), MySqlDbType.UByte, 0);
            var Jo = TConnection.Parameter (ResourceStrings.LookupString (100830), MySqlDbType.UInt32, 0);
            var Jp = TConnection.Parameter (ResourceStrings.LookupString (100827), MySqlDbType.VarChar, string.Empty);
            var Jq = TConnection.Parameter (ResourceStrings.LookupString (100815), MySqlDbType.UInt16, 0);
            var Jr = TConnection.Parameter (ResourceStrings.LookupString (100809), MySqlDbType.UInt16, 0);
            var Js = TConnection.Parameter (ResourceStrings.LookupString (100802), MySqlDbType.UByte, 0);
            var Jt = TConnection.Parameter (ResourceStrings.LookupString (100667), MySqlDbType.UByte, 0);
            // All enrolled rows of the enrollment are kept in IM so each target row can be matched
            // against them while the second reader is open.
            using (var H4 = new PooledReader (Connection, out var Z1, ResourceStrings.LookupString (100662), Jk)) {
               while (Z1.Read ()) {
                  IM.Add ((Z1.GetUInt32 (0), Z1.GetUInt32 (1), Z1.GetUInt16 (2)));
               }
            }
            var Iv = 0;
            using (var H7 = new PooledReaderCommand (Connection, out var Io, out var P5, ResourceStrings.LookupString (100682), Jj, Jl))
            {
               while (Io.Read ()) {
                  var Pb = Io.GetUInt32 (0);
                  var Jc = Io.GetUInt16 (1);
                  // The match is the third value of each enrolled row against column 1 of the
                  // target section's rows. FindIndex takes the first match, and matched entries
                  // stay in IM, so a second target row with the same value moves the same enrolled
                  // row again.
                  var Ix = IM.FindIndex (m => m.Item3 == Jc);
                  if (Ix != -1) {
                     var Jz = IM [Ix].Item2;
                     Jx.Value = IM [Ix].Item1;
                     Jy.Value = Pb;
                     // Jy now holds the target class and keeps it for the option loop, because the
                     // insert below also takes Jy to attach copied options to that class.
                     TConnection.NewNonQuery (P5, ResourceStrings.LookupString (100483), Jy, Jx);
                     var Jd = Enroll.GetGrOpt (P5, Jz);
                     var Je = Enroll.GetGrOpt (P5, Pb);
                     var Jf = false;
                     foreach (var Jg in Jd) {
                        // An old option counts as present in the new class only when TermNo, GrCom
                        // and No all match. Otherwise it is copied with its other fields, so the
                        // rows re-pointed below always get an option id that exists in the new
                        // class.
                        var Jh = Je.FindIndex (m => m.TermNo == Jg.TermNo && m.GrCom == Jg.GrCom && m.No == Jg.No);
                        UInt32 Ji;
                        if (Jh == -1) {
                           Jm.Value = Jg.TermNo;
                           Jn.Value = Jg.GrCom;
                           Jo.Value = Jg.Test;
                           Jp.Value = Jg.Description;
                           Jq.Value = Jg.Total;
                           Jr.Value = Jg.Rate;
                           Js.Value = Jg.MinGrade;
                           Jt.Value = Jg.No;
                           TConnection.NewNonQuery (P5, ResourceStrings.LookupString (100562), out long IJ, out int IK, Jy, Jm, Jn, Jo, Jp, Jq, Jr, Js, Jt);
                           // The insert id arrives as long and is narrowed to UInt32 to match the
                           // option Id type.
                           Ji = (UInt32) IJ;
                           Jf = true;
                        }
                        else {
                           Ji = Je [Jh].Id;
                        }
                        var Ju = TConnection.Parameter (ResourceStrings.LookupString (101303), MySqlDbType.UInt32, Jg.Id);
                        var Jv = TConnection.Parameter (ResourceStrings.LookupString (101292), MySqlDbType.UInt32, Ji);
                        // Moves the rows selected by Jw from the old option id Ju to Jv, whether
                        // Jv was found or just inserted.
                        TConnection.NewNonQuery (P5, ResourceStrings.LookupString (101285), Jv, Ju, Jw);
                     }
                     // Both classes change their head count, so both count entries are dropped.
                     // The grade option object of the new class is dropped only when options were
                     // inserted into it.
                     Lookup.ClassCountCache.Delete (Pb, true);
                     Lookup.ClassCountCache.Delete (Jz, true);
                     if (Jf) {
                        TLookup.ObjectCache.Delete (new LookupObject () { Id = Pb, ObjectIndex = Lookup.Object_GrOpt }, true);
                     }
                     Iv++;
                  }
               }
            }
            // Iv counts moved classes. When it is 0, nothing runs after the loops: no update with
            // SectionTo and EnrollNo, the cached enrolled classes stay, and nothing is logged. The
            // count is returned either way.
            if (Iv > 0) {
               Connection.ExecNonQuery (ResourceStrings.LookupString (101345), Jl, Jk);
               TLookup.DeleteObject (Lookup.Object_EnrolledClasses, Ll.EnrollNo);
               // Logged once per request, with the enrollment number and target section in the
               // text.
               TSql.UserAct (Connection, Ll.UserId, Ll.UserType, 91, 2, 0, String.Format (ResourceStrings.LookupString (101155), Ll.EnrollNo, Ll.SectionTo));
            }
            return TWebUtil.OkJson (Iv);
         }
         catch (Exception Pv) {
            return new ErrorResult (Pv);
         }
      }

      [Route ("api/EnrollController/GetStudentEnrollmentValidated")]
      /// <summary>
      /// Retrieves enrollment validation state of enrolled subjects of a student.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/GetStudentEnrollmentValidated; header: string authorization; body: string PeriodStudId.
      /// </remarks>
      public async Task<IHttpActionResult> GetStudentEnrollmentValidated ()
      {
         try {
            var Ea = await Request.Content.ReadAsStringAsync ();
            // The body is raw text split at the first comma. For "1234,5", 1234 is parsed as
            // UInt32 and 5 as UInt16, in the positions where DeleteAllEnlistedSubject passes Sub
            // and Period. Without a comma IndexOf gives -1 and Substring throws. Non-numeric or
            // out-of-range parts throw from Parse. Either way the result is an ErrorResult.
            var Jx = Ea.IndexOf (',');
            var Jy = UInt32.Parse (Ea.Substring (0, Jx));
            var Jz = UInt16.Parse (Ea.Substring (Jx + 1));
            var K9 = Enroll.GetEnrollNo (Connection, Jy, Jz);
            var Ka = Lookup.EnrollNoCache.GetOrAddX (K9);
            // A null cache entry is answered with 0 rather than an error.
            return Ok ((Ka == null) ? (byte) 0 : Ka.Validated);
         }
         catch (Exception Pv) {
            return new ErrorResult (Pv);
         }
      }

      [Route ("api/EnrollController/DeleteAllEnlistedSubject")]
      /// <summary>
      /// Deletes all enrolled subjects of a student in a period.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/DeleteAllEnlistedSubject; header: string authorization; body: JSON object "RequestDelAllSubj".
      /// </remarks>
      public async Task<IHttpActionResult> DeleteAllEnlistedSubject ()
      {
         try {
            var J0 = await TWebUtil.RequestJson <RequestDelAllSubj> (Request);
            // C# keeps a local function in scope across its whole method, so the one below can be
            // used here.
            var K6 = Connection.ExecFunc <int> (CmdDelAllSubj);

            int CmdDelAllSubj (MySqlCommand
               cmd)
            {
               var EnrollNo = Enroll.GetEnrollNo (cmd, J0.Sub, J0.Period);
               var Resp = Account.AssessLockedValidated (Connection, EnrollNo, J0.EditOffEnr);
               // A nonzero code stops before anything is deleted. It goes back as a normal JSON
               // result, not an error, and no activity is logged.
               if (Resp != 0) {
                  return Resp;
               }
               Enroll.DeleteEnrolledClasses (cmd, EnrollNo);
               // Only when AutoRegular is true in the Setup row with key 1 is the enrollment set
               // to 0 after its classes are gone.
               if (TLookup.GetBoolean (cmd, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1)) {
                  Enroll.SetEnrolledRegular (cmd, EnrollNo, (Byte) 0);
               }
               return 0;
            }

            if (K6 != 0) {
               return TWebUtil.OkJson (K6);
            }
            // Logged only after a successful delete, with the period in the text.
            TSql.UserAct (Connection, J0.UserId, J0.UserType, J0.ActForm, 3, J0.Sub, String.Format (ResourceStrings.LookupString (101693), J0.Period));
            return TWebUtil.OkNull ();
         }
         catch (Exception Pv) {
            return new ErrorResult (Pv);
         }
      }

      [Route ("api/EnrollController/GetUnifastSubs")]
      /// <summary>
      /// Retrieves student records with course, year, campus and amount for the UniFAST report.
      /// </summary>
      /// <remarks>
      /// POST api/EnrollController/GetUnifastSubs; header: string authorization; body: JSON object "RequestUnifastSubs".
      /// </remarks>
      public async Task<IHttpActionResult> GetUnifastSubs ()
      {
         try {
            var J0 = await TWebUtil.RequestJson <RequestUnifastSubs> (Request);
            var Ra = new List <String[]> ();
            var H6 = Lookup.SubCache;
            Byte Ry = 0;
            var Rz = String.Empty;
            // A LeftJoin of 1 selects one join fragment and any other value the other. Street,
            // Address and Where enter the statement text as sent.
            using (var H4 = new PooledReaderCommand (Connection, out var Z1, out var J1, String.Concat (new String [] { ResourceStrings.LookupString (112289), J0.LeftJoin == 1 ? ResourceStrings.LookupString (112174) : ResourceStrings.LookupString (112183), ResourceStrings.LookupString (112168), J0.Street, ResourceStrings.LookupString (100789), J0.Address, J0.Where })))
            {
               while (Z1.Read ()) {
                  // The 28 cell positions are the response layout. Cell 0 holds the id from column
                  // 0, cells 5 and 6 hold reader columns 1 and 2, cells 23 to 26 hold the course
                  // values and campus code, and cell 27 holds the decimal from column 7.
                  var Cw = new String [28];
                  var Sa = Z1.GetUInt32 (0);
                  var Sb = H6.GetOrAdd (J1, Sa);
                  String Sc, Sd, Se;
                  Byte Sf;
                  // Column 3 goes through TConvert.ToUShort rather than a typed getter. A value of
                  // 0 leaves columns 4 to 6 unread: the name is empty, cells 24 and 25 get the
                  // same resource text, and campus is 0.
                  var Sg = TConvert.ToUShort (Z1 [3]);
                  if (Sg != 0) {
                     Sc = TLookup.GetString (J1, Lookup.Table_Course, Lookup.Field_Name, Sg);
                     Sd = Z1.GetByte (4).ToString ();
                     Se = Z1.GetByte (5).ToString ();
                     Sf = Z1.GetByte (6);
                  }
                  else {
                     Sc = String.Empty;
                     Sd = Se = ResourceStrings.LookupString (100756);
                     Sf = 0;
                  }
                  // A value of 0 skips the lookup and leaves the cell empty.
                  var Sh = Sb.Disability == 0 ? String.Empty : TLookup.GetString (J1, Lookup.Table_Disability, Lookup.Field_Name, Sb.Disability);
                  var Si = Sb.Tribe == 0 ? String.Empty : TLookup.GetString (J1, Lookup.Table_Tribe, Lookup.Field_Name, Sb.Tribe);
                  // Ry and Rz hold the campus of the previous row, so the code is looked up only
                  // when the campus changes between consecutive rows. Their start values, 0 and
                  // empty, equal the result for campus 0.
                  if (Sf != Ry) {
                     Rz = Sf == 0 ? String.Empty : TLookup.GetString (J1, Lookup.Table_Campus, Lookup.Field_Code, Sf);
                     Ry = Sf;
                  }
                  Cw [0] = Sa.ToString ();
                  Cw [1] = Sb.Code;
                  Cw [2] = Sb.Name;
                  Cw [3] = Sb.MiddleName;
                  Cw [4] = Sb.Sex.ToString ();
                  // DBNull.ToString gives an empty string, so a null column yields an empty cell.
                  Cw [5] = Z1 [1].ToString ();
                  Cw [6] = Z1 [2].ToString ();
                  Cw [7] = Sb.Email;
                  Cw [8] = Sb.HomeZip.ToString ();
                  Cw [9] = Sb.BirthDate.ToString ();
                  Cw [10] = Sb.CpNo;
                  Cw [11] = Sb.FaName;
                  Cw [12] = Sb.FaFirst;
                  Cw [13] = Sb.FaMiddle;
                  Cw [14] = Sb.FaIncome.ToString ();
                  Cw [15] = Sb.MoName;
                  Cw [16] = Sb.MoFirst;
                  Cw [17] = Sb.MoMiddle;
                  Cw [18] = Sb.MoIncome.ToString ();
                  Cw [19] = Sb.GuName;
                  Cw [20] = Sh;
                  Cw [21] = Si;
                  Cw [22] = Sb.Lrn.ToString ();
                  Cw [23] = Sc;
                  Cw [24] = Sd;
                  Cw [25] = Se;
                  Cw [26] = Rz;
                  Cw [27] = Z1.GetDecimal (7).ToString ();
                  Ra.Add (Cw);
               }
            }
            return TWebUtil.OkJson (Ra);
         }
         catch (Exception Pv) {
            return new ErrorResult (Pv);
         }
      }
   }
}
