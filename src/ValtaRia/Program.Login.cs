using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using ValtaRia.Controllers;

namespace ValtaRia {
public partial class Program {

public static byte BranchId { get { return ReservedCode; } set { ReservedCode = value; } }
public static string BranchName { get { return ReservedNote; } set { ReservedNote = value; } }
public static string BranchAddress { get { return ReservedLabel; } set { ReservedLabel = value; } }
public static string BranchTelNo { get { return ReservedTag; } set { ReservedTag = value; } }
public static string BranchField { get { return ReservedPrefix; } set { ReservedPrefix = value; } }

public static string[] BranchOthers()
{
   var Setup = TLookup.GetTableRowX(Lookup.Table_Setup, 1);
   return new string[] {
      Setup.GetNumericString(Lookup.Field_MultiCampus),
      Setup.GetNumericString(Lookup.Field_DisableAdmission)
   };
}

public static bool LoginTables(UserType userType, out TableIndex tableIndex, out TableIndex tablePhoto)
{
   if (userType==UserType.Student || userType==UserType.Parent) {
      tableIndex=Lookup.Table_Sub; tablePhoto=Lookup.Table_DbFilesSubPhoto;
      return true;
   } else if (userType==UserType.Admin) {
      tableIndex=Lookup.Table_Users; tablePhoto=Lookup.Table_DbFilesUsersPhoto;
      return true;
   } else if (userType==UserType.Instructor) {
      tableIndex=Lookup.Table_Inst; tablePhoto=Lookup.Table_DbFilesInstPhoto;
      return true;
   } else {
      tableIndex=(TableIndex)(-1); tablePhoto=(TableIndex)(-1);
      return false;
   }
}

public static IHttpActionResult Login(RequestLoginData data) {
   UserType userType=(UserType)data.UserType;
   TableIndex tableIndex, tablePhoto;
   if (!LoginTables(userType, out tableIndex, out tablePhoto)) return TWebUtil.OkNull();
   UInt32 rowId=TLookup.GetCodeId(tableIndex, data.Cc); if (rowId==0) return TWebUtil.OkNull();
   TLookup.TableRow userRow=null;
   SubCacheRec cacheRec=null;
   string password; UInt32 photo; byte campus; string photoName;
   if (userType==UserType.Student || userType==UserType.Parent) {
      cacheRec=Lookup.SubCache.GetOrAddX(rowId);
      password=userType==UserType.Student ? cacheRec.Passwordh : cacheRec.ParentPwd;
      photo=cacheRec.Photo; campus=cacheRec.Campus;
      photoName=TLookup.GetTableRowX(Lookup.Table_DbFilesSubPhoto, photo).GetString(Lookup.Field_FileName);
   } else {
      userRow=TLookup.GetTableRowX(tableIndex, rowId);
      password=userRow.GetString(Lookup.Field_Passwordh);
      photo=UInt32.Parse(userRow.GetNumericString(Lookup.Field_Photo));
      campus=Byte.Parse(userRow.GetNumericString(Lookup.Field_Campus));
      photoName=TLookup.GetTableRowX(tablePhoto, photo).GetString(Lookup.Field_FileName);
   }
   if (TSecurity.Hash256(data.Pp)!=password) return TWebUtil.OkNull();
   if (BranchId!=0 && campus!=BranchId) return TWebUtil.OkNull();
   //
   TLookup.TableRow Setup=TLookup.GetTableRowX(Lookup.Table_Setup, 1);
   string govtCode=Setup.GetNumericString(Lookup.Field_Govt);
   uint schoolCode=TConvert.FastUInt(Setup.GetNumericString(Lookup.Field_School));
   string region=Setup.GetString(Lookup.Field_Region);
   string division=Setup.GetString(Lookup.Field_Division);
   ushort expPayRec=TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_ExpPayRec));
   ushort gcashRec=TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_GCashRec));
   if (Setup.GetNumericString(Lookup.Field_MultiCampus)!="2") campus=0; // not isolated branch
   string branchAddress=campus==0 ? string.Empty : TLookup.GetStringX(Lookup.Table_Campus, Lookup.Field_Address, campus);
   decimal x=rowId*1.90817263544536271809m;
   string capSep=Math.Truncate((x-Math.Truncate(x))*100000m).ToString();
   int today=TConvert.ToDateMin(DateTime.Now);
   string[] appSettingsCols=data.AppSettings.Split(',');
   string appSettings=string.Empty;
   if (data.AppSettings.Length>0) for (int i=0; i<appSettingsCols.Length; i++)
      appSettings+="\u007C"+TWebUtil.AppSettings(appSettingsCols[i], string.Empty);
   string appSettingsResult=appSettings.Length==0 ? string.Empty : appSettings.Substring(1);
   //
   switch ((UserType)data.UserType) {
      case UserType.Admin: {
         TLookup.TableRow UserLevel=TLookup.GetTableRowX(Lookup.Table_UserLevel,
            Byte.Parse(userRow.GetString(Lookup.Field_Level)));
         var menu=UserLevel.GetString(Lookup.Field_Menu);
         var priv=UserLevel.GetString(Lookup.Field_Priv);
         string period=userRow.GetNumericString(Lookup.Field_Period);
         TLookup.TableRow Period=TLookup.GetTableRowX(Lookup.Table_Period, UInt16.Parse(period));
         var periodName=Period.GetString(Lookup.Field_Name);
         byte termCode=Byte.Parse(Period.GetNumericString(Lookup.Field_Term));
         int start=Int32.Parse(Period.GetNumericString(Lookup.Field_NStart));
         int age=Int32.Parse(Period.GetNumericString(Lookup.Field_DateAge));
         return TWebUtil.OkJson(new cb<uint, string, string, string, int, string, uint, string, string,
            uint, string, string, string, string, string, string, byte, int, int,
            bool, bool, string, bool, bool, ushort, ushort, bool, string, string,
            bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool,
            bool, bool, bool, bool, bool, ushort, ushort, byte, bool, bool, bool, byte, byte,
            byte, string, byte, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool,
            bool, bool, string, string, string, string, string, string, string, string, string,
            string, string, string, byte, byte>(
               rowId, data.Cc, userRow.GetString(Lookup.Field_Name), capSep, today, appSettingsResult,
               photo, photoName, govtCode,
               schoolCode, region, division, menu, priv,
               period, periodName, termCode, start, age,
               Setup.GetBoolean(Lookup.Field_MajorMinor), Setup.GetBoolean(Lookup.Field_CheckPrereq),
               Setup.GetNumericString(Lookup.Field_EnrollMinBal), Setup.GetBoolean(Lookup.Field_EnrollChangeYear),
               Setup.GetBoolean(Lookup.Field_EnrollBlockFailed), expPayRec, gcashRec,
               Setup.GetBoolean(Lookup.Field_IncExpire),
               userRow.GetNumericString(Lookup.Field_SchedStart), userRow.GetNumericString(Lookup.Field_SchedEnd), userRow.GetBoolean(Lookup.Field_SchedQtrLong),
               Setup.GetBoolean(Lookup.Field_AssDownPlan), Setup.GetBoolean(Lookup.Field_AssTotMisc),
               Setup.GetBoolean(Lookup.Field_AssTotLab), Setup.GetBoolean(Lookup.Field_AssTotOther),
               Setup.GetBoolean(Lookup.Field_AssTotSupp), Setup.GetBoolean(Lookup.Field_AssTotDisc),
               Setup.GetBoolean(Lookup.Field_AssParentFee), Setup.GetBoolean(Lookup.Field_AssPrevBal),
               Setup.GetBoolean(Lookup.Field_AssDownFirstPay), Setup.GetBoolean(Lookup.Field_AssApproved),
               Setup.GetBoolean(Lookup.Field_AssStudSign), Setup.GetBoolean(Lookup.Field_AssStudNote),
               Setup.GetBoolean(Lookup.Field_AssStmtAcct), Setup.GetBoolean(Lookup.Field_AssShowTfAmt),
               Setup.GetBoolean(Lookup.Field_AssShowDue), Setup.GetBoolean(Lookup.Field_AssLongSize),
               Setup.GetBoolean(Lookup.Field_StudHideAssess), Setup.GetBoolean(Lookup.Field_StudHideStmtAcct),
               TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_CoeHeight)),
               TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_CoeTopMargin)),
               TConvert.FastByte(Setup.GetNumericString(Lookup.Field_CorTopMargin)),
               Setup.GetBoolean(Lookup.Field_CorShowLogo), Setup.GetBoolean(Lookup.Field_Year1Auto),
               Setup.GetBoolean(Lookup.Field_Year0Auto),
               TConvert.FastByte(userRow.GetNumericString(Lookup.Field_Master)), // master password level
               TConvert.FastByte(userRow.GetNumericString(Lookup.Field_Dept)), // user's department
               campus, branchAddress, TConvert.FastByte(Setup.GetNumericString(Lookup.Field_MainCampus)),
               DpEnable, Setup.GetBoolean(Lookup.Field_DisableEnrollAuto), Setup.GetBoolean(Lookup.Field_AutoRegular),
               Setup.GetBoolean(Lookup.Field_NoRoundGrade), Setup.GetBoolean(Lookup.Field_NoMissGrade),
               Setup.GetBoolean(Lookup.Field_EnrollHideNoSched), Setup.GetBoolean(Lookup.Field_EnableEnrollData),
               Setup.GetBoolean(Lookup.Field_AssessLock), Setup.GetBoolean(Lookup.Field_NoEvalNoEnroll),
               Setup.GetBoolean(Lookup.Field_SchedOnlyAssInst),
               Setup.GetBoolean(Lookup.Field_JevSumDept), Setup.GetBoolean(Lookup.Field_OrAutoNo),
               Setup.GetString(Lookup.Field_RegOffice), Setup.GetString(Lookup.Field_RegName),
               Setup.GetString(Lookup.Field_RegPosition), Setup.GetString(Lookup.Field_RegLgu),
               Setup.GetString(Lookup.Field_RegAddr), Setup.GetString(Lookup.Field_RegPhone), Setup.GetString(Lookup.Field_RegWeb),
               Setup.GetString(Lookup.Field_Autonomy), Setup.GetString(Lookup.Field_AutonomyRes),
               Setup.GetString(Lookup.Field_GradeCodes), Setup.GetString(Lookup.Field_GradeCodeUnit),
               Setup.GetString(Lookup.Field_TorLastLine), Setup.GetByte(Lookup.Field_IdleTimeout),
               LicLms
            ));
      }
      case UserType.Student: case UserType.Parent: {
         TLookup.TableRow UserLevelStudent=TLookup.GetTableRowX(Lookup.Table_UserLevel, UserLevelStudentId);
         var menu=UserLevelStudent.GetString(Lookup.Field_Menu);
         var priv=UserLevelStudent.GetString(Lookup.Field_Priv);
         TLookup.TableRow Course=TLookup.GetTableRowX(Lookup.Table_Course, cacheRec.Course);
         TLookup.TableRow Curr=TLookup.GetTableRowX(Lookup.Table_Curr, cacheRec.Curr);
         return TWebUtil.OkJson(new cc<uint, string, string, string, string, int, string, uint, string,
            string, uint, string, string, string, string, string, string, string, string, byte,
            string, byte, byte, byte, byte, int, ushort, string, string, string, bool, bool,
            string, bool, bool, ushort, string, ushort, string, bool, bool, bool, bool, bool,
            bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool, bool,
            bool, bool, ushort, ushort, byte, bool, bool, bool, string, bool, bool, bool, bool,
            bool, bool, bool, string, string, string, string, string, string, string, string,
            string, string, string, string, byte, byte>(
            rowId, data.Cc, cacheRec.Name, cacheRec.MiddleName, capSep, today, appSettingsResult,
            photo, photoName, govtCode,
            schoolCode, region, division, menu, priv,
            cacheRec.Course.ToString(), Course.GetString(Lookup.Field_Code), Course.GetString(Lookup.Field_Name), Course.GetNumericString(Lookup.Field_CLevel),
            campus, branchAddress, TConvert.FastByte(Setup.GetNumericString(Lookup.Field_MainCampus)),
            TConvert.FastByte(Course.GetNumericString(Lookup.Field_Dept)),
            TConvert.FastByte(Course.GetNumericString(Lookup.Field_MaxUnits)),
            cacheRec.Sex, cacheRec.BirthDate,
            cacheRec.Curr, Curr.GetString(Lookup.Field_Code), Curr.GetString(Lookup.Field_Name),
            cacheRec.Regular.ToString(),
            Setup.GetBoolean(Lookup.Field_MajorMinor), Setup.GetBoolean(Lookup.Field_CheckPrereq),
            Setup.GetNumericString(Lookup.Field_EnrollMinBal), Setup.GetBoolean(Lookup.Field_EnrollChangeYear),
            Setup.GetBoolean(Lookup.Field_EnrollBlockFailed), expPayRec,
            TLookup.GetStringX(Lookup.Table_Users, Lookup.Field_Name, expPayRec),
            gcashRec, TLookup.GetStringX(Lookup.Table_Users, Lookup.Field_Name, gcashRec),
            Setup.GetBoolean(Lookup.Field_IncExpire),
            Setup.GetBoolean(Lookup.Field_AssDownPlan), Setup.GetBoolean(Lookup.Field_AssTotMisc),
            Setup.GetBoolean(Lookup.Field_AssTotLab), Setup.GetBoolean(Lookup.Field_AssTotOther),
            Setup.GetBoolean(Lookup.Field_AssTotSupp), Setup.GetBoolean(Lookup.Field_AssTotDisc),
            Setup.GetBoolean(Lookup.Field_AssParentFee), Setup.GetBoolean(Lookup.Field_AssPrevBal),
            Setup.GetBoolean(Lookup.Field_AssDownFirstPay), Setup.GetBoolean(Lookup.Field_AssApproved),
            Setup.GetBoolean(Lookup.Field_AssStudSign), Setup.GetBoolean(Lookup.Field_AssStudNote),
            Setup.GetBoolean(Lookup.Field_AssStmtAcct), Setup.GetBoolean(Lookup.Field_AssShowTfAmt),
            Setup.GetBoolean(Lookup.Field_AssShowDue), Setup.GetBoolean(Lookup.Field_AssLongSize),
            Setup.GetBoolean(Lookup.Field_StudHideAssess), Setup.GetBoolean(Lookup.Field_StudHideStmtAcct),
            Setup.GetNumericString(Lookup.Field_DisableAssPdfStud)=="1",
            Setup.GetNumericString(Lookup.Field_DisableAssCertStud)=="1",
            TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_CoeHeight)),
            TConvert.FastUShort(Setup.GetNumericString(Lookup.Field_CoeTopMargin)),
            TConvert.FastByte(Setup.GetNumericString(Lookup.Field_CorTopMargin)),
            Setup.GetBoolean(Lookup.Field_CorShowLogo), Setup.GetBoolean(Lookup.Field_Year1Auto),
            Setup.GetBoolean(Lookup.Field_Year0Auto), Setup.GetNumericString(Lookup.Field_EditParentContact),
            DpEnable, Setup.GetBoolean(Lookup.Field_DisableEnrollAuto), Setup.GetBoolean(Lookup.Field_AutoRegular),
            Setup.GetBoolean(Lookup.Field_NoRoundGrade), Setup.GetBoolean(Lookup.Field_NoMissGrade),
            Setup.GetBoolean(Lookup.Field_EnrollHideNoSched), Setup.GetBoolean(Lookup.Field_NoEvalNoEnroll),
            Setup.GetString(Lookup.Field_RegOffice), Setup.GetString(Lookup.Field_RegName),
            Setup.GetString(Lookup.Field_RegPosition), Setup.GetString(Lookup.Field_RegLgu),
            Setup.GetString(Lookup.Field_RegAddr), Setup.GetString(Lookup.Field_RegPhone), Setup.GetString(Lookup.Field_RegWeb),
            Setup.GetString(Lookup.Field_Autonomy), Setup.GetString(Lookup.Field_AutonomyRes),
            Setup.GetString(Lookup.Field_GradeCodes), Setup.GetString(Lookup.Field_GradeCodeUnit),
            Setup.GetString(Lookup.Field_TorLastLine), Setup.GetByte(Lookup.Field_IdleTimeout),
            LicLms
         ));
      }
      case UserType.Instructor: {
         TLookup.TableRow UserLevelInstructor=TLookup.GetTableRowX(Lookup.Table_UserLevel, UserLevelInstId);
         string menu=UserLevelInstructor.GetString(Lookup.Field_Menu);
         string priv=UserLevelInstructor.GetString(Lookup.Field_Priv);
         if (TLookup.GetByteX(Lookup.Table_Inst, Lookup.Field_Disabled, rowId)==1) menu=priv=string.Empty;
         ushort period=TConvert.FastUShort(userRow.GetNumericString(Lookup.Field_Period));
         TLookup.TableRow Period=TLookup.GetTableRowX(Lookup.Table_Period, period);
         string periodName=Period.GetString(Lookup.Field_Name);
         byte termCode=Byte.Parse(Period.GetNumericString(Lookup.Field_Term));
         int start=Int32.Parse(Period.GetNumericString(Lookup.Field_NStart));
         int age=Int32.Parse(Period.GetNumericString(Lookup.Field_DateAge));
         return TWebUtil.OkJson(new cd<uint, string, string, string, int, string, uint, string, string, uint,
            string, string, string, string, ushort, string, byte, int, int,
            string, byte, string, byte, string, string, byte, byte>(
               rowId, data.Cc, userRow.GetString(Lookup.Field_Name), capSep, today, appSettingsResult,
               photo, photoName, govtCode,
               schoolCode, region, division, menu, priv,
               period, periodName, termCode, start, age,
               userRow.GetNumericString(Lookup.Field_Dept), // other dept > 255
               campus, branchAddress, TConvert.FastByte(Setup.GetNumericString(Lookup.Field_MainCampus)),
               Setup.GetString(Lookup.Field_GradeCodes), Setup.GetString(Lookup.Field_GradeCodeUnit),
               Setup.GetByte(Lookup.Field_IdleTimeout),
               LicLms
            ));
      }
   }
   return TWebUtil.OkNull();
}

