// Stand-in for the Agilent Baseband Studio messenger resources (Agilent.BasebandStudio.Msg2.Resources):
// the signal source of a pair, known by its VISA address.
using Agilent.BasebandStudio.Visa;

namespace Agilent.BasebandStudio.Msg2.Resources
{
	/// <summary>
	/// The signal source that an N5101A card feeds.
	/// </summary>
	public class MessengerSource
	{
		private VisaAddress m_address;

		public MessengerSource(VisaAddress address)
		{
			m_address = address;
		}

		public VisaAddress Address
		{
			get { return m_address; }
		}
	}
}
