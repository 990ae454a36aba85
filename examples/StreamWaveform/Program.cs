using System;
using System.Threading;
using Agilent.BasebandStudio.N5110A.Resources;

namespace StreamWaveform
{
	/// <summary>
	/// Does the streaming application's part: applies the card/source pair that is found,
	/// opens the waveform file named on the command line, streams it and shows the statistics.
	/// </summary>
	class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			if(args.Length != 1)
			{
				Console.WriteLine("usage: StreamWaveform FILE (raw 16-bit I, 16-bit Q samples)");
				return 1;
			}
			Streaming streaming = new Streaming(false);
			ManualResetEvent completed = new ManualResetEvent(false);
			streaming.StatusEvent += delegate(object sender, StatusArgs e) { Console.WriteLine(e.statusText); };
			streaming.CompletedEvent += delegate { completed.Set(); };
			streaming.InitDataMembers();

			StreamingResource resources = new StreamingResource();
			string[] pairs = resources.GetResourceList();
			if(pairs != null)
			{
				foreach(string pair in pairs)
				{
					Console.WriteLine("Found " + pair);
				}
				streaming.HwConfig = resources.GetSelectedResource();
			}

			streaming.WaveformFullName = args[0];
			int started = streaming.Start();
			if(started != 0)
			{
				Console.WriteLine("Start failed: " + started);
				return 1;
			}
			completed.WaitOne();
			streaming.ShowStatsDlg();
			return 0;
		}
	}
}
