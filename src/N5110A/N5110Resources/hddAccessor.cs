using System;
using System.IO;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// The disk end of the stream: reads a waveform file (16-bit I, 16-bit Q, 4 bytes
	/// a sample) into pages, starting again at the first sample after the last.
	/// </summary>
	internal class hddAccessor:Hose
	{
		private const int bytesPerSample = 4;
		private string m_fullName = string.Empty;
		private long m_numOfSamples = 0;
		private long m_length = 0;		//bytes to send, the pad sample included
		private long m_position = 0;	//next byte to read
		private bool m_isPadded = false;
		private FileStream m_stream;
		internal bool IsGuiUsed;

		/// <summary>
		/// The waveform file.  Setting it reads its sample count; a file with an odd
		/// number of samples is truncated or padded (OddNumSamplesChoice).
		/// </summary>
		internal string WaveformFullName
		{
			get{return m_fullName;}
			set
			{
				m_fullName = value;
				m_isPadded = false;
				m_numOfSamples = 0;
				if(File.Exists(value))
				{
					m_numOfSamples = new FileInfo(value).Length / bytesPerSample;
				}
				if(1 == m_numOfSamples % 2)
				{
					if(IsGuiUsed)
					{
						OddNumSamplesChoice choice = new OddNumSamplesChoice();
						choice.ShowDialog();
						m_isPadded = choice.IsDataChoicePad;
						choice.Dispose();
					}
					m_numOfSamples += m_isPadded ? 1 : -1;
				}
				m_length = m_numOfSamples * bytesPerSample;
			}
		}

		/// <summary>
		/// The samples that will be sent
		/// </summary>
		internal long NumOfSamples
		{
			get{return m_numOfSamples;}
		}

		/// <summary>
		/// The waveform file's folder
		/// </summary>
		internal string WaveformPath
		{
			get
			{
				if(String.IsNullOrEmpty(m_fullName))
				{
					return string.Empty;
				}
				return new FileInfo(m_fullName).DirectoryName;
			}
		}

		internal bool IsWaveformSelected()
		{
			return (m_numOfSamples > 0);
		}

		/// <summary>
		/// Opens the waveform file for asynchronous reads.
		/// </summary>
		internal void openHose(int pageSize)
		{
			closeStream();
			m_stream = new FileStream(m_fullName, FileMode.Open, FileAccess.Read, FileShare.Read, pageSize, true);
			reset();
		}

		/// <summary>
		/// Goes back to the first sample.
		/// </summary>
		internal void reset()
		{
			m_position = 0;
		}

		internal void closeStream()
		{
			if(m_stream != null)
			{
				m_stream.Close();
				m_stream = null;
			}
		}

		/// <summary>
		/// Starts reading the next page of the file into pg.  The page that reaches the end
		/// is marked IsFileEnd, and the read after it starts at the first sample.
		/// </summary>
		internal override IAsyncResult StreamTo(bufPage pg)
		{
			int count = (int)Math.Min(pg.Size, m_length - m_position);
			m_stream.Position = m_position;
			m_position += count;
			pg.IsFileEnd = (m_position >= m_length);
			if(pg.IsFileEnd)
			{
				m_position = 0;
				if(m_isPadded)
				{
					//the pad sample is a zero that the file does not hold
					count -= bytesPerSample;
					Array.Clear(pg.Bytes, pg.Offset + count, bytesPerSample);
				}
			}
			return m_stream.BeginRead(pg.Bytes, pg.Offset, count, null, null);
		}

		/// <summary>
		/// Completes a read; returns the bytes now in the page.
		/// </summary>
		internal override int EndStreamTo(IAsyncResult r, bool end)
		{
			int read = m_stream.EndRead(r);
			if(end && m_isPadded)
			{
				read += bytesPerSample;
			}
			return read;
		}

		internal override IAsyncResult StreamFrom(bufPage pg)
		{
			throw new ApplicationException("Stream from buffer to the disk is not implemented!");
		}

		internal override int EndStreamFrom(IAsyncResult r)
		{
			throw new ApplicationException("Stream from buffer to the disk is not implemented!");
		}
	}
}
