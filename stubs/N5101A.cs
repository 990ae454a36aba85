// Stand-in for the N5101A card driver (Agilent.BasebandStudio.N5101A). The card is a device and is
// not rebuilt: its registers are plain memory but for the status register (0), which reads the sample
// clock (DCM) locked and no underflow; a page sent to it is taken whole.
using System;
using System.Collections;
using System.Threading.Tasks;
using Agilent.BasebandStudio.Resources;

namespace Agilent.BasebandStudio.N5101A
{
	/// <summary>
	/// An N5101A card, acquired by one user at a time.
	/// </summary>
	public class N5101AResource : Resource
	{
		private static Hashtable acquired = new Hashtable();

		public N5101AResource(string address) : base("N5101A", address)
		{
		}

		public bool Acquire(TimeSpan timeout)
		{
			lock (acquired)
			{
				if (acquired.Contains(Address))
				{
					return false;
				}
				acquired[Address] = this;
				return true;
			}
		}

		public void Release()
		{
			lock (acquired)
			{
				if (acquired[Address] == this)
				{
					acquired.Remove(Address);
				}
			}
		}

		public N5101ASession CreateSession()
		{
			return new N5101ASession(Address);
		}
	}

	/// <summary>
	/// The card's flash memory.
	/// </summary>
	public class N5101AFlash
	{
		public readonly N5101AUtilityArea UtilityArea;

		internal N5101AFlash(string barCode)
		{
			UtilityArea = new N5101AUtilityArea(barCode);
		}
	}

	/// <summary>
	/// The flash area that holds the card's serial number.
	/// </summary>
	public class N5101AUtilityArea
	{
		public readonly string BarCode;

		internal N5101AUtilityArea(string barCode)
		{
			BarCode = barCode;
		}
	}

	/// <summary>
	/// An open session on an N5101A card.
	/// </summary>
	public class N5101ASession
	{
		/// <summary>Status register: bit 0 sample clock (DCM) locked, bit 1 underflow.</summary>
		private const int StatusRegister = 0;
		private const uint StatusLocked = 0x1;

		public readonly N5101AFlash Flash;
		private Hashtable m_registers = new Hashtable();
		private bool m_isOpen = true;

		internal N5101ASession(string address)
		{
			Flash = new N5101AFlash("N5101A-" + address);
		}

		public bool IsOpen
		{
			get { return m_isOpen; }
		}

		public void Close()
		{
			m_isOpen = false;
		}

		public uint ReadRegister(int offset)
		{
			if (offset == StatusRegister)
			{
				return StatusLocked;
			}
			object value = m_registers[offset];
			return (value == null) ? 0 : (uint)value;
		}

		public void WriteRegister(int offset, uint value)
		{
			m_registers[offset] = value;
		}

		/// <summary>
		/// Loads an FPGA image; true when the session is open and an image was named.
		/// </summary>
		public bool LoadImage(string imageName)
		{
			return m_isOpen && !String.IsNullOrEmpty(imageName);
		}

		/// <summary>
		/// Begins sending count bytes of a page to the card; the result gives the bytes taken.
		/// </summary>
		public IAsyncResult BeginStreamToU2(byte[] bytes, int offset, int count)
		{
			return Task.Run(() => new ArraySegment<byte>(bytes, offset, count).Count);
		}

		public int EndStreamToU2(IAsyncResult result)
		{
			return ((Task<int>)result).Result;
		}

		/// <summary>
		/// A page that the stand-in card has begun to take is taken whole: nothing is left to cancel.
		/// </summary>
		public void CancelStreamToU2(IAsyncResult result)
		{
		}
	}
}
