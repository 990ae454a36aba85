using System;
using System.Runtime.InteropServices;
using Agilent.BasebandStudio.N5101A;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// One page of a PCBuffer.  A page made for an N5101A session is the card's
	/// DMA memory, so its array is pinned until the page is disposed.
	/// </summary>
	internal class bufPage
	{
		private byte[] m_bytes;
		private GCHandle m_pin;
		/// <summary>the bytes of data in the page</summary>
		internal int CurrentLength;
		/// <summary>the page holds the file's last sample</summary>
		internal bool IsFileEnd;

		internal bufPage(int size, N5101ASession session)
		{
			m_bytes = new byte[size];
			if(session != null)
			{
				m_pin = GCHandle.Alloc(m_bytes, GCHandleType.Pinned);
			}
		}

		internal byte[] Bytes
		{
			get{return m_bytes;}
		}

		internal int Offset
		{
			get{return 0;}
		}

		internal int Size
		{
			get{return m_bytes.Length;}
		}

		internal void Dispose()
		{
			if(m_pin.IsAllocated)
			{
				m_pin.Free();
			}
		}
	}
}
