using System;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// Implements Edit Read abstract methods
	/// </summary>
	internal class simulatedAccessor:Hose
	{
		private ulong m_pgSize;
		internal ulong  SamplesWritten
		{
			get{return m_samples;}
			set{m_samples = value;}
		}

		private ulong m_samples = 0;
		private MemoryStream m_memStream;
		private byte[] m_byteBuffer;

		/// <summary>
		/// Instantiates a accessor that can be used for testing w/o a real N51xx4
		/// </summary>
		internal simulatedAccessor(int pgSize)
		{
			// Convert.ToUInt64 throws OverflowException for a negative pgSize. The MemoryStream
			// wraps a fixed array and cannot grow, so a page longer than pgSize fails to write.
			m_pgSize = Convert.ToUInt64(pgSize);
			m_byteBuffer = new byte[m_pgSize];
			m_memStream = new MemoryStream(m_byteBuffer);
		}

		/// <summary>
		/// This method starts an asynchronous write to the PG server
		/// </summary>
		/// <param name="pg"></param>
		internal override IAsyncResult StreamFrom(bufPage pg)
		{
			// Rewinding makes every page overwrite the same buffer. The data is discarded, and
			// only the count in EndStreamFrom matters.
			m_memStream.Position= 0;
			//Start writing size matters.
			return m_memStream.BeginWrite(pg.Bytes, pg.Offset, pg.CurrentLength, null, null);
		}

		/// <summary>
		/// This method starts an async read from the PG Server.
		/// </summary>
		/// <param name="pg"></param>
		/// <returns></returns>
		internal override IAsyncResult StreamTo(bufPage pg)
		{
			throw new ApplicationException("Stream to buffer from demo mode is not implemented yet!");
		}

		/// <summary>
		/// Completes a stream to the buffer; not available in demo mode.
		/// </summary>
		/// <param name="r"></param>
		/// <param name="end"></param>
		/// <returns></returns>
		internal override int EndStreamTo(IAsyncResult r, bool end)
		{
			throw new ApplicationException("Stream to buffer from demo mode is not implemented yet!");
		}

		/// <summary>
		/// This method completes an async write to the PG server
		/// </summary>
		/// <param name="r">The result of an asynchronous write</param>
		internal override int EndStreamFrom(IAsyncResult r)
		{
			try
			{
				m_memStream.EndWrite(r);
				// Position starts at 0 for each page, so this adds the page's byte count. For
				// example, a 4096-byte page adds 4096.
				m_samples += Convert.ToUInt64(m_memStream.Position);
			}
			catch(Exception e)
			{
				// Errors are shown but not rethrown, and 0 is always returned.
				System.Windows.Forms.MessageBox.Show(e.Message);
			}
			return 0;
		}
	}
}
