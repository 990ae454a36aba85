/*
 * Checks the rules that the job tests rest on: how the loop type sets the loop count, that
 * simulated streams restart and stop, that the rate needs a timed stream, how PCBuffer counts its
 * pages, that failed transfers give null, how hddAccessor wraps and pads a file, and how markers
 * reach the source and the card's registers. The buffer tests follow the order PCBuffer needs:
 * push then finalizePush to fill a page, pop then finalizePop to send it.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Agilent.BasebandStudio.IOConfig;
using Xunit;

namespace Agilent.BasebandStudio.N5110A.Resources.Tests
{
	/// <summary>
	/// The rules that the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void LoopTypeSetsTheLoopCount()
		{
			Streaming s = JobTests.NewStreaming(new System.Collections.ArrayList());
			s.LoopType = TerminationType.Continuous;
			Assert.Equal(ulong.MaxValue, s.InternalLoopCount);
			s.LoopType = TerminationType.Stop;
			Assert.Equal(1UL, s.InternalLoopCount);
			s.LoopType = TerminationType.Count;
			s.LoopCount = 3;
			Assert.Equal(3UL, s.InternalLoopCount);
		}

		[Fact]
		public void SimulatedStreamsRunOnEveryStartAndEndWhenStopped()
		{
			System.Collections.ArrayList statuses = new System.Collections.ArrayList();
			Streaming s = JobTests.NewStreaming(statuses);
			// Each WaitOne takes one completion signal. The first loop runs two streams on the
			// same object to check that Start works again after a stream has completed.
			AutoResetEvent completed = new AutoResetEvent(false);
			s.CompletedEvent += delegate { completed.Set(); };
			s.LoopType = TerminationType.Count;
			s.LoopCount = 3;
			s.WaveformFullName = JobTests.Waveform(4096);
			for (int i = 0; i < 2; i++)
			{
				lock (statuses) { statuses.Clear(); }
				Assert.Equal(0, s.Start());
				Assert.True(completed.WaitOne(30000));
				object[] seen = JobTests.Seen(statuses);
				Assert.Contains("Streaming... Looped 1 times.", seen);
				Assert.Contains("Done Streaming.", seen);
				Assert.DoesNotContain("ERROR! Failed to precharge PC buffers.", seen);
				Assert.True(s.IsComplete());
				Assert.False(s.IsStreaming());
			}

			// A continuous stream only ends on Stop, which must return true and raise
			// CompletedEvent.
			s.LoopType = TerminationType.Continuous;
			Assert.Equal(0, s.Start());
			Assert.True(SpinWait.SpinUntil(s.IsStreaming, 30000));
			Assert.True(s.Stop());
			Assert.True(completed.WaitOne(30000));
			Assert.False(s.IsStreaming());

			s.LoopType = TerminationType.Stop;
			bool restart = true;
			// Handlers run in the order they were added, so completed is set before this one calls
			// Start from inside the completion callback. The test expects that continuous stream
			// to run, then to stop at once on Stop.
			s.CompletedEvent += delegate
			{
				if (restart)
				{
					restart = false;
					s.LoopType = TerminationType.Continuous;
					s.Start();
				}
			};
			Assert.Equal(0, s.Start());
			Assert.True(completed.WaitOne(30000));
			Assert.True(SpinWait.SpinUntil(s.IsStreaming, 30000));
			Thread.Sleep(500);
			Assert.True(s.Stop());
			Assert.False(s.IsStreaming());
		}

		[Fact]
		public void AverageRateIsTakenOverTheStreamTime()
		{
			statistics stats = new statistics();
			// Without Start and Stop no time is measured, so the rate is 0. After the timed 100
			// ms, the wide range only allows for slack in sleep and timers.
			stats.StreamComplete("wfm", 1000000);
			Assert.Equal(0.0, stats.AverageRate);
			stats.Start();
			Thread.Sleep(100);
			stats.Stop();
			stats.StreamComplete("wfm", 1000000);
			Assert.InRange(stats.AverageRate, 0.5, 10.0);
		}

		[Fact]
		public void BufferIsEmptyUntilAPushEndsAndFullOnePageShortOfItsSize()
		{
			hddAccessor hdd = new hddAccessor();
			hdd.WaveformFullName = JobTests.Waveform(100);
			hdd.openHose(16);
			PCBuffer buffer = new PCBuffer(16, 3, hdd, new simulatedAccessor(16), null);
			bool isEOS = false;
			Assert.Null(buffer.pop(ref isEOS));
			IAsyncResult first = buffer.push();
			Assert.True(buffer.IsBufEmpty());
			buffer.finalizePush(ref first);
			Assert.False(buffer.IsBufEmpty());
			IAsyncResult second = buffer.push();
			buffer.finalizePush(ref second);
			// With three pages, two filled pages already make the buffer full, so the third push
			// returns null.
			Assert.True(buffer.IsBufFull());
			Assert.Null(buffer.push());
			IAsyncResult popped = buffer.pop(ref isEOS);
			buffer.finalizePop(ref popped);
			Assert.False(buffer.IsBufFull());
		}

		[Fact]
		public void SimulatedSendCountsOnlyWhatThePageHolds()
		{
			hddAccessor hdd = new hddAccessor();
			hdd.WaveformFullName = JobTests.Waveform(2);
			hdd.openHose(16);
			simulatedAccessor sim = new simulatedAccessor(16);
			PCBuffer buffer = new PCBuffer(16, 3, hdd, sim, null);
			IAsyncResult r = buffer.push();
			buffer.finalizePush(ref r);
			bool isEOS = false;
			r = buffer.pop(ref isEOS);
			// Two samples are 8 bytes in one 16-byte page marked IsFileEnd, so finalizePop returns
			// false. The sink counts the page's 8 bytes of data, not its 16-byte size.
			Assert.False(buffer.finalizePop(ref r));
			Assert.Equal(8UL, sim.SamplesWritten);
		}

		[Fact]
		public void TransfersThatFailToStartGiveNoResult()
		{
			FailingHose hose = new FailingHose();
			hose.WaveformFullName = JobTests.Waveform(4);
			hose.openHose(16);
			PCBuffer buffer = new PCBuffer(16, 3, hose, hose, null);
			IAsyncResult first = buffer.push();
			buffer.finalizePush(ref first);
			hose.Fails = true;
			// When StreamTo throws, push returns null instead of passing the exception on. Once
			// Fails is cleared, the next push starts.
			Assert.Null(buffer.push());
			hose.Fails = false;
			Assert.NotNull(buffer.push());
			bool isEOS = false;
			// The same hose receives the pages and its StreamFrom always throws, so pop gives null
			// and no end of stream.
			Assert.Null(buffer.pop(ref isEOS));
			Assert.False(isEOS);
		}

		/// <summary>
		/// A disk hose whose reads fail with an I/O error while Fails is set, and whose sends always do.
		/// </summary>
		internal class FailingHose : hddAccessor
		{
			internal bool Fails;

			internal override IAsyncResult StreamTo(bufPage pg)
			{
				if (Fails)
				{
					throw new System.IO.IOException("The disk could not be read.");
				}
				return base.StreamTo(pg);
			}

			internal override IAsyncResult StreamFrom(bufPage pg)
			{
				throw new System.IO.IOException("The device did not take the page.");
			}
		}

		[Fact]
		public void DiskReadsStartAgainAfterTheEnd()
		{
			hddAccessor hdd = new hddAccessor();
			hdd.WaveformFullName = JobTests.Waveform(6);
			hdd.openHose(16);
			bufPage pg = new bufPage(16, null);
			// Arguments are evaluated left to right, so pg.IsFileEnd is read after StreamTo has
			// set it. Six samples are 24 bytes, so the first 16-byte read stops short of the end.
			Assert.Equal(16, hdd.EndStreamTo(hdd.StreamTo(pg), pg.IsFileEnd));
			Assert.False(pg.IsFileEnd);
			// The other 8 bytes (samples 4 and 5) end the file, so byte 0 is sample 4's I.
			Assert.Equal(8, hdd.EndStreamTo(hdd.StreamTo(pg), pg.IsFileEnd));
			Assert.True(pg.IsFileEnd);
			Assert.Equal(4, pg.Bytes[0]);
			// The position went back to 0, so byte 0 is sample 0 and byte 4 is sample 1's I.
			Assert.Equal(16, hdd.EndStreamTo(hdd.StreamTo(pg), pg.IsFileEnd));
			Assert.Equal(0, pg.Bytes[0]);
			Assert.Equal(1, pg.Bytes[4]);
		}

		[Fact]
		public void OddFileIsPaddedWithAZeroSampleWhenTheDialogSaysSo()
		{
			hddAccessor hdd = new hddAccessor();
			hdd.IsGuiUsed = true;
			// ShowDialog runs a modal message loop, so Tick fires while the dialog is open. The
			// timer stops itself, then clicks button2, which this test expects to choose padding.
			System.Windows.Forms.Timer clicker = new System.Windows.Forms.Timer();
			clicker.Interval = 200;
			clicker.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
				{
					if (f is OddNumSamplesChoice)
					{
						clicker.Stop();
						((Button)f.Controls.Find("button2", false)[0]).PerformClick();
						return;
					}
				}
			};
			clicker.Start();
			hdd.WaveformFullName = JobTests.Waveform(3);
			Assert.Equal(4, hdd.NumOfSamples);
			hdd.openHose(64);
			bufPage pg = new bufPage(64, null);
			// The page is marked where the pad goes. StreamTo reads 12 bytes and zeroes bytes 12
			// to 15, and EndStreamTo adds those 4 pad bytes to the 12 read.
			pg.Bytes[12] = 0xff;
			Assert.Equal(16, hdd.EndStreamTo(hdd.StreamTo(pg), pg.IsFileEnd));
			Assert.Equal(2, pg.Bytes[8]);
			Assert.Equal(0, pg.Bytes[12]);
		}

		[Fact]
		public void SourceFunctionMarkerOfMinusOneIsOff()
		{
			EsgConfigurator2 esg = new EsgConfigurator2(JobTests.Source);
			// The test expects -1 to be sent as OFF and marker index 1 to be sent as M2, one above
			// the zero-based index.
			esg.ConfigureAlcHold(-1);
			Assert.Equal("OFF", Query("SOURce:RADio:CUSTom:DATA:EDIG:AHOLd?"));
			esg.ConfigureAlcHold(1);
			Assert.Equal("M2", Query("SOURce:RADio:CUSTom:DATA:EDIG:AHOLd?"));
		}

		[Fact]
		public void CardMarkerRegistersHoldTheMarkersSettings()
		{
			N5110Accessor card = new N5110Accessor();
			card.Session = new Agilent.BasebandStudio.N5101A.N5101AResource("PXI0::7").CreateSession();
			MarkerStruct.MarkerConfiguration m = new MarkerStruct.MarkerConfiguration();
			m.Mkr[2] = (short)MarkerType.Periodic;
			// The 64-bit period 0x100000002 is split across two registers: the low word 2 goes at
			// MarkerPulsePeriod and the high word 1 four offsets later.
			m.Pulse_period[2] = 0x100000002UL;
			m.Less[2] = -3;
			card.SetMarker(m, 2);
			// Each marker's block starts at MarkerRegisters plus its index times MarkerBlockSize.
			int block = N5110Accessor.MarkerRegisters + 2 * N5110Accessor.MarkerBlockSize;
			Assert.Equal((uint)MarkerType.Periodic, card.Session.ReadRegister(block + N5110Accessor.MarkerType));
			Assert.Equal(2U, card.Session.ReadRegister(block + N5110Accessor.MarkerPulsePeriod));
			Assert.Equal(1U, card.Session.ReadRegister(block + N5110Accessor.MarkerPulsePeriod + 4));
			// A negative Less is stored as its 32-bit two's-complement pattern.
			Assert.Equal(unchecked((uint)-3), card.Session.ReadRegister(block + N5110Accessor.MarkerLess));
		}

		[Fact]
		public void CardSettingsAndCommandsRunWithoutASession()
		{
			// Without a session, settings and commands must not throw, and state queries answer
			// false.
			N5110Accessor card = new N5110Accessor();
			card.ZeroLastSample = true;
			card.MarkerOffset = -5;
			card.Start();
			card.ResetSandbox();
			card.SetMarker(new MarkerStruct.MarkerConfiguration(), 0);
			Assert.False(card.IsStreaming());
			Assert.False(card.IsDCMLocked);
			Assert.False(card.LoadImage());
		}

		private static string Query(string query)
		{
			// A new session on Source shares its settings table. ReadLine hands out the queried
			// answer once and throws IOException if nothing was asked.
			InstrumentIOSession session = InstrumentIO.Create(JobTests.Source);
			session.WriteLine(query);
			return session.ReadLine();
		}
	}
}