public static ChangePasswordRec ChangePassword(TableController.RequestChangePassword data) {
   string tableName=string.Empty; string passwordField=string.Empty; string newPassword=string.Empty;
   switch ((UserType)data.UserType) {
      case UserType.Student: {
         SubCacheRec cacheRec=Lookup.SubCache.GetOrAddX(data.UserId);
         tableName=Lookup.Table_Sub.ToString(); passwordField=Lookup.Field_Passwordh_Name;
         if (data.Retype=="1" && TSecurity.Hash256(data.OldPp)!=cacheRec.Passwordh)
            return new ChangePasswordRec { Result=ChangePasswordResult.Mismatch };
         newPassword=TSecurity.Hash256(data.NewPp);
         Lookup.SubCache.Delete(data.UserId, true);
         TLookup.DeleteCode(Lookup.Table_Sub, cacheRec.Code);
         return new ChangePasswordRec {
            Result=ChangePasswordResult.Handled,
            TableName=tableName, PasswordField=passwordField, NewPassword=newPassword
            };
      }
      case UserType.Parent: {
         SubCacheRec cacheRec=Lookup.SubCache.GetOrAddX(data.UserId);
         tableName=Lookup.Table_Sub.ToString(); passwordField=Lookup.Field_ParentPwd_Name;
         if (data.Retype=="1" && TSecurity.Hash256(data.OldPp)!=cacheRec.ParentPwd)
            return new ChangePasswordRec { Result=ChangePasswordResult.Mismatch };
         newPassword=TSecurity.Hash256(data.NewPp);
         Lookup.SubCache.Delete(data.UserId, true);
         TLookup.DeleteCode(Lookup.Table_Sub, cacheRec.Code);
         return new ChangePasswordRec {
            Result=ChangePasswordResult.Handled,
            TableName=tableName, PasswordField=passwordField, NewPassword=newPassword
            };
      }
   }
   return new ChangePasswordRec { Result=ChangePasswordResult.Unhandled };
}

