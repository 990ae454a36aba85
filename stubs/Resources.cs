// Stand-in for the Agilent Baseband Studio resource library (Agilent.BasebandStudio.Resources):
// the card/source pair addresses and resources that discovery hands out. Only the members that
// the N5110A library calls.
using System;
using System.Collections;
using Agilent.BasebandStudio.Msg2.Resources;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.Visa;

namespace Agilent.BasebandStudio.Resources
{
	/// <summary>
	/// An instrument found by discovery.
	/// </summary>
	public abstract class Resource
	{
		private string m_name;
		private string m_address;

		protected Resource(string name, string address)
		{
			m_name = name;
			m_address = address;
		}

		public string Name
		{
			get { return m_name; }
		}

		public string Address
		{
			get { return m_address; }
		}
	}

	/// <summary>
	/// The resources that discovery found.
	/// </summary>
	public class ResourceList : ArrayList
	{
	}

	/// <summary>
	/// Where an N5101A card and the signal source it feeds are found.
	/// </summary>
	[Serializable]
	public class MercurySourcePairAddress
	{
		private string m_cardAddress;
		private string m_sourceVisaResourceName;

		public MercurySourcePairAddress(string cardAddress, string sourceVisaResourceName)
		{
			m_cardAddress = cardAddress;
			m_sourceVisaResourceName = sourceVisaResourceName;
		}

		public string CardAddress
		{
			get { return m_cardAddress; }
		}

		public string SourceVisaResourceName
		{
			get { return m_sourceVisaResourceName; }
		}
	}

	/// <summary>
	/// An N5101A card and the signal source it feeds.
	/// </summary>
	public class MercurySourcePairResource
	{
		private MercurySourcePairAddress m_address;
		private N5101AResource m_mercury;
		private MessengerSource m_source;

		public MercurySourcePairResource(MercurySourcePairAddress address)
		{
			m_address = address;
			m_mercury = new N5101AResource(address.CardAddress);
			m_source = new MessengerSource(new VisaAddress(address.SourceVisaResourceName));
		}

		public MercurySourcePairAddress Address
		{
			get { return m_address; }
		}

		public N5101AResource Mercury
		{
			get { return m_mercury; }
		}

		public MessengerSource MessengerSource
		{
			get { return m_source; }
		}
	}

	/// <summary>
	/// The address of a hard disc streamer: the pair it streams through.
	/// </summary>
	public class HardDiscStreamerAddress
	{
		private MercurySourcePairAddress m_pair;

		public HardDiscStreamerAddress(MercurySourcePairAddress pair)
		{
			m_pair = pair;
		}

		public HardDiscStreamerAddress(string cardAddress, string sourceVisaResourceName)
			: this(new MercurySourcePairAddress(cardAddress, sourceVisaResourceName))
		{
		}

		public MercurySourcePairAddress Pair
		{
			get { return m_pair; }
		}
	}

	/// <summary>
	/// A hard disc streamer: streams from disk through its card/source pair.
	/// </summary>
	public class HardDiscStreamerResource
	{
		private HardDiscStreamerAddress m_address;

		public HardDiscStreamerResource(HardDiscStreamerAddress address)
		{
			m_address = address;
		}

		public MercurySourcePairResource MercurySourcePair
		{
			get { return new MercurySourcePairResource(m_address.Pair); }
		}
	}
}
