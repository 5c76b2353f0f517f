/*
 * Runs follow-up work after database writes and file uploads. Transaction handlers receive the
 * connection, request parameters, a parameter index, the transaction type and the row id. They run
 * extra SQL and evict cached lookup entries so later reads rebuild them. Upload handlers store the
 * saved file through TFile.UploadFile, or pass it to a workbook importer, and return ids as text.
 * Message builders join resource strings with arguments. Small request classes post a prepared
 * body to the SMS or EMS service, and ImportBatch holds the code-to-id maps and counters an import
 * job shares.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using MySqlConnector;

namespace ValtaRia{
public partial class Program{
private sealed partial class ActionHandlers{
/// <summary>
/// Branches on tranType, and each branch reads its own parameter layout. Update evicts one cached
/// object keyed by pars[0]. Insert does the same when pars[3] is 0; otherwise it links each listed
/// item to the group. Delete uses pars[1] as a mode. Any other transaction type does nothing.
/// </summary>
internal void ApplySubjectStudentChanges(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){
MySqlParameter itemPar=TConnection.Parameter(ResourceStrings.LookupString(38889),MySqlDbType.UInt32,(object)0);
MySqlParameter groupPar=TConnection.Parameter(ResourceStrings.LookupString(38883),MySqlDbType.UInt24,(object)0);
// The three parameters are built once before branching and only their Value changes per loop pass;
// the Update branch uses none of them.
MySqlParameter textPar=TConnection.Parameter(ResourceStrings.LookupString(38875),MySqlDbType.VarChar,string.Empty);if(tranType==SqlTranType.Update){uint updatedId= uint.Parse(pars[0].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjStud_Class,updatedId);return;}
if(tranType==SqlTranType.Insert){uint insertedId;
// A zero in pars[3] marks a single-row insert, so only the eviction runs; a nonzero value switches
// to the bulk path that reads text, group and the item list.
if(byte.Parse(pars[3].Value)==0){insertedId= uint.Parse(pars[0].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjStud_Class,insertedId);return;}
string text=pars[1].Value;
uint groupId= uint.Parse(pars[2].Value);
// pars[4] is a comma list; for example "7,12" gives two passes with itemId 7 then 12. An empty
// entry makes uint.Parse throw partway through, and rows inserted in earlier passes stay written.
string[]itemIds=pars[4].Value.Split(new char[]{','});
textPar.Value=text;
groupPar.Value=groupId;
foreach(string itemText in itemIds){uint itemId= uint.Parse(itemText);
itemPar.Value=itemId;
// The insert runs only when the lookup for the item and group pair returns null, so resending a
// pair that already exists writes nothing and evicts nothing.
if(conn.ExecScalar(ResourceStrings.LookupString(38870),new MySqlParameter[]{itemPar,groupPar})==null){conn.ExecNonQuery(ResourceStrings.LookupString(38678),new MySqlParameter[]{itemPar,groupPar,textPar});TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjStud_Class,itemId);}}
return;
}
// Delete uses a different layout from Insert: the mode is in pars[1], and in mode 1 the item list
// is in pars[2] and the group in pars[3].
if(tranType==SqlTranType.Delete){byte mode= byte.Parse(pars[1].Value);
if(mode==0){uint deletedId= uint.Parse(pars[0].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjStud_Class,deletedId);return;}
// Each listed item is removed for the group and its cached object evicted; modes other than 0 and
// 1 fall through without effect.
if(mode==1){string[]itemIds= pars[2].Value.Split(new char[]{','});uint groupId= uint.Parse(pars[3].Value);groupPar.Value=groupId;
foreach(string itemText in itemIds){uint itemId= uint.Parse(itemText);
itemPar.Value=itemId;conn.ExecNonQuery(ResourceStrings.LookupString(38739),new MySqlParameter[]{itemPar,groupPar});TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjStud_Class,itemId);}}}}
/// <summary>
/// The extra statement runs only on update and only when both the flag in pars[4] and the code in
/// pars[5] are nonzero. The SubCache entry for id is then evicted on update or delete, while insert
/// leaves the cache alone.
/// </summary>
internal void SyncSubCache(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){bool isUpdate=tranType==SqlTranType.Update;
// The length check keeps index 5 in range, because shorter update payloads skip the statement.
if(isUpdate&&pars.Length> 5){byte flag= byte.Parse(pars[4].Value);
ushort code= ushort.Parse(pars[5].Value);
if(flag!=0&&code!=0){conn.ExecNonQuery(ResourceStrings.LookupString(38548),new MySqlParameter[]{TConnection.Parameter(ResourceStrings.LookupString(38611),MySqlDbType.UInt32,(object)id),TConnection.Parameter(ResourceStrings.LookupString(38607),MySqlDbType.UInt16,(object)code),TConnection.Parameter(ResourceStrings.LookupString(38598),MySqlDbType.UByte,(object)flag)});}}
// Eviction happens even when the statement above was skipped, so any update reloads the entry.
if(isUpdate||tranType==SqlTranType.Delete){Lookup.SubCache.Delete(id,true);}
}
/// <summary>
/// Inserts leave the cache untouched; only update and delete evict the entry for id.
/// </summary>
internal void ClearTestItemCache(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Update||tranType==SqlTranType.Delete){Lookup.TestItemCache.Delete(id,true);}}
/// <summary>
/// Each schedule handler like this ignores its arguments and evicts the object stored under the
/// fixed key 1 for its kind, whatever the transaction type.
/// </summary>
internal void ClearEnlistSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_EnlistSched,1u);}
internal void ClearEnrollSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_EnrollSched,1u);}
internal void ClearLearnSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_LearnSched,1u);}
internal void ClearBillSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_BillSched,1u);}
internal void ClearInstEvalSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_InstEvalSched,1u);}
/// <summary>
/// On insert, parameters 0, 1, 2, 3, 11 and 12 are parsed and passed on, so an insert payload needs
/// at least 13 entries. Update runs an optional statement, and delete runs two statements. Update,
/// UpdateFields and Delete all evict both class caches for id.
/// </summary>
internal void SaveClassChanges(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Insert){uint classId=id;
ushort value0= ushort.Parse(pars[0].Value);
ushort value1= ushort.Parse(pars[1].Value);
byte value2= byte.Parse(pars[2].Value);
ushort value3= ushort.Parse(pars[3].Value);
ushort value11= ushort.Parse(pars[11].Value);
// AfterUpdateClass receives pars[3] before pars[2], so the argument order here differs from the
// parse order.
byte value12= byte.Parse(pars[12].Value);Enroll.AfterUpdateClass(conn,classId,value0,value1,value3,value2,value11,value12);return;}
// Position 3 is matched by name, so the statement runs only when the payload has at least four
// entries and that entry carries the expected field. A partial field update with something else
// there skips it.
if(tranType==SqlTranType.Update||tranType==SqlTranType.UpdateFields){if(pars.Length>= 4 && pars[3].Name==ResourceStrings.LookupString(38593)){MySqlParameter idPar=TConnection.Parameter(ResourceStrings.LookupString(38457),MySqlDbType.UInt32,(object)id);MySqlParameter fieldPar=TConnection.Parameter(ResourceStrings.LookupString(38593),MySqlDbType.UInt16,(object)ushort.Parse(pars[3].Value));conn.ExecNonQuery(ResourceStrings.LookupString(38451),new MySqlParameter[]{fieldPar,idPar});}
Lookup.ClassCache.Delete(id,true);Lookup.ClassCountCache.Delete(id,true);return;}
// Both statements run before the evictions, so if either throws, the class caches are not cleared.
if(tranType==SqlTranType.Delete){MySqlParameter classPar=TConnection.Parameter(ResourceStrings.LookupString(38457),MySqlDbType.UInt32,(object)id);conn.ExecNonQuery(ResourceStrings.LookupString(38523),new MySqlParameter[]{classPar});conn.ExecNonQuery(ResourceStrings.LookupString(38483),new MySqlParameter[]{classPar});Lookup.ClassCache.Delete(id,true);Lookup.ClassCountCache.Delete(id,true);}}
/// <summary>
/// The cached record is read before eviction to capture the old parent, and that parent's children
/// list is evicted. After the subject is evicted, it is reloaded to find the new parent. For
/// example, a move from parent 4 to parent 9 evicts the children of 4, then those of 9. A parent of
/// 0 means none to evict.
/// </summary>
internal void ClearSubjectParentCache(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Update||tranType==SqlTranType.Delete){SubjectCacheRec before=Lookup.SubjectCache.GetOrAddX(id);if (before != null && before.Parent!=0){TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjectChildren, before.Parent);}
// The second eviction is skipped when the parent is unchanged; when the reload yields null, only
// the old parent's list was cleared.
Lookup.SubjectCache.Delete(id,true);SubjectCacheRec after=Lookup.SubjectCache.GetOrAddX(id);if (after != null && after.Parent!=0 && after.Parent != before.Parent){TLookup.DeleteObject(ValtaRia.Lookup.Object_SubjectChildren, after.Parent);}}}
/// <summary>
/// Only deletes act: the statement runs with id, then both the cached table row and the selection
/// object for id are dropped.
/// </summary>
internal void DeleteMeetSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Delete){conn.ExecNonQuery(ResourceStrings.LookupString(59819),new MySqlParameter[]{TConnection.Parameter(ResourceStrings.LookupString(59776),MySqlDbType.UInt32,(object)id)});TLookup.DeleteRow(ValtaRia.Lookup.Table_MeetSch, id);TLookup.DeleteObject(ValtaRia.Lookup.Object_MeetSchSel, id);}}
/// <summary>
/// The cache key combines pars[0] and pars[1] in uint arithmetic. For example, keyHigh 2 and keyLow
/// 5 give 2*65535+5 = 131075.
/// </summary>
internal void ClearShowGrades(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){ushort keyHigh= ushort.Parse(pars[0].Value);
byte keyLow= byte.Parse(pars[1].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_ShowGrades,keyHigh*65535u+keyLow);}
/// <summary>
/// The exam id is at index 0 for delete payloads and at index 3 for all others.
/// </summary>
internal void ClearExamDetail(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){uint examId= uint.Parse(pars[tranType==SqlTranType.Delete?0:3].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_ExamDet,examId);}
internal void ClearMasteryLevel(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){byte level= byte.Parse(pars[0].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_MasteryLevel,level);}
/// <summary>
/// Counts the returned rows and records whether any first column equals 1. The flag is set only
/// when such a row exists and there are at least two rows. For example, values 1 and 0 give flag 1,
/// while a single row of 1 gives 0.
/// </summary>
internal void UpdateSetupFlag(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){bool hasOne=false;int count=0;bool flag;MySqlDataReader reader;
using(new PooledReader(conn,out reader,ResourceStrings.LookupString(59903))){while(reader.Read()){count++;if (reader.GetByte(0)==1){hasOne=true;}}}
// The reader's using block ends before ExecNonQuery, because MySqlConnector allows only one open
// reader per connection. The cached setup row 1 is evicted so the new flag is read back.
flag=hasOne&&count>1;conn.ExecNonQuery(ResourceStrings.LookupString(59879),new MySqlParameter[]{TConnection.Parameter(ResourceStrings.LookupString(59844),MySqlDbType.UByte,(object)(flag?1:0))});TLookup.DeleteRow(ValtaRia.Lookup.Table_Setup, 1u);}
internal void ClearRubricCriteria(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){byte criteria= byte.Parse(pars[0].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_RubricCrit,criteria);}
internal void ClearRubricLevels(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){ushort levelId= ushort.Parse(pars[0].Value);
// The criterion id comes from index 1 on delete and from the last parameter otherwise; both the
// level object and its criterion object are evicted.
byte criteria= byte.Parse(pars[tranType==SqlTranType.Delete?1:pars.Length-1].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_RubricLevel,levelId);TLookup.DeleteObject(ValtaRia.Lookup.Object_RubricCrit,criteria);}
internal void ClearEntExamSchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_EntExamSched,1u);}
/// <summary>
/// Delete payloads carry the conversion id first, while other payloads carry it second.
/// </summary>
internal void ClearGradeConversion(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){int parIndex=tranType==SqlTranType.Delete?0:1;byte conversion= byte.Parse(pars[parIndex].Value);TLookup.DeleteObject(ValtaRia.Lookup.Object_GradeConversion,conversion);}
internal void ClearAdmissionRequirements(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_AdmReq,1u);}
internal void ClearBankExpPay(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_BankExpPay,1u);}
/// <summary>
/// Uses the caller-supplied index rather than a fixed position: pars[index] holds the value and
/// pars[index+1] the switch, and only a switch of exactly 1 on insert triggers the call.
/// </summary>
internal void AuthorizeGradeInput(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Insert){ushort value= ushort.Parse(pars[index].Value);
if(byte.Parse(pars[index+1].Value)==1){Grade.AuthorizeInputGrade(conn,id,1,value);}}}
internal void ClearAssignmentCache(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){MySqlDataReader reader;
// Ignores tranType and the parameters: every UInt16 id the query returns for the current time
// value has its cached object evicted.
using(new PooledReader(conn,out reader,ResourceStrings.LookupString(59843),TConnection.ParNowInt())){while(reader.Read()){TLookup.DeleteObject(ValtaRia.Lookup.Object_Ass,reader.GetUInt16(0));}}}
internal void ClearNotifySchedule(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){TLookup.DeleteObject(ValtaRia.Lookup.Object_NotifySched,1u);}
/// <summary>
/// pars[0] is a comma list of class ids; for example "3,8" evicts entries 3 and 8, and any
/// non-numeric entry throws before the rest are evicted.
/// </summary>
internal void ClearClassCaches(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){foreach(string classText in pars[0].Value.Split(new[]{','})){Lookup.ClassCache.Delete(uint.Parse(classText),true);}}
/// <summary>
/// Only deletes act; the stored file is removed using the id in pars[0], converted through
/// TConvert.ToUInt.
/// </summary>
internal void DeleteUploadedFile2(TConnection conn,RequestParam[] pars,short index,SqlTranType tranType,uint id){if(tranType==SqlTranType.Delete){TFile.DeleteFile(conn,ResourceStrings.LookupString(59649),ResourceStrings.LookupString(59770),TConvert.ToUInt(pars[0].Value));}}
internal string UploadFileGetId(TConnection conn,string path,NameValueCollection query){return TFile.UploadFile(conn,path,query).ImageId.ToString();}
/// <summary>
/// The uploaded image's width and height are written first, then the cached setup row 1 is evicted
/// so the stored dimensions are read fresh.
/// </summary>
internal string UploadImageWithSize(TConnection conn,string path,NameValueCollection query){TFile.UploadFileRec upload=TFile.UploadFile(conn,path,query);conn.ExecNonQuery(ResourceStrings.LookupString(59763),new MySqlParameter[]{TConnection.Parameter(ResourceStrings.LookupString(59571),MySqlDbType.UInt16,(object)upload.Width),TConnection.Parameter(ResourceStrings.LookupString(59565),MySqlDbType.UInt16,(object)upload.Height)});TLookup.DeleteRow(ValtaRia.Lookup.Table_Setup, 1u);return upload.ImageId.ToString();}
/// <summary>
/// An empty header string counts as a failure, and the thrown message ends with the upload name
/// taken from the query.
/// </summary>
internal string GetUploadHeaders(TConnection conn,string path,NameValueCollection query){string name= TWebUtil.UploadPar(query,ResourceStrings.LookupString(59556));string headers= TExcel.GetHeaders(path);if(headers.Length==0){throw new Exception(ResourceStrings.LookupString(59549)+name);}return headers;}
/// <summary>
/// This and the other single-line Upload wrappers hand path and query unchanged to a workbook
/// importer and return its string.
/// </summary>
internal string UploadBauFile(TConnection conn,string path,NameValueCollection query){return ImportGradeWorkbook(conn,path,query);}
/// <summary>
/// The query value is unescaped and split on commas. Index 0 holds an answer id; when it is 0,
/// indexes 1 to 4 create a new one.
/// </summary>
internal string UploadEnrollmentFile(TConnection conn,string path,NameValueCollection query){uint refId= uint.Parse(query.Get(ResourceStrings.LookupString(59526)));string[]values= Uri.UnescapeDataString(query.Get(ResourceStrings.LookupString(59520))).Split(new char[]{','});
uint ansId= uint.Parse(values[0]);TFile.UploadFileRec upload;if(ansId==0){uint value1= uint.Parse(values[1]);uint value2= uint.Parse(values[2]);uint value3= uint.Parse(values[3]);byte value4= byte.Parse(values[4]);ansId=Lms.NewTestAnsId(conn,value1,value2,value3,value4);}
// When no reference id is supplied, a row is inserted with the answer id and values[5], and its
// insert id becomes the reference. That id is written back into the caller's query before
// UploadFile, so the stored file is linked to it.
if(refId==0){uint itemId= uint.Parse(values[5]);MySqlParameter ansPar=TConnection.Parameter(ResourceStrings.LookupString(59638),MySqlDbType.UInt32,(object)ansId);MySqlParameter itemPar=TConnection.Parameter(ResourceStrings.LookupString(59630),MySqlDbType.UInt32,(object)itemId);long insertId;int affected;conn.ExecNonQuery(ResourceStrings.LookupString(59623),out insertId,out affected,new MySqlParameter[]{ansPar,itemPar});refId=(uint)insertId;query.Set(ResourceStrings.LookupString(59425),refId.ToString());}
// Returns three parts joined by the same separator: the answer id, the RefId reported by the
// upload and the image id.
upload=TFile.UploadFile(conn,path,query);return ansId.ToString()+ResourceStrings.LookupString(59419)+upload.RefId.ToString()+ResourceStrings.LookupString(59419)+upload.ImageId.ToString();}
internal string UploadBawFile(TConnection conn,string path,NameValueCollection query){return ImportValueWorkbook(conn,path,query);}
internal string UploadBayFile(TConnection conn,string path,NameValueCollection query){return ImportTwoColumnWorkbook(conn,path,query);}
internal string UploadBbbFile(TConnection conn,string path,NameValueCollection query){return ImportBulkWorkbook(conn,path,query);}
internal string UploadBbcFile(TConnection conn,string path,NameValueCollection query){return ImportPriceWorkbook(conn,path,query);}
internal string UploadBbdFile(TConnection conn,string path,NameValueCollection query){return ImportExtendedWorkbook(conn,path,query);}
internal string UploadBavFile(TConnection conn,string path,NameValueCollection query){return ImportCodeWorkbook(conn,path,query);}
internal string UploadBazFile(TConnection conn,string path,NameValueCollection query){return ImportSingleValueWorkbook(conn,path,query);}
/// <summary>
/// The file is stored first and the payment record is then written with today's date as an integer,
/// so a failing statement leaves the file already saved; the cached file row for the new image is
/// evicted.
/// </summary>
internal string UploadEPayPic(TConnection conn,string path,NameValueCollection query){TFile.UploadFileRec upload=TFile.UploadFile(conn,path,query);uint payId= uint.Parse(query.Get(ResourceStrings.LookupString(59417)));ushort code= ushort.Parse(query.Get(ResourceStrings.LookupString(59412)));conn.ExecNonQuery(ResourceStrings.LookupString(59409),new MySqlParameter[]{TConnection.Parameter(ResourceStrings.LookupString(59417),MySqlDbType.UInt32,(object)payId),TConnection.Parameter(ResourceStrings.LookupString(59412),MySqlDbType.UInt16,(object)code),TConnection.Parameter(ResourceStrings.LookupString(59474),MySqlDbType.Int32,(object)TConvert.ToDateInt(DateTime.Now))});TLookup.DeleteRow(ValtaRia.Lookup.Table_DbFilesEPayPics, upload.ImageId);return upload.ImageId.ToString();}
internal string UploadBaxFile(TConnection conn,string path,NameValueCollection query){return ReadHeaderRows(conn,path,query);}
/// <summary>
/// The EMS serial for the owner and slot is removed only when an EMS URL is configured; an empty
/// URL skips it.
/// </summary>
internal string UploadSubPhoto(TConnection conn,string path,NameValueCollection query){TFile.UploadFileRec upload=TFile.UploadFile(conn,path,query);uint ownerId= uint.Parse(query.Get(ResourceStrings.LookupString(59467)));byte slot= byte.Parse(query.Get(ResourceStrings.LookupString(59463)));TLookup.DeleteRow(ValtaRia.Lookup.Table_DbFilesSubPhoto, upload.ImageId);if(EmsUrl.Length!=0){EmsRemoveSerial(conn,ownerId,slot);}return upload.ImageId.ToString();}
internal string UploadBbaFile(TConnection conn,string path,NameValueCollection query){return ImportTimedWorkbook(conn,path,query);}
/// <summary>
/// When the source query returns a value, the target statement runs first. Codes for the source are
/// then gathered into a set, which drops duplicates and gives quick membership checks. Each target
/// row whose code is in the set has its enrollment cleaned up and its discount removed.
/// </summary>
internal void RefreshStudentAssessments(TConnection conn,uint targetId,uint sourceId){MySqlParameter sourcePar=TConnection.Parameter(ResourceStrings.LookupString(59456),MySqlDbType.UInt32,(object)sourceId);MySqlParameter targetPar=TConnection.Parameter(ResourceStrings.LookupString(60346),MySqlDbType.UInt32,(object)targetId);if(conn.ExecScalar(ResourceStrings.LookupString(60340),new MySqlParameter[]{sourcePar})!=null){conn.ExecNonQuery(ResourceStrings.LookupString(60300),new MySqlParameter[]{targetPar});}
HashSet<ushort> codes=new HashSet<ushort>();MySqlParameter enrollPar;MySqlDataReader reader;
using(new PooledReader(conn,out reader,ResourceStrings.LookupString(60393),sourcePar)){while(reader.Read()){codes.Add(reader.GetUInt16(0));}}
// One parameter object is reused for every matching row, with its Value set to that row's
// enrollment number before the statements run.
enrollPar=TConnection.Parameter(ResourceStrings.LookupString(60220),MySqlDbType.UInt32,(object)0);MySqlDataReader enrollReader;MySqlCommand command;
using(new PooledReaderCommand(conn,out enrollReader,out command,ResourceStrings.LookupString(60213),targetPar)){while(enrollReader.Read()){ushort code=enrollReader.GetUInt16(0);
// Each match runs two statements through the reader's command, evicts the enrollment cache entry
// and deletes the assessment transactions for that enrollment.
if(codes.Contains(code)){uint enrollNo=enrollReader.GetUInt32(1);enrollPar.Value=enrollNo;TConnection.NewNonQuery(command,ResourceStrings.LookupString(60161),enrollPar);TConnection.NewNonQuery(command,ResourceStrings.LookupString(60245),enrollPar);Lookup.EnrollNoCache.Delete(enrollNo,true);Account.DeleteStudTran(conn,ResourceStrings.LookupString(60068),ResourceStrings.LookupString(60063),ResourceStrings.LookupString(60053),enrollNo,DocType.Assess);Account.DeleteDisc(conn,targetId,code);}}}}
/// <summary>
/// args is ignored; the current database name is formatted between two resource strings.
/// </summary>
internal string GetDatabaseStatus(string[]args){return ResourceStrings.LookupString(60042)+string.Format(ResourceStrings.LookupString(57712),TApp.Database)+ResourceStrings.LookupString(57532);}
/// <summary>
/// Needs at least one argument; an empty array throws IndexOutOfRangeException.
/// </summary>
internal string GetPrefixedArgMessage(string[]args){return ResourceStrings.LookupString(57569)+string.Format(ResourceStrings.LookupString(57408),args[0]);}
/// <summary>
/// Messages 1 to 3 ignore args, while 4 to 12 append args[0] and therefore need a non-empty array.
/// </summary>
internal string GetStatusMessage1(string[]args){return ResourceStrings.LookupString(58244);}
internal string GetStatusMessage2(string[]args){return ResourceStrings.LookupString(58079);}
internal string GetStatusMessage3(string[]args){return ResourceStrings.LookupString(58645);}
internal string GetStatusMessage4(string[]args){return ResourceStrings.LookupString(58614)+args[0];}
internal string GetStatusMessage5(string[]args){return ResourceStrings.LookupString(59217)+args[0];}
internal string GetStatusMessage6(string[]args){return ResourceStrings.LookupString(64439)+args[0];}
internal string GetStatusMessage7(string[]args){return ResourceStrings.LookupString(64062)+args[0];}
internal string GetStatusMessage8(string[]args){return ResourceStrings.LookupString(64705)+args[0];}
internal string GetStatusMessage9(string[]args){return ResourceStrings.LookupString(65483)+args[0];}
internal string GetStatusMessage10(string[]args){return ResourceStrings.LookupString(65230)+args[0];}
internal string GetStatusMessage11(string[]args){return ResourceStrings.LookupString(61546)+args[0];}
internal string GetStatusMessage12(string[]args){return ResourceStrings.LookupString(61983)+args[0];}
}
/// <summary>
/// Body must be set before the call. The base URL has any trailing '/' removed before the path is
/// appended, so bases with and without a slash give the same address. The task is returned
/// unawaited on the shared client.
/// </summary>
private sealed class SmsSendRequest{
public System.Net.Http.StringContent Body;
internal Task<HttpResponseMessage> SendSms2(){return THttpClient.Instance.PostAsync(SmsSenderUrl.TrimEnd(new char[]{'/'})+ResourceStrings.LookupString(62744),Body);}
}
/// <summary>
/// Posts Body to the balance path under the same trimmed SMS base URL; the caller awaits and reads
/// the response.
/// </summary>
private sealed class SmsBalanceRequest{
public System.Net.Http.StringContent Body;
internal Task<HttpResponseMessage> CheckSmsBalance(){return THttpClient.Instance.PostAsync(SmsSenderUrl.TrimEnd(new char[]{'/'})+ResourceStrings.LookupString(62737),Body);}
}
/// <summary>
/// Posts Body to the status path under the trimmed SMS base URL.
/// </summary>
private sealed class SmsStatusRequest{
public System.Net.Http.StringContent Body;
internal Task<HttpResponseMessage> GetSmsStatus(){return THttpClient.Instance.PostAsync(SmsSenderUrl.TrimEnd(new char[]{'/'})+ResourceStrings.LookupString(62727),Body);}
}
/// <summary>
/// Uses EmsUrl instead of the SMS base, trimmed the same way.
/// </summary>
private sealed class EmsPostRequest{
public System.Net.Http.StringContent Body;
internal Task<HttpResponseMessage> SendEms(){return THttpClient.Instance.PostAsync(EmsUrl.TrimEnd(new char[]{'/'})+ResourceStrings.LookupString(62843),Body);}
}
/// <summary>
/// Posts Body to the cancel path under the trimmed SMS base URL.
/// </summary>
private sealed class SmsCancelRequest{
public System.Net.Http.StringContent Body;
internal Task<HttpResponseMessage> CancelSms(){return THttpClient.Instance.PostAsync(SmsSenderUrl.TrimEnd(new char[]{'/'})+ResourceStrings.LookupString(62829),Body);}
}
/// <summary>
/// Each map turns a code from a workbook cell into an id. Lookups upper-case the code, so keys must
/// be stored upper-case to match, and an unknown code throws KeyNotFoundException.
/// </summary>
private sealed class ImportBatch{
public Dictionary<string,uint>ClassCodes;public Dictionary<string,uint>SubjectCodes;public Dictionary<string,uint>StudentCodes;public Dictionary<string,uint>LevelCodes;public Dictionary<string,uint>TermCodes;public Dictionary<string,uint>RoomCodes;public Dictionary<string,uint>TeacherCodes;public Dictionary<string,uint>GradeCodes2;public TWebApi.ImportExcel Importer;public List<ImportData>Rows;
/// <summary>
/// Running counters for the import, together with the connection its statements use.
/// </summary>
public int Processed;public int Skipped;public int Total;public ValtaRia.TConnection Connection;
/// <summary>
/// Each lookup narrows the stored uint to byte or ushort and returns it boxed, so the ids must fit
/// that range.
/// </summary>
internal object LookupClassCode(string code){return (byte)ClassCodes[code.ToUpper()];}
internal object LookupSubjectCode(string code){return (ushort)SubjectCodes[code.ToUpper()];}
internal object LookupStudentCode(string code){return (ushort)StudentCodes[code.ToUpper()];}
internal object LookupLevelCode(string code){return (byte)LevelCodes[code.ToUpper()];}
internal object LookupTermCode(string code){return (byte)TermCodes[code.ToUpper()];}
internal object LookupRoomCode(string code){return (ushort)RoomCodes[code.ToUpper()];}
internal object LookupTeacherCode(string code){return (ushort)TeacherCodes[code.ToUpper()];}
internal object LookupGradeCode(string code){return (ushort)GradeCodes2[code.ToUpper()];}
}
private sealed partial class ImportJob{
public MySqlCommand Command;
public ImportBatch Batch;
}
}
}
