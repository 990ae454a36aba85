// Stand-in for the Agilent Baseband Studio VISA library (Agilent.BasebandStudio.Visa): an address only.
namespace Agilent.BasebandStudio.Visa
{
	/// <summary>
	/// A VISA address.
	/// </summary>
	public class VisaAddress
	{
		private string m_visaResourceName;

		public VisaAddress(string visaResourceName)
		{
			m_visaResourceName = visaResourceName;
		}

		public string VisaResourceName
		{
			get { return m_visaResourceName; }
		}
	}
}
