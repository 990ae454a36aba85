// Stand-in for the Baseband Studio licence manager (Agilent.BasebandStudio.IOConfig.Runtime). It stands
// in for a licence server, so it always refuses: no key, setting, date or file makes it grant.
using System.Collections;

namespace Agilent.BasebandStudio.IOConfig.Runtime
{
	/// <summary>
	/// Answers whether a card holds a licence for a feature; this stand-in holds none.
	/// </summary>
	public class BasebandStudioLicenseManager
	{
		/// <summary>
		/// 0 when the feature is licensed for the card; this stand-in always answers 1, not licensed.
		/// </summary>
		public int is_feature_licensed(string barCode, string feature, string version)
		{
			return 1;
		}

		public ArrayList license_info_for_all
		{
			get { return new ArrayList(); }
		}
	}
}
