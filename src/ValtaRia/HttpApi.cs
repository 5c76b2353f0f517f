using System;
using System.IO;
using System.Collections.Generic;
using Flurl;
using Flurl.Http;
using Jil;
using System.Threading;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace ValtaRia
{
	public class HttpApi
	{
		public class UserModel
		{
			public byte[] AvatarPhoto;
			public byte[] CoverPhoto;
			public string Name;
			public string Tag;
			public string Email;
		}

		public class FileParameter
		{
			private Byte[] _File;

			private String _FileName;

			private String _ContentType;

			public Byte[] File
			{
				get => _File;
				set => _File = value;
			}

			public String FileName
			{
				get => _FileName;
				set => _FileName = value;
			}

			public String ContentType
			{
				get => _ContentType;
				set => _ContentType = value;
			}

			public FileParameter(byte[] file) : this(file, null) {
			}

			public FileParameter(byte[] file, String filename) : this(file, filename, null) {
			}

			public FileParameter(byte[] file, String filename, String contenttype) {
				File = file;
				FileName = filename;
				ContentType = contenttype;
			}
		}

		public class ConnectionMonitor
		{
			private string _IpAddress;
			private int _Port;
			private int _Interval;
			private System.Threading.Timer _PingTimer;

			public Action OnConnected;
			public Action OnDisconnected;

			public void Initialize(string ip, int port = 80, int interval = 15000) {
				_IpAddress = ip;
				_Port = port;
				_Interval = interval;
			}
			public void Start() {
				// Stopping first keeps at most one timer alive when Start is called repeatedly.
				Stop(); // kill previous then start fresh.
				_PingTimer = new Timer(PingTimerByAsync);
				// A due time of 0 pings at once, then every _Interval ms. A tick does not wait for
				// the previous ping to finish.
				_PingTimer.Change(0, _Interval);
			}
			public void Stop() {
				if (_PingTimer == null) return;
				// Disabling before Dispose prevents new ticks, though a callback already running
				// still completes.
				_PingTimer.Change(Timeout.Infinite, Timeout.Infinite);
				_PingTimer.Dispose();
				_PingTimer = null;
			}

			private async Task PingTimer() {
				TcpClient client = new TcpClient();;
				try {
					// ContinueWith runs NotifyTimerResult whether or not the connect faulted. The
					// await then sees only the continuation, so a refused or unreachable endpoint
					// raises OnDisconnected instead of throwing out of this async void timer path.
					await client.ConnectAsync(_IpAddress, _Port).ContinueWith(NotifyTimerResult);
				} finally { 
					if (client != null)
						client.Dispose();
				}
			}

			private async void PingTimerByAsync(object state) {
				await PingTimer();
			}

			private void NotifyTimerResult(Task task) {
				// Only a fault counts as disconnected, so a canceled connect reports OnConnected.
				if (task.IsFaulted) {
					if (OnDisconnected != null) OnDisconnected();
				} else {
					if (OnConnected != null) OnConnected();
				}
			}
		}

		private static readonly Encoding encodingISO_8859_1 = TConvert.encodingISO_8859_1;

		public static async Task<long> ServerTicks(string url) {
			return await url.AppendPathSegment("TicksWorld", false).GetJsonAsync<long>();
		}

		public async static Task<string> PostAsync(string url, string path, string jsonStr) {

			string requestJsonStr = Base64Encoder.Default.ToBase(TSecurity.EncryptXar(jsonStr, 64));

			string result = await url.AppendPathSegment(path, false).WithBasicAuth(AuthName(), string.Empty).PostStringAsync(requestJsonStr).ReceiveString();
			// The server wraps its reply in a JSON string literal, and this unwraps it.
			var responseString = JSON.Deserialize<string>(result);

			return responseString;
		}

		public async static Task<string> PostStringAsync(string url, string path, string jsonStr) {

			string requestJsonStr = Base64Encoder.Default.ToBase(TSecurity.EncryptXar(jsonStr, 64));

			// This variant sends no Authorization header and returns the raw body without
			// unwrapping it.
			string result = await url.AppendPathSegment(path, false).PostStringAsync(requestJsonStr).ReceiveString();

			return result;
		}

		public async static Task<string> PostQuery(string url, string path, string jsonStr) {

			string requestJsonStr = Base64Encoder.Default.ToBase(TSecurity.EncryptXar(jsonStr, 64));
			string result = await url.AppendPathSegment(path, false).PostStringAsync(requestJsonStr).ReceiveString();
			string responseString = JSON.Deserialize<string>(result);

			return responseString;
		}


		public async static Task<long> PostNonQuery(string url, string path, string jsonStr) {

			string requestJsonStr = Base64Encoder.Default.ToBase(TSecurity.EncryptXar(jsonStr, 64));

			string result = await url.AppendPathSegment(path, false).WithBasicAuth(AuthName(), string.Empty).PostStringAsync(requestJsonStr).ReceiveString();
			// The reply body must be a JSON number.
			var responseString = JSON.Deserialize<long>(result);

			return responseString;
		}

		public static async Task<string> RetrieveFile(string url, string virtualUrl, string sourceFile, string destFile, string saveFolder, string database = "", string imageTable = "", uint imageId = 0) {
			var file = new RequestRetrieveFile {
				SaveFolder = saveFolder,
				Database = database,
				ImageTable = imageTable,
				ImageId = imageId,
				FileName = sourceFile
			};

			// PostAsync already unwraps one JSON string, and the payload inside is itself a
			// JSON-encoded string, so it is deserialized again. An empty result means there is
			// nothing to download, and an empty string is returned.
			var jsonStr = JSON.Deserialize<string>(await PostAsync(url, "retrieveNCIFile", JSON.Serialize(file)));

			if (jsonStr.Length > 0) {
				// A rooted destFile supplies the base folder, otherwise the app folder does. For
				// example, destFile "C:\out\a.png" with saveFolder "img" gives "C:\out\img".
				var destPath = Path.Combine(Path.IsPathRooted(destFile) ? Path.GetDirectoryName(destFile) : TApp.AppDir, saveFolder);
				if (Path.GetFileName(destFile).Length == 0) destFile = Path.GetFileName(sourceFile);

				return await virtualUrl.AppendPathSegment(saveFolder, false).AppendPathSegment(jsonStr, false).WithBasicAuth(AuthName(), string.Empty).DownloadFileAsync(destPath, destFile);

			} else
				return string.Empty;
		}

		public static async Task<string> RetrievePic(string pictureUrl, string fileName, string destFolder) {
			return await pictureUrl.AppendPathSegment("avatar", false).AppendPathSegment(fileName, false).WithBasicAuth(AuthName(), string.Empty).DownloadFileAsync(destFolder, fileName);
		}

		public static async Task<string> UploadFile(string url, string sourceFile, string saveFolder, bool saveOrigName = false, int execAfter = 1, Dictionary<string, object> pars = null) {

			// The caller's dictionary gets the keys added below. If it already holds any of them,
			// Dictionary.Add throws ArgumentException.
			if (pars == null) pars = new Dictionary<string, object>();

			string fname = Path.GetFileName(sourceFile);
			int kilid = TRandom.GetInt(int.MinValue, int.MaxValue);

			pars.Add("fileParam", new HttpApi.FileParameter(File.ReadAllBytes(sourceFile), fname));
			pars.Add("imageId", kilid);
			pars.Add("execAfter", execAfter);
			if (saveOrigName) {
				pars.Add("uploadKey", fname);
			} else {
				var ext = TString.ShortExt(Path.GetExtension(fname));
				// The random part is sized as 20 minus the extension length, for example 16 for
				// ".jpg".
				var uploadKey = TRandom.GetFileUrl(20 - ext.Length) + ext;

				pars.Add("uploadKey", uploadKey);
			}
			pars.Add("saveFolder", TSecurity.EncryptXOR(saveFolder, 64));

			var failed = false;
			try {
				await MultipartFormDataPostAsync(url.AppendPathSegment("upload", false), pars);
			} catch (WebException ex) when (ex.Response is HttpWebResponse hwp && hwp.StatusCode == HttpStatusCode.BadRequest) {
				failed = true;
			}

			if (failed) {
				// An empty return means the upload succeeded. Otherwise this is the server's reply
				// to the cleanup request.
				string result = await PostAsync(url, "clearerrupload", Jil.JSON.Serialize(kilid));
				return Jil.JSON.Deserialize<string>(result);
			}
			else
				return string.Empty;
		}

		public static string AuthName() {
			// This is rebuilt on every call because it includes the current TApp.Ticks time. The
			// user id is padded to 10 digits, for example 42 becomes "0000000042".
			return TSecurity.EncryptXOR(TApp.UserId.ToString().PadLeft(10, '0') + TApp.UserChallenge.ToString() + TConvert.ToDateMin(TApp.Ticks.GetDateTime()).ToString(), 97);
		}

		public static async Task UpdateProfileMultiPart(UserModel model) {

			var parameters = new Dictionary<string, object>();

			parameters.Add("avatarphoto", new HttpApi.FileParameter(model.AvatarPhoto, "profile.jpg", "image/jpeg"));
			parameters.Add("coverphoto", new HttpApi.FileParameter(model.CoverPhoto, "profile.jpg", "image/jpeg"));
			parameters.Add("name", model.Name);
			parameters.Add("tag", model.Tag);
			parameters.Add("email", model.Email);

			await MultipartFormDataPostAsync("http://profile-demo.example/home/update", parameters);

		}

		public static async Task<string> MultipartFormDataPostAsync(string postUrl, Dictionary<string, object> postParameters) {
			// The boundary is ten dashes plus 32 hex digits from the Guid, 42 characters in all.
			string boundary = string.Format("----------{0:N}", Guid.NewGuid());
			string contentType = "multipart/form-data; boundary=" + boundary;

			byte[] formData = await GetMultipartFormData(postParameters, boundary);

			return await PostForm(postUrl, contentType, formData);
		}

		private static async Task<string> PostForm(string postUrl, string contentType, byte[] formData) {
			HttpWebRequest request = WebRequest.Create(postUrl) as HttpWebRequest;

			if (request == null) {
				// WebRequest.Create returns a non-HTTP request for other schemes, so the cast
				// yields null.
				throw new NullReferenceException("request is not a http request");
			}

			// Set up the request properties.
			request.Method = "POST";
			request.ContentType = contentType;
			request.PreAuthenticate = true;
			request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequested;
			request.Headers.Add("Authorization", "Basic " + AuthName());

			// Send the form data to the request.
			byte[] buf = new byte[4096];
			int size = 0;
			int total = 0;
			using (Stream stream = await request.GetRequestStreamAsync()) {

				// write the file:
				using (MemoryStream fsFileStream = new MemoryStream(formData)) {
					while ((size = await fsFileStream.ReadAsync(buf, 0, buf.Length)) > 0) {
						await stream.WriteAsync(buf, 0, size);
						total += size;
					}
				}
			}

			// Get response and return it.
			using (Stream stream = (await request.GetResponseAsync()).GetResponseStream()) {
				string jsonStr = new StreamReader(stream).ReadToEnd();
				return jsonStr;
			}

		}

		private static async Task<byte[]> GetMultipartFormData(Dictionary<string, object> postParameters, string boundary) {
			using (MemoryStream formDataStream = new MemoryStream()) {
				// A CRLF goes before every part except the first. The footer starts with CRLF,
				// which closes the last part.
				bool needsCLRF = false;
				foreach (var param in postParameters) {
					// Add a CRLF to allow multiple parameters to be added.
					// Skip it on the first parameter, add it to subsequent parameters.
					if (needsCLRF) {
						await formDataStream.WriteAsync(encodingISO_8859_1.GetBytes("\r\n"), 0, encodingISO_8859_1.GetByteCount("\r\n"));
					}

					needsCLRF = true;

					if (param.Value is FileParameter fileToUpload) {

						// Add just the first part of this param, since we will write the file data directly to the Stream
						string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n", new object[]{
						  boundary,
						  param.Key,
						  fileToUpload.FileName ?? param.Key,
						  fileToUpload.ContentType ?? "application/octet-stream"
						});

						await formDataStream.WriteAsync(encodingISO_8859_1.GetBytes(header), 0, encodingISO_8859_1.GetByteCount(header));

						// Write the file data directly to the Stream, rather than serializing it to a string.
						await formDataStream.WriteAsync(fileToUpload.File, 0, fileToUpload.File.Length);
					} else {
						// Non-file values are written via string.Format, so null becomes an empty
						// value.
						string postData = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", new object[]{
						  boundary,
						  param.Key,
						  param.Value
						});

						await formDataStream.WriteAsync(encodingISO_8859_1.GetBytes(postData), 0, encodingISO_8859_1.GetByteCount(postData));
					}
				}

				// Add the end of the request.  Start with a newline
				string footer = "\r\n--" + boundary + "--\r\n";
				await formDataStream.WriteAsync(encodingISO_8859_1.GetBytes(footer), 0, encodingISO_8859_1.GetByteCount(footer));

				// Dump everything to a byte array.
				formDataStream.Position = 0;
				byte[] formData = new byte[formDataStream.Length];
				formDataStream.Read(formData, 0, formData.Length);

				return formData;

			} //dispose mem stream
		}

		public static string GetIPAddress(string url) {
			url = url.Replace("http://", "");
			url = url.Replace("https://", "");

			int i = url.IndexOf("/");
			if (i != -1) {
				url = url.Substring(0, i);
			}

			if (url.IndexOf("127.0.0.1") == 0)
				return "127.0.0.1";

			try {
				// DNS failures are swallowed, and an empty string means no address was found. The
				// first entry may be IPv6.
				IPAddress[] list = Dns.GetHostAddresses(url);
				if (list.Length > 0)
					return list[0].ToString();
			} catch {
			}

			return string.Empty;
		}

	}

}