public static void ExecOnceAtStartup(TConnection conn) {
   // give number to A+/A such that grades can be compared by number (which is always + or always -)
   string col=string.Empty;
   for (int i=0; i<GradeRemarkPassed.Length; i++) if (GradeRemarkPassed[i]) col+=","+i.ToString();
   PassedGradeRemarks=col.Substring(1);
   conn.ExecAction(cmd => {
      cmd.CommandText="DROP TEMPORARY TABLE IF EXISTS `tmp_grade_rmk_num`";
      cmd.ExecuteNonQuery();
      cmd.CommandText="CREATE TEMPORARY TABLE `tmp_grade_rmk_num` ( "
         +"`id` TINYINT(2) UNSIGNED NOT NULL, PRIMARY KEY (`id`) "
         +"USING HASH) ENGINE=MEMORY AS "
         +"SELECT a.`id`, CAST(a.`dbtable_index` As SIGNED) as `num` FROM `dbtable_41` as a";
      cmd.ExecuteNonQuery();
   });
   return;
}

public static void SendSms(string cpNo, string message) {
   var from=new CpNoMessage<string, string>(cpNo, message);
   string jsonString=Jil.JSON.Serialize(from);
   var httpContent=new StringContent(jsonString, Encoding.UTF8, "application/json");
   AsyncHelper.RunSync(() => {
      return client.PostAsync("http://localhost:"+AppInfo.ProgramPort+"/v1/Sms/SendSms", httpContent);
      });
}

