/*
 * Runs the library's jobs end to end: finding card/source pairs through the N5110A_PAIRS setting,
 * applying a pair that the licence manager refuses, opening waveforms, streaming in simulated
 * mode, saving and reopening setups, setting markers, configuring the source and sending every
 * page of a file to a card session. Waveform, NewStreaming and Seen are shared with RuleTests.
 * Source settings last between tests, because InstrumentIO keeps one settings table per VISA name
 * for the whole process.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Agilent.BasebandStudio.IOConfig;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.Resources;
using Xunit;

// Streaming keeps its stream state in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.BasebandStudio.N5110A.Resources.Tests
{
	/// <summary>
	/// One test a job, through the library's classes as Streaming joins them.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Every source test uses this name, so a value written through one session is what any
		/// later session on it, RuleTests.Query included, reads back.
		/// </summary>
		internal const string Source = "TCPIP0::localhost::inst0::INSTR";

		/// <summary>
		/// Writes a waveform file of the given samples (sample i holds I = i, Q = -i).
		/// </summary>
		internal static string Waveform(int samples)
		{
			string path = Path.GetTempFileName();
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				for (int i = 0; i < samples; i++)
				{
					w.Write((short)i);
					w.Write((short)-i);
				}
			}
			return path;
		}

		internal static Streaming NewStreaming(ArrayList statuses)
		{
			Streaming s = new Streaming(false);
			// The handler locks the list because StatusEvent can fire on the streaming thread
			// while a test reads it.
			s.StatusEvent += delegate(object sender, StatusArgs e) { lock (statuses) { statuses.Add(e.statusText); } };
			s.InitDataMembers();
			return s;
		}

		/// <summary>Statuses so far; the streaming thread may still be adding to them.</summary>
		internal static object[] Seen(ArrayList statuses)
		{
			// Copying under the handler's lock gives a fixed snapshot, so Assert.Contains never
			// walks a list that is being added to.
			lock (statuses) { return statuses.ToArray(); }
		}

		[Fact]
		public void FindingHardwareListsThePairsAndGivesTheSelectedOne()
		{
			StreamingResource resources = new StreamingResource();
			resources.SelectResource = 0;
			Assert.Null(resources.GetSelectedResource());
			Environment.SetEnvironmentVariable("N5110A_PAIRS", "PXI0::3=" + Source + ";PXI0::4=GPIB0::19::INSTR");
			try
			{
				// Each entry is expected as "N5101A " plus the source's VISA name. An index past
				// the end gives null, and once the setting is gone the list is null, not empty,
				// and the selection is back at -1.
				Assert.Equal(new string[] { "N5101A " + Source, "N5101A GPIB0::19::INSTR" }, resources.GetResourceList());
				resources.SelectResource = 1;
				MercurySourcePairResource pair = resources.GetSelectedResource().MercurySourcePair;
				Assert.Equal("PXI0::4", pair.Mercury.Address);
				Assert.Equal("GPIB0::19::INSTR", pair.MessengerSource.Address.VisaResourceName);
				resources.SelectResource = 2;
				Assert.Null(resources.GetSelectedResource());
			}
			finally
			{
				// Setting the variable to null removes it from the process, so later tests find no
				// pairs.
				Environment.SetEnvironmentVariable("N5110A_PAIRS", null);
			}
			Assert.Null(resources.GetResourceList());
			Assert.Equal(-1, resources.SelectResource);
		}

		[Fact]
		public void ApplyingAPairIsRefusedByTheLicenceAndRevertsToSimulation()
		{
			ArrayList statuses = new ArrayList();
			Streaming s = NewStreaming(statuses);
			// is_feature_licensed always answers 1, so every pair is refused: the test expects
			// both statuses, HwConfig reading null and no latestPair.hdd in the working directory.
			s.HwConfig = new HardDiscStreamerResource(new HardDiscStreamerAddress("PXI0::5", Source));
			Assert.True(s.IsStreamSimulated);
			Assert.Contains("License invalid", statuses.ToArray());
			Assert.Contains("Reverting to simulated mode.", statuses.ToArray());
			Assert.False(File.Exists("latestPair.hdd"));
			Assert.Null(s.HwConfig);

			// A pair file holds two BinaryFormatter objects in order: the assembly version as a
			// string, then the pair address. With matching versions the file is accepted (true)
			// even though the licence keeps streaming simulated.
			string pairFile = Path.GetTempFileName();
			using (FileStream fs = File.Create(pairFile))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(fs, typeof(Streaming).Assembly.GetName().Version.ToString());
				formatter.Serialize(fs, new MercurySourcePairAddress("PXI0::5", Source));
			}
			statuses.Clear();
			Assert.True(s.SetN5101ASourcePairFile(pairFile));
			Assert.True(s.IsStreamSimulated);
			Assert.Contains("Invalid license, or no license", statuses.ToArray());
			Assert.False(s.SetN5101ASourcePairFile(pairFile + ".missing"));

			// The version matches but an ArrayList stands where the address goes; the test expects
			// a SerializationException to reach the caller instead of false.
			using (FileStream fs = File.Create(pairFile))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(fs, typeof(Streaming).Assembly.GetName().Version.ToString());
				formatter.Serialize(fs, new ArrayList());
			}
			Assert.Throws<SerializationException>(() => s.SetN5101ASourcePairFile(pairFile));
			// Opening with FileShare.None only succeeds when no other handle is open, so this
			// checks that the failed read closed the file.
			File.Open(pairFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();

			using (FileStream fs = File.Create(pairFile))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(fs, "0.0.0.0");
				formatter.Serialize(fs, new MercurySourcePairAddress("PXI0::5", Source));
			}
			Assert.False(s.SetN5101ASourcePairFile(pairFile));
			Assert.True(s.IsStreamSimulated);
		}

		[Fact]
		public void OpeningAWaveformReadsItsSamples()
		{
			Streaming s = NewStreaming(new ArrayList());
			int ready = 0;
			s.ReadyEvent += delegate { ready++; };
			s.WaveformFullName = Waveform(10);
			Assert.Equal(1, ready);
			Assert.True(s.IsWaveformReady);
			Assert.Equal(10, s.WaveformDuration);

			// With no dialog shown, hddAccessor drops the last sample of an odd file: 7 samples
			// become 6.
			s.WaveformFullName = Waveform(7);
			Assert.Equal(6, s.WaveformDuration);
			Assert.Equal(2, ready);

			// File.Exists is false, so the sample count is 0, the waveform is not ready and
			// ReadyEvent does not fire.
			s.WaveformFullName = Path.Combine(Path.GetTempPath(), "no such waveform.bin");
			Assert.False(s.IsWaveformReady);
			Assert.Equal(2, ready);
		}

		[Fact]
		public void StreamingAWaveformInSimulatedModeCompletes()
		{
			ArrayList statuses = new ArrayList();
			Streaming s = NewStreaming(statuses);
			ManualResetEvent completed = new ManualResetEvent(false);
			s.CompletedEvent += delegate { completed.Set(); };
			s.WaveformFullName = Waveform(1000);
			Assert.Equal(0, s.Start());
			// The 30-second bound makes a stream that never completes fail the test instead of
			// hanging it.
			Assert.True(completed.WaitOne(30000));
			Assert.True(s.IsComplete());
			Assert.Contains("Done Streaming.", Seen(statuses));
		}

		[Fact]
		public void SetupsAreSavedOpenedAndReset()
		{
			Streaming s = NewStreaming(new ArrayList());
			// The asserts below trace the argument order: SetMarkerPulse(marker, period, start,
			// width) and SetMarkerRange(marker, source, relationship, greater, less).
			// SetMarkerSpecific puts its sample in Pulse_start.
			s.SetMarkerPulse(1, 100, 5, 10);
			s.SetMarkerRange(2, RangeSrc.Q, RangeRelationship.Range, -10, 20);
			s.SetMarkerSpecific(3, 42);
			s.SetMarkerSpecFunc(1, MarkerSpecFunc.ALCHold, true);
			s.SetMarkerInvert(0, true);
			s.NumberOfMarkers = MarkerFormat.Four;
			s.LoopType = TerminationType.Count;
			s.LoopCount = 3;
			s.LastSample = LastSample.LastSamp;
			s.TriggerStartPolarity = false;
			s.TriggerUnderflowPolarity = false;
			s.SampleRate = 2e6;
			string setup = Path.GetTempFileName();
			Assert.True(s.SaveFile(setup));

			Streaming t = NewStreaming(new ArrayList());
			Assert.True(t.OpenFile(setup));
			MarkerStruct.MarkerConfiguration m = t.MarkerConfiguration;
			Assert.Equal(new ulong[] { 100, 5, 10 }, new ulong[] { m.Pulse_period[1], m.Pulse_start[1], m.Pulse_width[1] });
			Assert.Equal((short)RangeSrc.Q, m.DynamicSrc[2]);
			Assert.Equal(20.0, m.Less[2]);
			Assert.Equal((short)MarkerType.SpecificSample, m.Mkr[3]);
			Assert.Equal(42UL, m.Pulse_start[3]);
			Assert.Equal(1, m.GetAlcHold);
			Assert.True(m.InverseMkr[0]);
			Assert.Equal(MarkerFormat.Four, t.NumberOfMarkers);
			Assert.Equal(TerminationType.Count, t.LoopType);
			Assert.Equal(3UL, t.LoopCount);
			Assert.Equal(LastSample.LastSamp, t.LastSample);
			Assert.False(t.TriggerStartPolarity);
			Assert.False(t.TriggerUnderflowPolarity);
			// TriggerReadyPolarity is never set on s, so this true is its default carried through
			// the setup.
			Assert.True(t.TriggerReadyPolarity);
			t.Amplitude = -10;
			t.Frequency = 1e9;
			Assert.Equal(new double[] { 2e6, -10, 1e9 }, new double[] { t.SampleRate, t.GetStoredAmplitude(), t.GetStoredFrequency() });

			t.NewFile();
			Assert.Equal(TerminationType.Stop, t.LoopType);
			Assert.Equal(LastSample.Zero, t.LastSample);
			Assert.Equal(-1, t.MarkerConfiguration.GetAlcHold);
			Assert.False(t.OpenFile(setup + ".missing"));

			// OtherMarkers is serializable, so the save works, but a setup holding another marker
			// type is refused on opening and t keeps a plain MarkerConfiguration.
			s.MarkerConfiguration = new OtherMarkers();
			string other = Path.GetTempFileName();
			Assert.True(s.SaveFile(other));
			Assert.False(t.OpenFile(other));
			Assert.IsType<MarkerStruct.MarkerConfiguration>(t.MarkerConfiguration);

			// SerializableAttribute is not inherited, so BinaryFormatter cannot write
			// UnserializableMarkers and SaveFile returns false.
			s.MarkerConfiguration = new UnserializableMarkers();
			Assert.False(s.SaveFile(other));
		}

		/// <summary>
		/// A marker configuration that cannot be written to a setup.
		/// </summary>
		public class UnserializableMarkers : MarkerStruct.MarkerConfiguration
		{
		}

		/// <summary>
		/// A marker configuration of a type that setups are not written with.
		/// </summary>
		[Serializable]
		public class OtherMarkers : MarkerStruct.MarkerConfiguration
		{
		}

		[Fact]
		public void MarkersAreSetInTheConfiguration()
		{
			Streaming s = NewStreaming(new ArrayList());
			Assert.True(s.SetMarkerPulse(0, 8, 2, 3));
			Assert.Equal((short)MarkerType.Periodic, s.MarkerConfiguration.Mkr[0]);
			Assert.True(s.SetMarkerRange(1, RangeSrc.Power, RangeRelationship.Greater, 5, 6));
			Assert.Equal((short)MarkerType.RangeDetect, s.MarkerConfiguration.Mkr[1]);
			Assert.Equal((short)RangeRelationship.Greater, s.MarkerConfiguration.DynamicType[1]);
			Assert.Equal(5.0, s.MarkerConfiguration.Greater[1]);
			Assert.True(s.SetMarkerSpecFunc(2, MarkerSpecFunc.RFBlanking, true));
			Assert.Equal(2, s.MarkerConfiguration.GetRfBurst);
			// Passing false turns the function off, so GetAltPower answers -1.
			Assert.True(s.SetMarkerSpecFunc(2, MarkerSpecFunc.AltAmp, false));
			Assert.Equal(-1, s.MarkerConfiguration.GetAltPower);
			s.SetMarkerInvert(3, true);
			Assert.True(s.MarkerConfiguration.InverseMkr[3]);
			// Markers are numbered 0 to 3, so marker 4 is refused.
			Assert.False(s.SetMarkerPulse(4, 8, 2, 3));
		}

		[Fact]
		public void TheSourceIsConfiguredAndReadBack()
		{
			EsgConfigurator2 esg = new EsgConfigurator2(Source);
			Assert.True(esg.TestConnection());
			esg.ConfigureEsg();
			Assert.True(esg.IsSourceConfigured());
			esg.Frequency = 1e9;
			esg.Amplitude = -20.5;
			Assert.Equal(1e9, esg.Frequency);
			Assert.Equal(-20.5, esg.Amplitude);
			double min = 0, max = 0;
			// MIN and MAX queries are answered from a fixed table, while other queries get the
			// last value written under that header.
			esg.GetAmplitudeLimits(ref min, ref max);
			Assert.True(min < -20.5 && -20.5 < max);
			esg.GetFrequencyLimits(ref min, ref max);
			Assert.True(min < 1e9 && 1e9 < max);
			esg.DisconnectEsg();
			Assert.False(esg.IsSourceConfigured());
		}

		[Fact]
		public void TheCardIsSentEveryPageOfTheFile()
		{
			N5101ASession session = new N5101AResource("PXI0::6").CreateSession();
			N5110Accessor card = new N5110Accessor();
			card.Session = session;
			hddAccessor hdd = new hddAccessor();
			hdd.WaveformFullName = Waveform(10);
			hdd.openHose(16);
			// The session makes every page's array pinned. The 10-sample file is 40 bytes, so the
			// loop runs three times and sends 16, 16 and 8 bytes; finalizePop returns false after
			// the page marked IsFileEnd.
			PCBuffer buffer = new PCBuffer(16, 3, hdd, card, session);
			card.NumberOfSamples = 10;
			card.ResetSandbox();
			bool more = true;
			while (more)
			{
				IAsyncResult r = buffer.push();
				buffer.finalizePush(ref r);
				bool isEOS = false;
				r = buffer.pop(ref isEOS);
				more = buffer.finalizePop(ref r);
			}
			// Sent pages do not count as complete before Start. After Start all 10 samples are
			// counted and their number is in the card's register.
			Assert.False(card.IsComplete());
			card.Start();
			Assert.Equal(10UL, card.SamplesSent);
			Assert.True(card.IsComplete());
			Assert.Equal(10U, session.ReadRegister(N5110Accessor.NumberOfSamplesRegister));
			buffer.Dispose();
		}
	}
}
