/*
 * Holds the process-wide settings as static state: application name, working folders, service
 * URLs, version strings, the signed-in user, and database connection details. Several setters do
 * more than store a value. They create folders, derive sibling settings, decrypt input, or change
 * global runtime flags, so the order of assignment matters. Name should be set early because it
 * refreshes DesignMode, IsDebug and LocalAppDataDir. AppDir fills in FileDir and PicDir. Url must
 * come before VirtualUrl, which reads the root cached from it.
 */
using Jil;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace ValtaRia
{
    public static class TApp
    {
        /// <summary>
        /// The setter stores the value lower-cased, so "MyApp" is kept as "myapp" and LogFile ends
        /// in "myapp.log". It also re-detects designer and debugger state, reads the local app data
        /// folder, and turns off Expect100Continue for later ServicePointManager-based HTTP
        /// requests in the process.
        /// </summary>
        public static string Name
        {
            get { return name; }
            set
            {
                name = value.ToLower();
                DesignMode = Process.GetCurrentProcess().ProcessName == "devenv";
                IsDebug = Debugger.IsAttached;
                LocalAppDataDir = TFile.LocalAppDataDir();
                ServicePointManager.Expect100Continue = false;
            }
        }
        static string name = string.Empty;
        public static string CpuInfo
        {
            get { return cpuInfo; }
            set { cpuInfo = value; }
        }
        static string cpuInfo = string.Empty;
        /// <summary>
        /// Setting AppDir creates the folder and assigns FileDir and PicDir as its "Files" and
        /// "Pic" subfolders, and their setters create those too. For example, C:\App yields
        /// C:\App\Files and C:\App\Pic.
        /// </summary>
        public static string AppDir
        {
            get { return appDir; }
            set
            {
                appDir = value;
                Directory.CreateDirectory(value);
                FileDir = Path.Combine(value, "Files");
                PicDir = Path.Combine(value, "Pic");
            }
        }
        static string appDir = string.Empty;
        public static string FileDir
        {
            get { return fileDir; }
            set
            {
                fileDir = value;
                Directory.CreateDirectory(value);
            }
        }
        static string fileDir = string.Empty;
        /// <summary>
        /// The assigned value passes through TSecurity.Decrypt256Ex, so the getter returns the
        /// decrypted form. The root cached from it is what VirtualUrl builds on.
        /// </summary>
        public static string Url
        {
            get { return url; }
            set
            {
                url = TSecurity.Decrypt256Ex(value);
                urlRoot = TString.UrlRoot(url);
            }
        }
        static string url;
        static string urlRoot;
        public static string LocalParentUrl
        {
            get { return localParentUrl; }
            set { localParentUrl = value; }
        }
        static string localParentUrl;
        /// <summary>
        /// This reads urlRoot, so Url must already be set. When the root contains ".asmx", the full
        /// Url is kept and the assigned value is ignored. Otherwise Flurl joins the root and the
        /// value as path segments.
        /// </summary>
        public static string VirtualUrl
        {
            get { return virtualUrl; }
            set { virtualUrl = urlRoot.Contains(".asmx") ? url : Flurl.Url.Combine(urlRoot, value); }
        }
        static string virtualUrl;
        public static string PicDir
        {
            get { return picDir; }
            set
            {
                picDir = value;
                Directory.CreateDirectory(value);
            }
        }
        static string picDir = string.Empty;
        public static string TempDir
        {
            get { return tempDir; }
            set
            {
                tempDir = value;
                Directory.CreateDirectory(value);
            }
        }
        static string tempDir = string.Empty;
        /// <summary>
        /// This is recomputed on every read from the current appDir and Name, so it follows later
        /// changes to either.
        /// </summary>
        public static string LogFile { get { return Path.Combine(appDir, Name + ".log"); } }

        public static string Title = string.Empty;
        public static string Version = string.Empty;
        public static string UpgradeVersion = string.Empty;
        public static string Author = string.Empty;

        public static string LocalAppDataDir = string.Empty;

        public static MyTicks Ticks = new MyTicks();

        public static int UserId;
        public static int UserChallenge;

        /// <summary>
        /// Both flags stay true until the Name setter overwrites them with the real detection
        /// results.
        /// </summary>
        public static bool IsDebug = true;
        public static bool DesignMode = true;

        /// <summary>
        /// The embedded constant is decrypted again on every read.
        /// </summary>
        public static string DebugUserCode { get { return TSecurity.Decrypt256Ex("0hE0FEoL8vK+YRt84Xeb9UHHdQMhWxeC"); } }
        static string debugUserPassword;
        /// <summary>
        /// The value is stored as given and decrypted on each read, not on assignment.
        /// </summary>
        public static string DebugUserPassword
        {
            get { return TSecurity.Decrypt256Ex(debugUserPassword); }
            set { debugUserPassword = value; }
        }

        public static string Server;
        public static string Database;
        public static string Uid;
        public static string Pwd;

        public static TConnection Conn;
        public static bool ConnectAsMaster;
    }

    /// <summary>The application's clock, read as a DateTime.</summary>
    public class MyTicks
    {
        public DateTime GetDateTime() => DateTime.Now;
    }

    /// <summary>
    /// The constructor calls the virtual Initialize. In a subclass, the override therefore runs
    /// before that subclass's own constructor body and field setup.
    /// </summary>
    public class UserInfoType
    {
        public ChatInfo Chat;
        
        public uint UserId;
        public string UserCode;
        public string UserName;
        public uint UserPhoto;
        public bool[] UserRoles;

        public ushort BranchId;
        public string BranchName;
        public uint BranchSub;

        public ushort CompanyId;
        public string CompanyName;
        public string CompanyAddress;
        public uint CompanySub;

        public uint Sub;

        public UserInfoType()
        {
            Initialize();
        }

        public virtual void Initialize()
        {
            Chat.NameColor = "#FF000080";
            Chat.MsgColor = "#D20A0A";
            // Ids and subscription numbers go back to zero and the texts to empty. UserPhoto and
            // UserRoles are left untouched.
            UserId = BranchSub = CompanySub = Sub = CompanyId = BranchId = 0;
            UserCode = UserName = BranchName = CompanyName = CompanyAddress = string.Empty;
        }

        /// <summary>
        /// The base type answers false for all three role checks, and subclasses can override them.
        /// </summary>
        public virtual bool IsMaster { get { return false; } }
        public virtual bool IsSuper { get { return false; } }
        public virtual bool IsAdmin { get { return false; } }
    }
}