public static void SendMany(string cpNos, string message) {
   var from=new CpNosMessage<string, string>(cpNos, message);
   string jsonString=Jil.JSON.Serialize(from);
   var httpContent=new StringContent(jsonString, Encoding.UTF8, "application/json");
   AsyncHelper.RunSync(() => {
      return client.PostAsync("http://localhost:"+AppInfo.ProgramPort+"/v1/Sms/SendMany", httpContent);
      });
}

public static void UpdateCpNo(uint sub, string name, string cpNo) {
   var from=new SubjectRef<uint, string, string>(sub, name, cpNo);
   string jsonString=Jil.JSON.Serialize(from);
   var httpContent=new StringContent(jsonString, Encoding.UTF8, "text/x-json");
   AsyncHelper.RunSync(() => {
      return client.PostAsync("http://localhost:"+AppInfo.ProgramPort+"/v1/Sms/UpdateCpNo", httpContent);
   });
}

public static void EmsRemoveSerial(TConnection conn, uint id, byte type) {
   object result=conn.ExecScalar(
      "SELECT a.`serial` FROM `ems_hash` as a WHERE a.`id`=?id AND a.`type`=?type",
      TConnection.Parameter("?id", MySqlConnector.MySqlDbType.UInt32, id),
      TConnection.Parameter("?type", MySqlConnector.MySqlDbType.UByte, type)
      );
   if (result!=null) {
      var from=Convert.ToUInt32(result);
      string jsonString=Jil.JSON.Serialize(from);
      var httpContent=new StringContent(jsonString, Encoding.UTF8, "text/x-json");
      AsyncHelper.RunSync(() => {
         return client.PostAsync("http://localhost:"+AppInfo.ProgramPort+"/v1/Sms/EmsRemoveSerial", httpContent);
         });
   }
}

