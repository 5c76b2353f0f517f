/*
 * Startup builds the application's shared static settings in a fixed order, then registers the Web
 * API routes. It sets the app identity, initializes the web utility for the named database, and
 * loads the lookup tables for the configured branch. Next it reads setup row 1 for payment
 * settings, the license flag and the branch contact details. Every later step depends on the
 * lookup tables being loaded first.
 */
using System;
using System.Web;
using System.Web.Http;

namespace ValtaRia {
	public class WebApiApplication : System.Web.HttpApplication {
		protected void Application_Start() {
			ValtaRia.TApp.Name = $"sias";
			ValtaRia.TApp.Title = $"sias_web";
			ValtaRia.TApp.Version = $"2022.12.11";
			ValtaRia.TApp.UpgradeVersion = $"2022.12.10";

			TWebApi.TWebUtil.Initialize($"sias_db", "", "", "");

			ValtaRia.TConnection Conn = new ValtaRia.TConnection();

			// A missing BranchId setting falls back to "0", which selects the setup-row branch
			// details further down.
			Program.BranchId = (byte)ValtaRia.TConvert.ToByte(TWebApi.TWebUtil.AppSettings($"BranchId", "0"));

			// RunSync blocks until the lookups are loaded, because the setup row is read from them
			// on the next line.
			ValtaRia.AsyncHelper.RunSync(() => Lookup.Initialize(Program.BranchId, TWebApi.TWebUtil.AppSettings($"DbSetupName", "")));

			TWebApi.TLookup.TableRow Setup = TWebApi.TLookup.GetTableRowX(Lookup.Table_Setup, 1);
			Program.DpEnable = Setup.GetNumericString(Lookup.Field_DpEnable) == $"1";
			Program.DpMerchantId = Setup.GetString(Lookup.Field_DpMerchantId).TrimEnd();
			Program.DpPassword = ValtaRia.TSecurity.Decrypt256Ex(Setup.GetString(Lookup.Field_DpPassword).TrimEnd());
			Program.DpSubDomain = Setup.GetString(Lookup.Field_DpSubDomain).TrimEnd();
			Program.DpBaseUrl = $"https://{Program.DpSubDomain}.dragonpay.ph/api/collect/v1";
			// ushort.Parse throws on an empty, non-numeric or over-65535 value, which stops
			// startup.
			Program.DpFeeComp = ushort.Parse(Setup.GetNumericString(Lookup.Field_DpFeeComp));
			Program.DpFeeDstc = ushort.Parse(ValtaRia.TSecurity.Decrypt256Ex(Setup.GetString(Lookup.Field_DpFeeDstc).TrimEnd()));

			Program.PosDb = TWebApi.TWebUtil.AppSettings($"PosDb", "");

			// Converts the percentage setting to a fraction, so 75 becomes 0.75.
			Program.PromoteYearPercent = ValtaRia.TConvert.ToDouble(TWebApi.TWebUtil.AppSettings($"PromoteYearPercent", "")) * 0.01;

			Program.SmsSenderUrl = TWebApi.TWebUtil.AppSettings($"SmsSenderUrl", "");
			Program.EmsUrl = TWebApi.TWebUtil.AppSettings($"EmsUrl", "");
			AppInfo.ProgramPort = TWebApi.TWebUtil.AppSettings($"ProgramPort", "");

			// The boolean license check result is stored as 1 or 0.
			Program.LicLms = (byte)(ValtaRia.TSecurity.LicenseKey(Setup.GetString(Lookup.Field_LicLms), string.Empty, $"LICENSE-KEY-PLACEHOLDER", ValtaRia.TApp.CpuInfo, false, out _) ? 1 : 0);

			// Branch 0 takes its name and address from the encrypted setup fields. Any other
			// branch reads the campus row whose id is BranchId.
			if (Program.BranchId == 0) {
				Program.BranchName = ValtaRia.TSecurity.Decrypt256Ex(Setup.GetString(Lookup.Field_Company).TrimEnd());
				Program.BranchAddress = ValtaRia.TSecurity.Decrypt256Ex(Setup.GetString(Lookup.Field_Address).TrimEnd());
				Program.BranchTelNo = Setup.GetString(Lookup.Field_TelNo).TrimEnd();
			} else {
				int[] BranchIndexes = TWebApi.TLookup.Indexes[(int)Lookup.Table_Campus];
				string[] Branch = TWebApi.TLookup.GetRowX(Lookup.Table_Campus, Program.BranchId);
				Program.BranchName = TWebApi.TLookup.GetString(Branch, BranchIndexes, Lookup.Field_Name).TrimEnd();
				Program.BranchAddress = TWebApi.TLookup.GetString(Branch, BranchIndexes, Lookup.Field_Address).TrimEnd();
				Program.BranchTelNo = TWebApi.TLookup.GetString(Branch, BranchIndexes, Lookup.Field_TelNo).TrimEnd();
			}

			// This runs only after every static setting above is assigned.
			Program.ExecOnceAtStartup(Conn);

			GlobalConfiguration.Configure(WebApiConfig.Register);
		}
	}
}
