using Agilent.BasebandStudio.N5110A.Svc;

using Agilent.BasebandStudio.Msg2.Resources;

using Agilent.BasebandStudio.Resources;
using Agilent.BasebandStudio.IOConfig;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// Summary description for StreamingResource.
	/// </summary>
	public class StreamingResource
	{
        string[] m_resrcNames;
        internal ResourceList m_resourceList;
        /// <summary>
        /// -1 means nothing is selected. GetResourceList resets it and sets it to 0 when discovery
        /// finds anything.
        /// </summary>
        public int SelectResource = -1;

		public StreamingResource()
		{
		}

		/// <summary>
		/// To get the list of available Agilent.BasebandStudio.N5110A.Resources
		/// </summary>
		/// <returns>list of Agilent.BasebandStudio.N5110A.Resources available</returns>
        public string[] GetResourceList()
        {
			m_resourceList = MercurySourcePairExplorer.Discover() ;
			// Cleared so that a null or empty discovery returns null, not the previous names.
			m_resrcNames = null;
			SelectResource = -1;

            int i = 0;

			if ( m_resourceList != null && m_resourceList.Count >= 1) 
			{
				SelectResource = 0;

				m_resrcNames = new string[m_resourceList.Count];

				foreach (MercurySourcePairResource option in m_resourceList)
				{
					// Each entry is the Mercury name, a space, then the VISA name. Its index
					// matches m_resourceList.
					m_resrcNames[i++] = ((Resource)option.Mercury).Name + " " + option.MessengerSource.Address.VisaResourceName;
				}
			}

			return m_resrcNames;
		}

		/// <summary>
		/// returns the hard disk streamer resource object from the resource list
		/// </summary>
		/// <returns>HardDiscStreamerResource object, null if fails to create one</returns>
        public HardDiscStreamerResource GetSelectedResource()
        {
			// SelectResource is a public field, so callers can set any index. Out-of-range values
			// return null.
			if (SelectResource < 0
				|| m_resourceList == null
				||SelectResource >= m_resourceList.Count 
				|| m_resourceList[SelectResource] == null)
			{
				return null;
			}

			MercurySourcePairResource sourcePtr = (MercurySourcePairResource) m_resourceList[SelectResource];

            // A new resource object is built on each call.
            HardDiscStreamerAddress discStreamerAddress = new HardDiscStreamerAddress(sourcePtr.Address);
            
            
            HardDiscStreamerResource res = new HardDiscStreamerResource(discStreamerAddress);

			return res;
		}
    }
}