public static void SmsGates() {
   string jsonString=Jil.JSON.Serialize(new EmptyRecord());
   var httpContent=new StringContent(jsonString, Encoding.UTF8, "text/x-json");
   AsyncHelper.RunSync(() => {
      return client.PostAsync("http://localhost:"+AppInfo.ProgramPort+"/v1/Sms/SmsGates", httpContent);
   });
}

public static string GradeCodeNew(string grade) {
   if (GradeCodes==null) return grade;
   foreach (string[] code in GradeCodes) if (grade==code[0]) {
      if (code[1].Length>0) return code[1];
      return grade;
   }
   return grade;
}

public static void LoadSetup(TConnection conn) {
   var Setup=TLookup.GetTableRowX(Lookup.Table_Setup, 1);
   Program.ZeroFailedUnits=Setup.GetNumericString(Lookup.Field_ZeroFailUnit)==Lookup.Yes;
   Program.DecimalUnits=Setup.GetNumericString(Lookup.Field_DecUnit)==Lookup.Yes;
   Program.AssRoundTenth=Byte.Parse(Setup.GetNumericString(Lookup.Field_AssRoundTenth));
}

public static bool Passed(GradeRemark remark) { return GradeRemarkPassed[(int)remark]; }

#region imports

static string ImportGradeWorkbook(TConnection conn, string uploadedFilePath, NameValueCollection Par) {
   var batch=new ImportBatch { Connection=conn };
   TWebUtil.UploadPar(Par, Lookup.Tmp_GwaData);
   batch.Importer=new TWebApi.ImportExcel(Par, new string[] {
      ResourceStrings.LookupString(48919), ResourceStrings.LookupString(48912),
      ResourceStrings.LookupString(48909), ResourceStrings.LookupString(48898),
      ResourceStrings.LookupString(49016), ResourceStrings.LookupString(49007),
      ResourceStrings.LookupString(49001), ResourceStrings.LookupString(48995),
      ResourceStrings.LookupString(48988), ResourceStrings.LookupString(48976),
      ResourceStrings.LookupString(48972), ResourceStrings.LookupString(48962),
      ResourceStrings.LookupString(48825), ResourceStrings.LookupString(48812),
      ResourceStrings.LookupString(48801), ResourceStrings.LookupString(48782),
      ResourceStrings.LookupString(48774), ResourceStrings.LookupString(48894),
      ResourceStrings.LookupString(48887), ResourceStrings.LookupString(48875),
      ResourceStrings.LookupString(48867), ResourceStrings.LookupString(48853),
      ResourceStrings.LookupString(48844), ResourceStrings.LookupString(48839),
      ResourceStrings.LookupString(48833), ResourceStrings.LookupString(48696),
      ResourceStrings.LookupString(48691), ResourceStrings.LookupString(48685),
      ResourceStrings.LookupString(48676), ResourceStrings.LookupString(48671),
      ResourceStrings.LookupString(48665), ResourceStrings.LookupString(48661),
      ResourceStrings.LookupString(48651), ResourceStrings.LookupString(48641),
      ResourceStrings.LookupString(48756), ResourceStrings.LookupString(48749),
      ResourceStrings.LookupString(48743), ResourceStrings.LookupString(48734),
      ResourceStrings.LookupString(48731), ResourceStrings.LookupString(48722),
      ResourceStrings.LookupString(48714), ResourceStrings.LookupString(48708),
      ResourceStrings.LookupString(45498), ResourceStrings.LookupString(45490),
      ResourceStrings.LookupString(45478), ResourceStrings.LookupString(45468),
      ResourceStrings.LookupString(45454), ResourceStrings.LookupString(45445),
      ResourceStrings.LookupString(45560), ResourceStrings.LookupString(45553)
      }, MySqlConnector.MySqlDbType.VarChar, null);
   batch.Rows=batch.Importer.Headers;
   var Dict=batch.Importer.GetDictArr(uploadedFilePath, new string[] {
      ResourceStrings.LookupString(45454), ResourceStrings.LookupString(45445),
      ResourceStrings.LookupString(45560), ResourceStrings.LookupString(48708),
      ResourceStrings.LookupString(45468), ResourceStrings.LookupString(48887),
      ResourceStrings.LookupString(48812), ResourceStrings.LookupString(48801)
      });
   batch.ClassCodes=Dict[0]; batch.SubjectCodes=Dict[1]; batch.StudentCodes=Dict[2];
   batch.LevelCodes=Dict[3]; batch.TermCodes=Dict[4]; batch.RoomCodes=Dict[5];
   batch.TeacherCodes=Dict[6]; batch.GradeCodes2=Dict[7];
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45546), batch.ClassCodes,
      ResourceStrings.LookupString(45541), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45532), batch.SubjectCodes,
      ResourceStrings.LookupString(45527), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45518), batch.StudentCodes,
      ResourceStrings.LookupString(45515), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45374), batch.LevelCodes,
      ResourceStrings.LookupString(45369), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45374), batch.TermCodes,
      ResourceStrings.LookupString(45356), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45339), batch.RoomCodes,
      ResourceStrings.LookupString(45331), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45439), batch.TeacherCodes,
      ResourceStrings.LookupString(45428), ResourceStrings.LookupString(48919));
   batch.Importer.InvalidCodes(conn, ResourceStrings.LookupString(45414), batch.GradeCodes2,
      ResourceStrings.LookupString(45403), ResourceStrings.LookupString(48919));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(45454), MySqlConnector.MySqlDbType.UByte,
      new Func<string, object>(batch.LookupClassCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(45445), MySqlConnector.MySqlDbType.UInt16,
      new Func<string, object>(batch.LookupSubjectCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(45560), MySqlConnector.MySqlDbType.UInt16,
      new Func<string, object>(batch.LookupStudentCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(48708), MySqlConnector.MySqlDbType.UByte,
      new Func<string, object>(batch.LookupLevelCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(45468), MySqlConnector.MySqlDbType.UByte,
      new Func<string, object>(batch.LookupTermCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(48887), MySqlConnector.MySqlDbType.UInt16,
      new Func<string, object>(batch.LookupRoomCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(48812), MySqlConnector.MySqlDbType.UInt16,
      new Func<string, object>(batch.LookupTeacherCode));
   batch.Importer.SetValueFunc(ResourceStrings.LookupString(48801), MySqlConnector.MySqlDbType.UInt16,
      new Func<string, object>(batch.LookupGradeCode));
   batch.Processed=ValtaRia.TSql.ColumnCharMaxWidth(conn, ValtaRia.TApp.Database,
      ResourceStrings.LookupString(45385), ResourceStrings.LookupString(48912));
   batch.Skipped=ValtaRia.TSql.ColumnCharMaxWidth(conn, ValtaRia.TApp.Database,
      ResourceStrings.LookupString(45376), ResourceStrings.LookupString(48912));
   batch.Total=ValtaRia.TSql.ColumnCharMaxWidth(conn, ValtaRia.TApp.Database,
      ResourceStrings.LookupString(45414), ResourceStrings.LookupString(48912));
   var job=new ImportJob { Batch=batch };
   using (new PooledCommand(job.Batch.Connection, out job.Command)) {
      job.Batch.Importer.ReadAll(uploadedFilePath, new Action<ExcelDataReader.IExcelDataReader>(job.ImportRow));
   }
   return string.Empty;
}

#endregion
} }
