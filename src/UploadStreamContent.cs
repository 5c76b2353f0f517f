using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ValtaRia;

/// <summary>
/// Provides HTTP content based on a stream.
/// </summary>
internal sealed class UploadStreamContent : HttpContent
{
	private readonly Stream _content;
	private int _bufferSize;
	private bool _contentConsumed;
	readonly Download download_;

	/// <summary>
	/// Initializes a new instance of the <see cref="UploadStreamContent" /> class. The stream will be disposed when
	/// this instance is disposed.
	/// </summary>
	/// <param name="content">The content used to initialize the <see cref="UploadStreamContent" />.</param>
	public UploadStreamContent(Stream content, Download download) : this(content, 4096, download) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="UploadStreamContent" /> class. The stream will be disposed when
	/// this instance is disposed.
	/// </summary>
	/// <param name="content">The content used to initialize the <see cref="UploadStreamContent" />.</param>
	/// <param name="bufferSize">The size, in bytes, of the buffer for the <see cref="UploadStreamContent" />.</param>
	public UploadStreamContent(Stream content, int bufferSize, Download download)
	{
		if (content == null)
		{
			throw new ArgumentNullException("content");
		}
		if (bufferSize <= 0)
		{
			throw new ArgumentOutOfRangeException("bufferSize");
		}

		_content = content;
		_bufferSize = bufferSize;

		this.download_ = download;
	}

	/// <summary>
	/// Serialize the HTTP content to a stream as an asynchronous operation.
	/// </summary>
	/// <param name="stream">The target stream.</param>
	/// <param name="context">Information about the transport (channel binding token, for example). This parameter may be null.</param>
	/// <returns>Returns <see cref="T:System.Threading.Tasks.Task" />. The task object representing the asynchronous operation.</returns>
	protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
	{
		// Runs before the task starts, so a retry on a stream that cannot seek throws here rather
		// than inside the returned task.
		PrepareContent();
		// Running byte count, kept across chunks. After reads of 4096 and 1000 bytes, Uploaded is
		// 5096.
		int total_ = 0;
		return Task.Run(() =>
		{
			byte[] buffer = new byte[this._bufferSize];
			int size;

			download_.ChangeState(DownloadState.PendingUpload);

			while ((size = this._content.Read(buffer, 0, buffer.Length)) > 0)
			{
				download_.Uploaded = total_ += size;
				stream.Write(buffer, 0, size);
				// Set again after every chunk, not just the first. The final state comes only
				// after the source returns 0 bytes.
				download_.ChangeState(DownloadState.Uploading);
			}
			download_.ChangeState(DownloadState.PendingResponse);
		});
	}

	/// <summary>
	/// Determines whether the HTTP content has a valid length in bytes.
	/// </summary>
	/// <param name="length">Length in bytes of the HTTP content.</param>
	/// <returns>
	/// Returns <see cref="T:System.Boolean" />. true if <paramref name="length" /> is a valid length; otherwise, false.
	/// </returns>
	protected override bool TryComputeLength(out long length)
	{
		// A stream that cannot seek reports no length, so the content is sent without a known
		// size.
		if (this._content.CanSeek)
		{
			length = this._content.Length;
			return true;
		}
		length = 0;
		return false;
	}

	/// <summary>
	/// Releases the unmanaged resources and disposes of the managed resources used by the <see cref="T:System.Net.Http.HttpContent" />.
	/// </summary>
	/// <param name="disposing">true to release both managed and unmanaged resources; false to releases only unmanaged resources</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The wrapped stream is released with this content, so callers must not use it after
			// disposal.
			this._content.Dispose();
		}
		base.Dispose(disposing);
	}

	private void PrepareContent()
	{
		if (this._contentConsumed)
		{
			// If the content needs to be written to a target stream a 2nd time, then the stream must support
			// seeking (e.g. a FileStream), otherwise the stream can't be copied a second time to a target 
			// stream (e.g. a NetworkStream).
			if (this._content.CanSeek)
			{
				this._content.Position = 0;
			}
			else
			{
				throw new InvalidOperationException("CannotRetryContent");
			}
		}

		// Set on the first send, so any later send must first rewind the stream.
		this._contentConsumed = true;
	}
}
