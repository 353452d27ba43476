using System;
using System.Globalization;
using Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Licence
{
	/// <summary>
	/// A verified licence: licence{version:7; gear{classification:0; expires:'2027-12-31';} ...}
	/// names the major version it is for and, per module, its classification and the date it expires.
	/// </summary>
	public class TLicenceStub
	{
		private readonly Version _Version;
		private readonly TZenElement _Licence;

		public TLicenceStub(Version AVersion, TZenDocument ALicence, TZenDocument ASanity)
		{
			_Version = AVersion;
			_Licence = ALicence.RootElement;
		}

		/// <summary>
		/// Holds only when the licence version equals the running major version. A missing version
		/// reads as -1 and never matches.
		/// </summary>
		public bool VersionCheck => _Licence.GetZenValue<long>("version", -1) == _Version.Major;

		public LicenceTimeCheckResult CheckClassification(string AModule)
		{
			var module = _Licence.GetZenElement(AModule);
			// A module that is absent, or whose classification is missing, counts as Blocked.
			if (module == null || (LicenceClassification)module.GetZenValue<long>("classification", (long)LicenceClassification.Blocked) == LicenceClassification.Blocked)
				return LicenceTimeCheckResult.Blocked;

			string expires = module.GetZenValue("expires", "");
			// An empty expires means no expiry. An unparseable date counts as expired. The expiry
			// day itself is still valid.
			if (expires.Length > 0 && (!DateTime.TryParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) || DateTime.Today > date))
				return LicenceTimeCheckResult.Expired;
			return LicenceTimeCheckResult.OK;
		}
	}
}
