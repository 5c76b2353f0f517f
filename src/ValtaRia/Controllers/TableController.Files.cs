using Flurl.Http;
using Jil;
using MySqlConnector;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class TableController : ApiController
    {
        async Task<IHttpActionResult> IdNameAsync()
        {
            try
            {
                RequestIdName _Que = await TWebUtil.RequestJson<RequestIdName>(Request);
                // MySQL reads a doubled backtick inside `...` as one literal backtick, so a
                // backtick in the name stays part of the identifier.
                string _Table = _Que.TableName?.Replace("`", "``");
                MySqlParameter _Par = TConnection.Parameter("Name", MySqlDbType.VarChar, _Que.Name);
                // With Casing set, BINARY makes the Name comparison byte-wise and so
                // case-sensitive.
                object _Obj = Connection.ExecScalar($"SELECT Id FROM `{_Table}` WHERE {(_Que.Casing ? "BINARY" : string.Empty)} `Name`=@Name;", _Par);
                if (_Obj != null)
                    return Ok(JSON.Serialize(Convert.ToUInt32(_Obj)));
                long _Size;
                int _Status;
                if (_Que.AutoCode)
                {
                    string _Code = TSql.UniqueCode(Connection, _Que.TableName, TString.Acronym(_Que.Name));
                    Connection.ExecNonQuery($"INSERT INTO `{_Table}` (`Code`,`Name`) VALUES (@Code,@Name);", out _Size, out _Status, TConnection.Parameter("Code", MySqlDbType.VarChar, _Code), _Par);
                }
                else
                    Connection.ExecNonQuery($"INSERT INTO `{_Table}` (`Name`) VALUES (@Name);", out _Size, out _Status, _Par);
                return Ok(JSON.Serialize((uint)_Size));
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> NonQueryAsync()
        {
            try
            {
                RequestNonQuery _Que = await TWebUtil.RequestJson<RequestNonQuery>(Request);
                if (_Que.ExecBefore != 0)
                {
                    // A nonzero result from the ExecBefore handler ends the request and is sent
                    // back instead; zero lets the request go on.
                    int _Index = Program.ExecBefore[(int)_Que.ExecBefore](Connection, _Que.Pars, SqlTranType.Delete, 0);
                    if (_Index != 0) return Ok(JSON.Serialize(_Index));
                }
                string _Sql = TSecurity.DecryptXpr(_Que.Sql);
                // An ExecPar of -1 binds every entry of Pars, and any other value binds that many
                // from the start. For example, with 5 pars and ExecPar 2 only the first two are
                // bound, and 0 binds none. A value above Pars.Length throws and ends in
                // ErrorResult.
                int _ExecPar = _Que.ExecPar == -1 ? _Que.Pars.Length : _Que.ExecPar;
                MySqlParameter[] _Pars = null;
                if (_ExecPar > 0)
                {
                    _Pars = new MySqlParameter[_ExecPar];
                    for (int _New = 0; _New < _ExecPar; _New++)
                    {
                        int _Type = _Que.Pars[_New].Type;
                        // Type indexes both SqlDataTypes and ParamValue, so the two tables must
                        // keep the same order.
                        _Pars[_New] = TConnection.Parameter(_Que.Pars[_New].Name, TWebUtil.SqlDataTypes[_Type], TWebUtil.ParamValue[_Type](_Que.Pars[_New].Value));
                    }
                }
                // Each ';' ends one statement, which runs on its own with the same parameters.
                // Text after the last ';' runs below, and only that last run's size and status are
                // returned.
                if (_Que.Multiple != 0) // Multiple queries.
                    while (true)
                    {
                        int _Comma = _Sql.IndexOf(';');
                        if (_Comma == -1) break;
                        Connection.ExecNonQuery(_Sql.Substring(0, _Comma), _Pars);
                        _Sql = _Sql.Substring(_Comma + 1);
                    }
                Connection.ExecNonQuery(_Sql, out long _Size, out int _Status, _Pars);
                if (_Que.ExecAfter != 0)
                    Program.ExecAfter[(int)_Que.ExecAfter](Connection, _Que.Pars, _Que.ExecPar, SqlTranType.Delete, (uint)_Size);
                if (_Que.UserId != 0)
                    TSql.UserAct(Connection, _Que.UserId, _Que.UserType, _Que.ActForm, (byte)SqlTranType.Delete, 0, $"{(_Size == 0 ? string.Empty : "Size:" + _Size.ToString())}{_Que.ActInfo}");
                return Ok(JSON.Serialize(new long[] { _Size, _Status }));
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> DoUploadData()
        {
            // Stays 0 until Index is read, so an error before that point writes nothing to
            // stringCache.
            int _Index = 0;
            var _Provider = new MultipartFormDataStreamProvider(TApp.TempDir);
            try
            {
                if (!Request.Content.IsMimeMultipartContent())
                    throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                await Request.Content.ReadAsMultipartAsync(_Provider);
                // Every path through the body ends in break, so only the first file is processed.
                foreach (var _File in _Provider.FileData)
                {
                    NameValueCollection _Form = _Provider.FormData;
                    if (_Form.Count == 0) break;
                    _Index = Convert.ToInt32(_Form.Get("Index"));
                    int _AppUpload = Convert.ToInt32(_Form.Get("Process"));
                    // The result is stored under the client's Index; UploadStatus reads it later
                    // and removes it.
                    stringCache[_Index] = Program.ExecAfterUpload[_AppUpload].Invoke(Connection, _File.LocalFileName, _Form).ToString();
                    string _TableId = _Form.Get("TableId");
                    if (_TableId == null) break;
                    uint _ImageId = uint.Parse(_Form.Get("ImageId"));
                    int _Table = int.Parse(_TableId);
                    if (_Table != (int)Lookup.Table_None) TLookup.DeleteRow((TableIndex)_Table, _ImageId);
                    int _PreviewTabId = int.Parse(_Form.Get("PreviewTabId"));
                    if (_PreviewTabId == (int)Lookup.Table_None) break;
                    uint _PreviewId = uint.Parse(_Form.Get("PreviewId"));
                    TLookup.DeleteRow((TableIndex)_PreviewTabId, _PreviewId);
                    break;
                }
                return Ok<object>(null);
            }
            catch (Exception _E)
            {
                // The reply body is empty, so error details reach the client only through
                // UploadStatus. When TApp.IsDebug is set, each line break of the stack trace
                // becomes a <StackTrace> marker.
                if (_Index != 0) stringCache[_Index] = $"<Error>{_E.Message}{(_E.InnerException == null ? string.Empty : "<InnerError>" + _E.InnerException.Message)}{(TApp.IsDebug ? "<StackTrace>" + _E.StackTrace.Replace("\r\n", "<StackTrace>") : string.Empty)}";
                return new ErrorResult(string.Empty);
            }
        }

        async Task<IHttpActionResult> UploadStatus()
        {
            try
            {
                int _Index = await TWebUtil.RequestJson<int>(Request);
                // TryRemove makes each status readable once; a second request or an unknown index
                // gets an empty string.
                if (!stringCache.TryRemove(_Index, out string _Sonuc)) _Sonuc = string.Empty;
                return Ok(JSON.Serialize(_Sonuc));
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> RetrieveFileAsync()
        {
            try
            {
                RequestRetrieveFile _Que = await TWebUtil.RequestJson<RequestRetrieveFile>(Request);
                string _Source = TFile.RetrieveFile(Connection, _Que.SaveFolder, _Que.Database, _Que.ImageTable, _Que.ImageId, _Que.FileName);
                return Ok(JSON.Serialize(System.IO.Path.GetFileName(_Source)));
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> RetrieveImage()
        {
            try
            {
                RequestRetrieveFile _Que = await TWebUtil.RequestJson<RequestRetrieveFile>(Request);
                string _Source = TFile.RetrieveFile(Connection, _Que.SaveFolder, _Que.Database, _Que.ImageTable, _Que.ImageId, _Que.FileName);
                if (_Source.Length == 0) return Ok<object>(null);
                byte[] _Bytes = File.ReadAllBytes(_Source);
                Size _Boyut = TFile.ImageSize(_Bytes);
                return Ok(new string[] { _Boyut.Width.ToString(), _Boyut.Height.ToString(), Base64Encoder.ToBase64String(_Bytes) });
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> PhotoLoad()
        {
            {
                try
                {
                    string _Temp = await TWebUtil.RequestString(Request);
                    if (_Temp.Length == 0) return Ok<object>(null);
                    string _Source = Path.Combine(TApp.TempDir, TString.FileName(_Temp));
                    if (!File.Exists(_Source)) return Ok<object>(null);
                    byte[] _Bytes = File.ReadAllBytes(_Source);
                    Size _Boyut = TFile.ImageSize(_Bytes);
                    return Ok(new string[] { _Boyut.Width.ToString(), _Boyut.Height.ToString(), Base64Encoder.ToBase64String(_Bytes) });
                }
                catch (Exception _E)
                {
                    return new ErrorResult(_E);
                }
            }
        }

        async Task<IHttpActionResult> FooterAdr()
        {
            try
            {
                string _Adr = await Request.Content.ReadAsStringAsync();
                // Both statements run in one call, and every row is deleted before the new one
                // goes in, so one row remains when both succeed.
                Connection.ExecNonQuery("DELETE FROM `myFooters`; INSERT INTO `myFooters` (`Name`) VALUES (@Name);", TConnection.Parameter("Name", MySqlDbType.VarChar, _Adr));
                TLookup.DeleteRow(Lookup.Table_Setup, 1);
                return TWebUtil.OkNull();
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> ProgressAsync()
        {
            try
            {
                TWebUtil.ProgressRec _Rec = TWebUtil.GetProgress(int.Parse(await Request.Content.ReadAsStringAsync()));
                // Without a progress record the reply is "0/0"; otherwise it is Index/MaxIndex,
                // e.g. "3/10".
                return Ok(_Rec == null ? "0/0" : _Rec.Index.ToString() + '/' + _Rec.MaxIndex.ToString());
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }

        async Task<IHttpActionResult> MarkValueAsync()
        {
            try
            {
                RequestMarkValue _Que = await TWebUtil.RequestJson<RequestMarkValue>(Request);
                MySqlParameter[] _Pars = new MySqlParameter[]
                {
                TConnection.Parameter("Id", MySqlDbType.UInt32, 0),
                TConnection.Parameter("Value", MySqlDbType.UByte, _Que.Value),
                TConnection.Parameter("User", MySqlDbType.UInt16, _Que.User),
                };
                // The table name is wrapped as my...s, so TableName "Grade" targets `myGrades`.
                string _Sql = $"UPDATE `my{_Que.TableName?.Replace("`", "``")}s` SET `{_Que.Field?.Replace("`", "``")}`=@Value WHERE `{_Que.UserField?.Replace("`", "``")}`=@User AND `Id`=@Id;";
                Connection.ExecAction((MySqlCommand _Comm) =>
                {
                    foreach (uint _Id in _Que.IdArr)
                    {
                        // The Id parameter starts at 0 and is overwritten for each id, so the same
                        // parameter objects are reused; an empty IdArr runs no update.
                        _Pars[0].Value = _Id;
                        TConnection.NewNonQuery(_Comm, _Sql, _Pars);
                    }
                });
                return Ok<object>(null);
            }
            catch (Exception _E)
            {
                return new ErrorResult(_E);
            }
        }
    }
}
