using System;
using System.Windows.Forms;
using System.Globalization;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// This class class holds a collection of
	/// statistics that are displayed to a user
	/// after a stream completes.  It also has a
	/// method to display the statistics in
	/// a message box.
	/// </summary>
	internal class statistics
	{
		public ulong loops;
		public bool hadUnderflow;
		public bool showDialog;
		
		private TimeSpan streamTime;
		private DateTime startTime;
		private DateTime stopTime;
		private long samplesSent;
		private MessageBoxIcon m_icon;
		private string m_msgText;
		private string m_capText;

		/// <summary>
		/// Update statistics calculated about the stream
		/// </summary>
		/// <param name="fname"></param>
		/// <param name="samples"></param>
		public void StreamComplete(string fname, long samples)
		{
			samplesSent = samples;
			// AverageRate is read here, so Stop must be called first. Otherwise streamTime is
			// still TimeSpan.MinValue and the message reports 0.
			m_msgText= string.Format("The stream completed with an average rate of {0:G} MSamples/Second.", AverageRate);
			if(hadUnderflow)
			{
				m_icon = MessageBoxIcon.Warning;
				m_msgText = "Underflow Error: The file was not streamed continuously.\n" + m_msgText;
			}
			else
			{
				m_icon = MessageBoxIcon.Information;
			}
			m_capText = fname + " Stream Completed";
		}

		/// <summary>
		/// Display the statistics in a messagebox
		/// </summary>
		public void Show()
		{
			// Does nothing when showDialog is false. Before StreamComplete, the text and caption
			// are still null.
			if(showDialog)
			{
				MessageBox.Show(m_msgText, m_capText, 
						MessageBoxButtons.OK, 
						m_icon); 
			}
		}

		/// <summary>
		/// Calcuate the average rate in MSamples/second
		/// </summary>
		public double AverageRate
		{
			get
			{
                //Calc the average rate
				if(TimeSpan.MinValue == streamTime)
				{
					return 0.0;
				}
				// Example: 100,000,000 samples over 2 s gives 100e6 / (1e6 * 2) = 50 MSamples/s. A
				// zero duration yields Infinity, because double division does not throw.
				return Convert.ToDouble(samplesSent, NumberFormatInfo.InvariantInfo)
                        /(1e6*streamTime.TotalSeconds);
			}
		}

		/// <summary>
		/// This constructor initializes the stats object.  
		/// </summary>
		public statistics()
		{
			resetStats();
		}

		/// <summary>
		/// This method should be called after a stream has initiated.
		/// </summary>
		public void Start()
		{
			// Resets every field, including showDialog and hadUnderflow, so set those after
			// calling Start.
			resetStats();
		}

		/// <summary>
		/// This method should be called after a stream has completed.
		/// </summary>
		public void Stop()
		{
			stopTime	 = DateTime.Now;
			streamTime	 = stopTime - startTime;
		}

		/// <summary>
		/// This reset stats method is private so you can clearly
		/// see in the constructor and start method what is being reset.
		/// </summary>
		private void resetStats()
		{
			startTime	 = DateTime.Now;
			stopTime		 = DateTime.Now;
			streamTime	 = TimeSpan.MinValue;
			hadUnderflow = false;
			showDialog   = true;
			loops             = 0;
			samplesSent	 = 0;
		}
	}
}
