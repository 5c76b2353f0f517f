using System.Net.Http;
using System.Net.Http.Headers;

namespace ValtaRia
{
	public class Download
	{
		/// <summary>
		/// Running total of bytes written, set by UploadStreamContent.
		/// </summary>
		public int Uploaded = 0;
		public void ChangeState(DownloadState state) { }
	}
}
