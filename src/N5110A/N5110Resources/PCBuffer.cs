using System;
using System.IO;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// This class represents a pair of buffers that are used in the vsg stream algorithm.
	/// Data is read from the input file in 512 byte pages (currently).  It is passed to the 
	/// output stream in these same 512 byte pages.  Even though windows file system io is
	/// more efficient at 64K pages the VSG resource can only accept
	/// up to a 512 byte page at a time.  All 512 byte pages should be exact multiples and we
	/// will stop a socket stream on a job boundary.  
	/// 
	/// A buffer has a front and a back.  The "popping" end of the buffer is essentially the 
	/// front of the buffer and the pushing end is the back.  
	/// </summary>
	internal class PCBuffer
	{
		/// <summary>
		/// Each _s index moves on when an async fill or send starts, and each _c index moves when
		/// that operation is finalized. Because a _c index only ever steps by one, finalizePush and
		/// finalizePop must be called in the same order as push and pop started their pages.
		/// </summary>
		int	m_NumPgs;
		//To enforce that the front does not pass the back, save an extra page
		int	m_Front_s;
		int	m_Back_s;
		//this to make the algorithm for finalization of the read/write potions cleaner
		int	m_Front_c;
		int	m_Back_c;
		bufPage[] m_Pages;
		bufPage	m_ZeroPage;
		Hose		m_pushHose;
		Hose		m_popHose;

		IAsyncResult r;

		internal PCBuffer(int pgSz, int nPgs, Hose push, Hose pop, 
			Agilent.BasebandStudio.N5101A.N5101ASession session)
		{
			// The indexes are zeroed before the pages exist. ResetBuffer touches only the indexes.
			ResetBuffer();
			m_NumPgs = nPgs;
			m_pushHose = push;
			m_popHose = pop;

			m_Pages = new bufPage[m_NumPgs]; 
			for(int i=0; i<m_NumPgs; i++)
			{
				m_Pages[i] = new bufPage(pgSz, session);
			}
			
			//create the zero page here because we always want this resource
			//cleaned up in the memory segment of this process that holds the
			//vsg Hoses
			m_ZeroPage = new bufPage(4096, session);

			//Fill the zero page with nulls.
			byte[] zeros = new byte[4096];
			for(int i=0; i<512; i++)
			{
				zeros[i] = 0;
			}
			MemoryStream meminput = new MemoryStream(zeros);
			// Copies the 4096-byte array into the page at its offset.
			meminput.Read(m_ZeroPage.Bytes, m_ZeroPage.Offset, zeros.Length);
		}

		internal void Dispose()
		{
			for(int i=0; i<m_NumPgs; i++)
			{
				m_Pages[i].Dispose();
			}
			m_ZeroPage.Dispose();
		}
		
		internal void ResetBuffer()
		{
			m_Front_s = m_Back_s = 0;
			m_Front_c = m_Back_c = 0;
		}

		internal int PageSize
		{
			get{return m_Pages[0].Size;}
		}

		internal int PageSizeSamples
		{
			// Four bytes per sample. A page of 0x400000 bytes holds 1,048,576 samples.
			get{return (m_Pages[0].Size / 4);}
		}

		internal int BytesRead
		{
			get { return m_Pages[LastFinalizedPush].CurrentLength; }
		}

		/// <summary>
		/// Individual pages need to get filled up before they get pushed out to the PG
		/// unfortunatley, the buffering algorithm can get ahead and start buffering
		/// new pages before the last one gets shipped out.  This method is a hack to 
		/// address this issue.  When we are ready to finalize the push (when a push has
		/// completed) we cannot assume that the Back (which is essentially m_Back_c) is the
		/// page to finalize.
		/// </summary>
		/// <returns></returns>
		private int LastFinalizedPush
		{
			get
			{
				// m_Back_c has already moved past the page it last finalized, so step back one and
				// wrap. With 17 pages, an m_Back_c of 0 gives page 16.
				int lastPush = m_Back_c-1;
				if (-1 == lastPush)
				{
					lastPush = m_NumPgs-1;
				}
				return lastPush;
			}
		}

		/// <summary>
		/// Buffers data from the PC.  Seemlessl.
		/// </summary>
		/// <returns></returns>
		internal IAsyncResult push()
		{
			try
			{
				if(IsBufFull())
				{
					return null;
				}
			
				r = m_pushHose.StreamTo(m_Pages[m_Back_s]);
				if(null==r)
				{
					return r;
				}

				// The index moves only when StreamTo returned a result. A null leaves the same
				// page free for the next attempt.
				m_Back_s = (m_Back_s+1)%m_NumPgs;
			}
			catch(System.IO.IOException readingPastEof)
			{
				System.Console.WriteLine("Read past the end of file.");
				System.Console.WriteLine(readingPastEof.Message);
				r = null;
			}

			return r;
		}

		/// <summary>
		/// For the async stream push method we have to do some cleanup after the
		/// the push passed in the IAsyncResult has returned.
		/// </summary>
		/// <param name="r"></param>
		/// <returns>true if there is more file left</returns>
		internal bool finalizePush(ref IAsyncResult r)
		{
			//If the current page we are finalizing is an EOF then we can be done
			if(  m_Pages[m_Back_c].IsFileEnd )
			{
				// The length returned by the hose is kept on the page, so BytesRead and the send
				// see how much of it was filled.
				m_Pages[m_Back_c].CurrentLength = m_pushHose.EndStreamTo(r, true);
				m_Back_c = (m_Back_c+1)%m_NumPgs;
				return false;
			}
			else //this was a complete packet
			{
				//end streaming and update the Current length property
				m_Pages[m_Back_c].CurrentLength = m_pushHose.EndStreamTo(r, false);
				m_Back_c = (m_Back_c+1)%m_NumPgs;
				return true;
			}
		}

		/// <summary>
		/// Pops data to the PG.  Seemlessly
		/// </summary>
		/// <returns></returns>
		internal IAsyncResult pop(ref bool isEOS)
		{
			try
			{
				if(IsBufEmpty())
				{
					return null;
				}

				// Read before the index moves, so the flag belongs to the page being sent now.
				isEOS = m_Pages[m_Front_s].IsFileEnd;
							
				//This method will update some members in the VSGConfig object
				r = m_popHose.StreamFrom(m_Pages[m_Front_s]);

				m_Front_s = (m_Front_s+1)%m_NumPgs;
			}
			catch(System.IO.IOException readingPastEof)
			{
				System.Console.WriteLine(readingPastEof.Message);
				isEOS = false;
				r = null;
			}
			return r;
		}

		/// <summary>
		/// For the async stream push method we have to do some cleanup after the
		/// the push passed in the IAsyncResult has returned.
		/// </summary>
		/// <param name="r"></param>
		/// <returns>true if there is more file left</returns>
		internal bool finalizePop(ref IAsyncResult r)
		{
			//If the current page we are finalizing is an EOF then we can be done
			if(  m_Pages[m_Front_c].IsFileEnd )
			{
				m_popHose.EndStreamFrom(r);
				m_Front_c = (m_Front_c+1)%m_NumPgs;
				return false;
			}
			else //this was a complete packet
			{
				//end streaming and update the Current length property
				m_popHose.EndStreamFrom(r);
				m_Front_c = (m_Front_c+1)%m_NumPgs;
				return true;
			}
		}

		/// <summary>
		/// This method cancels the last push to the VSG resource asynchronous method, StreamFrom().
		/// </summary>
		/// <param name="r">The return of the push method that should be canceled.</param>
		/// <returns>share the stream completion status after the stream push is finalized.</returns>
		internal bool cancelPop(ref IAsyncResult r)
		{
			//because this API is used for the N5110A we know it is a N5110Accessor
			//so we can cast the object and cancel the stream push.
			((N5110Accessor)m_popHose).CancelStreamFrom(r);
			return true;
		}

		internal bool IsBufEmpty()
		{
            // A page can be sent only after its fill has been finalized (m_Back_c), not just
            // started (m_Back_s). Otherwise a send could begin on a page that is still being read.
            return (m_Front_s==m_Back_c);
		}

		internal bool IsBufFull()
		{
			// A fill may not start on the slot just behind the oldest send that is not yet
			// finalized. One slot always stays unused so that full and empty differ. With 17
			// pages, at most 16 hold data.
			return (m_Front_c == (m_Back_s+1)%m_NumPgs);
		}
	}
}
