/*
 * Declares small enums and field-only structs with no behavior, for password changes, chat
 * display, download progress, edit modes, event sources, file retrieval and user activity.
 */
namespace ValtaRia {


/* Change Password */
public struct ChangePasswordRec {
	public ChangePasswordResult Result;
	public string               TableName;
	public string               PasswordField;
	public string               NewPassword;
} /* ChangePasswordRec */

public enum ChangePasswordResult {
	/// <summary>
	/// Mismatch is set to -1, which leaves Unhandled at 0 and Handled at 1, so a default
	/// ChangePasswordRec reports Unhandled.
	/// </summary>
	Mismatch =-1,
	Unhandled,
	Handled
} /* ChangePasswordResult */



/* Chat */
public struct ChatInfo {
	public string NameColor;
	public string MsgColor;
	public bool   MsgBold;
	public bool   MsgAlert;
} /* ChatInfo */



/* Download */
public enum DownloadState {
	/// <summary>
	/// There is no None member: PendingUpload is 0, so a default value starts in that state.
	/// </summary>
	PendingUpload,
	Uploading,
	PendingResponse
} /* DownloadState */



/* Edit Mode */
public enum EditModeType {
	None,
	New,
	Edit,
	View,
	Delete
} /* EditModeType */



/* Event Source */
public enum EventSourceType {
	None,
	Interactive,
	Programmatic
} /* EventSourceType */



/* Retrieve File */
public struct RequestRetrieveFile {
	public string SaveFolder;
	public string Database;
	public string ImageTable;
	public uint   ImageId;
	public string FileName;
} /* RequestRetrieveFile */



/* User Activity */
public enum UserActType {
	None,
	Add,
	Edit,
	Delete,
	NonQuery
} /* UserActType */
}
