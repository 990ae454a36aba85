/*
 * Programs the card's N5110A application through 32-bit register writes and sends pages to it over
 * the card's session. Control settings are kept in a cached word and the whole word is rewritten
 * on each change. Commands write one bit to the command register. The started, precharged and
 * samples-sent state is tracked here from Start, ResetSandbox and the page transfers, not read
 * back from the card. IsComplete compares the samples sent with NumberOfSamples.
 */
using System;
using Agilent.BasebandStudio.N5101A;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// The N5101A card end of the stream.  Pages are sent to the card through its
	/// session, and the N5110A application is programmed through the card's registers.
	/// Without a session the settings are kept and the commands do nothing.
	/// </summary>
	internal class N5110Accessor:Hose
	{
		//register offsets
		internal const int StatusRegister = 0x00;
		internal const int ControlRegister = 0x04;
		internal const int CommandRegister = 0x08;
		internal const int MarkerOffsetRegister = 0x0C;
		internal const int NumberOfSamplesRegister = 0x10;	//low word, high word at 0x14
		/// <summary>
		/// Marker n's block starts at 0x40 + n * 0x40, so marker 0 is at 0x40 and marker 3 is at
		/// 0x100.
		/// </summary>
		internal const int MarkerRegisters = 0x40;			//one block a marker
		internal const int MarkerBlockSize = 0x40;
		//offsets in a marker block; 64-bit values take a low and a high word
		internal const int MarkerType = 0x00;
		internal const int MarkerInvert = 0x04;
		/// <summary>
		/// The 64-bit fields take eight bytes each: the low word is at the offset and the high word
		/// four bytes later. Period uses 0x08 to 0x0F and Less uses 0x30 to 0x37, so every field
		/// fits in the block.
		/// </summary>
		internal const int MarkerPulsePeriod = 0x08;
		internal const int MarkerPulseWidth = 0x10;
		internal const int MarkerPulseStart = 0x18;
		internal const int MarkerRangeSrc = 0x20;
		internal const int MarkerRangeRelationship = 0x24;
		internal const int MarkerGreater = 0x28;
		internal const int MarkerLess = 0x30;
		//status register bits
		internal const uint DcmLockedBit = 0x1;
		internal const uint UnderflowBit = 0x2;
		//control register bits
		internal const uint ZeroLastSampleBit = 0x001;
		internal const uint MarkerOnGPIOBit = 0x002;
		internal const uint HWTriggerSourceBit = 0x004;
		internal const uint HWTriggerStartPolBit = 0x008;
		internal const uint HWTriggerReadyPolBit = 0x010;
		internal const uint HWTriggerUnderFlowPolBit = 0x020;
		internal const uint DumpBitsBit = 0x040;
		internal const uint PrechargeFifoStateBit = 0x080;
		internal const uint IsTestRunBit = 0x100;
		//command register bits
		internal const uint StartBit = 0x1;
		internal const uint ResetSandboxBit = 0x2;
		internal const uint ResetGasketBit = 0x4;
		internal const uint ResetSramDcmBit = 0x8;
		private const string imageName = "N5110A";
		private const int bytesPerSample = 4;

		private N5101ASession m_session;
		/// <summary>
		/// The control register is never read back, so the getters report this copy even when no
		/// session is open.
		/// </summary>
		private uint m_control = 0;
		private int m_markerOffset = 0;
		private ulong m_numberOfSamples = 0;
		/// <summary>
		/// Only EndStreamFrom adds to this, and only ResetSandbox clears it.
		/// </summary>
		private ulong m_samplesSent = 0;
		private bool m_isStarted = false;
		private bool m_isPrecharged = false;

		internal N5101ASession Session
		{
			get{return m_session;}
			set{m_session = value;}
		}

		internal bool HasSession
		{
			get{return (m_session != null);}
		}

		internal void CloseSession()
		{
			if(HasSession)
			{
				// Nulling the session makes later register writes and commands skip the hardware,
				// while the cached settings stay.
				m_session.Close();
				m_session = null;
			}
		}

		#region SETTINGS
		internal bool ZeroLastSample
		{
			get{return getControl(ZeroLastSampleBit);}
			set{setControl(ZeroLastSampleBit, value);}
		}

		internal bool MarkerOnGPIO
		{
			get{return getControl(MarkerOnGPIOBit);}
			set{setControl(MarkerOnGPIOBit, value);}
		}

		internal bool HWTriggerSource
		{
			get{return getControl(HWTriggerSourceBit);}
			set{setControl(HWTriggerSourceBit, value);}
		}

		internal bool HWTriggerStartPol
		{
			get{return getControl(HWTriggerStartPolBit);}
			set{setControl(HWTriggerStartPolBit, value);}
		}

		internal bool HWTriggerReadyPol
		{
			get{return getControl(HWTriggerReadyPolBit);}
			set{setControl(HWTriggerReadyPolBit, value);}
		}

		internal bool HWTriggerUnderFlowPol
		{
			get{return getControl(HWTriggerUnderFlowPolBit);}
			set{setControl(HWTriggerUnderFlowPolBit, value);}
		}

		internal bool DumpBits
		{
			get{return getControl(DumpBitsBit);}
			set{setControl(DumpBitsBit, value);}
		}

		internal bool PrechargeFifoState
		{
			get{return getControl(PrechargeFifoStateBit);}
			set{setControl(PrechargeFifoStateBit, value);}
		}

		internal bool IsTestRun
		{
			get{return getControl(IsTestRunBit);}
			set{setControl(IsTestRunBit, value);}
		}

		internal int MarkerOffset
		{
			get{return m_markerOffset;}
			set
			{
				m_markerOffset = value;
				// The unchecked cast keeps the bit pattern, so an offset of -1 is written as
				// 0xFFFFFFFF.
				writeRegister(MarkerOffsetRegister, unchecked((uint)value));
			}
		}

		/// <summary>
		/// The samples that the card sends before the stream is complete.
		/// </summary>
		internal ulong NumberOfSamples
		{
			get{return m_numberOfSamples;}
			set
			{
				m_numberOfSamples = value;
				writeRegister64(NumberOfSamplesRegister, value);
			}
		}

		/// <summary>
		/// Writes marker n's settings to its block of registers.
		/// </summary>
		internal void SetMarker(MarkerStruct.MarkerConfiguration config, int n)
		{
			// For n = 1 the block is 0x80: the type goes to 0x80 and the pulse width to 0x90 (low
			// word) and 0x94 (high word).
			int block = MarkerRegisters + n * MarkerBlockSize;
			writeRegister(block + MarkerType, unchecked((uint)config.Mkr[n]));
			writeRegister(block + MarkerInvert, Convert.ToUInt32(config.InverseMkr[n]));
			writeRegister64(block + MarkerPulsePeriod, config.Pulse_period[n]);
			writeRegister64(block + MarkerPulseWidth, config.Pulse_width[n]);
			writeRegister64(block + MarkerPulseStart, config.Pulse_start[n]);
			writeRegister(block + MarkerRangeSrc, unchecked((uint)config.DynamicSrc[n]));
			writeRegister(block + MarkerRangeRelationship, unchecked((uint)config.DynamicType[n]));
			// Convert.ToInt64 rounds the double to the nearest integer (ties go to even) and
			// throws OverflowException outside the long range. The unchecked cast then keeps the
			// sign bits, so -1.0 becomes 0xFFFFFFFFFFFFFFFF.
			writeRegister64(block + MarkerGreater, unchecked((ulong)Convert.ToInt64(config.Greater[n])));
			writeRegister64(block + MarkerLess, unchecked((ulong)Convert.ToInt64(config.Less[n])));
		}
		#endregion

		#region COMMANDS
		internal void Start()
		{
			// command returns false without a session, so the accessor is only marked started when
			// the write reached the card.
			if(command(StartBit))
			{
				m_isStarted = true;
			}
		}

		/// <summary>
		/// Returns the card to idle: no samples counted, not started.
		/// </summary>
		internal void ResetSandbox()
		{
			if(command(ResetSandboxBit))
			{
				// The counters are cleared only when the reset reached the card; without a session
				// they keep their values.
				m_isStarted = false;
				m_isPrecharged = false;
				m_samplesSent = 0;
			}
		}

		internal void ResetGasket()
		{
			command(ResetGasketBit);
		}

		internal void ResetSramDcm()
		{
			command(ResetSramDcmBit);
		}

		/// <summary>
		/// Loads the N5110A FPGA image.
		/// </summary>
		/// <returns>true when the image loaded</returns>
		internal bool LoadImage()
		{
			return HasSession && m_session.LoadImage(imageName);
		}
		#endregion

		#region STATE
		internal bool IsDCMLocked
		{
			// Without a session this reports false and reads no register.
			get{return HasSession && (0 != (m_session.ReadRegister(StatusRegister) & DcmLockedBit));}
		}

		internal bool HasUnderFlow()
		{
			return HasSession && (0 != (m_session.ReadRegister(StatusRegister) & UnderflowBit));
		}

		/// <summary>
		/// The samples of the pages sent since the last ResetSandbox
		/// </summary>
		internal ulong SamplesSent
		{
			get{return m_samplesSent;}
		}

		internal bool IsComplete()
		{
			// With NumberOfSamples at 1000, pages totalling 4000 bytes make this true. With
			// NumberOfSamples at 0, it is true as soon as Start succeeds.
			return m_isStarted && (m_samplesSent >= m_numberOfSamples);
		}

		internal bool IsStreaming()
		{
			return m_isStarted && !IsComplete();
		}

		internal bool IsReadyToStream()
		{
			// Ready means a page went out while PrechargeFifoState was set, and Start has not been
			// called since the last ResetSandbox.
			return m_isPrecharged && !m_isStarted;
		}

		internal string[] Status()
		{
			return new string[] {
				"DCM locked: " + IsDCMLocked,
				"Underflow: " + HasUnderFlow(),
				"Ready: " + IsReadyToStream(),
				"Streaming: " + IsStreaming(),
				"Complete: " + IsComplete(),
				"Samples sent: " + m_samplesSent + " of " + m_numberOfSamples};
		}
		#endregion

		/// <summary>
		/// Starts sending a page to the card.
		/// </summary>
		internal override IAsyncResult StreamFrom(bufPage pg)
		{
			// The flag latches on the first page sent with the precharge bit set; clearing the bit
			// later does not clear it.
			if(PrechargeFifoState)
			{
				m_isPrecharged = true;
			}
			return m_session.BeginStreamToU2(pg.Bytes, pg.Offset, pg.CurrentLength);
		}

		/// <summary>
		/// Completes sending a page and counts its samples.
		/// </summary>
		internal override int EndStreamFrom(IAsyncResult r)
		{
			int sent = m_session.EndStreamToU2(r);
			// Bytes become samples by integer division, so 4098 bytes count as 1024 samples and
			// the two extra bytes are dropped.
			m_samplesSent += Convert.ToUInt64(sent / bytesPerSample);
			return sent;
		}

		internal void CancelStreamFrom(IAsyncResult r)
		{
			m_session.CancelStreamToU2(r);
		}

		internal override IAsyncResult StreamTo(bufPage pg)
		{
			throw new ApplicationException("Stream to buffer from the N5101A is not implemented!");
		}

		internal override int EndStreamTo(IAsyncResult r, bool end)
		{
			throw new ApplicationException("Stream to buffer from the N5101A is not implemented!");
		}

		private bool getControl(uint bit)
		{
			return (0 != (m_control & bit));
		}

		private void setControl(uint bit, bool value)
		{
			// With m_control at 0x005, clearing HWTriggerSourceBit (0x004) leaves 0x001, and the
			// full word is written, so the other bits are rewritten too.
			m_control = value ? (m_control | bit) : (m_control & ~bit);
			writeRegister(ControlRegister, m_control);
		}

		private bool command(uint bit)
		{
			// Only the chosen bit is written. The return value says whether a session was there to
			// receive it, and Start and ResetSandbox use it to decide whether to update their
			// state.
			writeRegister(CommandRegister, bit);
			return HasSession;
		}

		private void writeRegister(int offset, uint value)
		{
			if(HasSession)
			{
				m_session.WriteRegister(offset, value);
			}
		}

		private void writeRegister64(int offset, ulong value)
		{
			// The low word is written first, then the high word; 0x100000002 writes 2 at the
			// offset and then 1 at offset + 4.
			writeRegister(offset, (uint)(value & 0xFFFFFFFF));
			writeRegister(offset + 4, (uint)(value >> 32));
		}
	}
}
