// Stand-in for the Agilent IO configuration library (Agilent.BasebandStudio.IOConfig). The signal
// source is a device and is not rebuilt: one in-memory SCPI source per VISA name, kept across
// sessions. "HEADER value" stores the value, "HEADER?" answers it (0 when never set), "HEADER? MIN" and
// "HEADER? MAX" answer an E4438C's limits for power, frequency and sample clock, "*IDN?" and
// "DIAGnostic:INFOrmation:OPTions?" its identity and options (no 506).
using System;
using System.Collections;
using System.IO;

namespace Agilent.BasebandStudio.IOConfig
{
	/// <summary>
	/// Opens instrument sessions by VISA name.
	/// </summary>
	public class InstrumentIO
	{
		private static Hashtable sources = new Hashtable();

		public static InstrumentIOSession Create(string visaResourceName)
		{
			lock (sources)
			{
				if (!sources.Contains(visaResourceName))
				{
					sources[visaResourceName] = new Hashtable(StringComparer.OrdinalIgnoreCase);
				}
				return new InstrumentIOSession((Hashtable)sources[visaResourceName]);
			}
		}
	}

	/// <summary>
	/// A session on a signal source: SCPI lines in, answers to queries out.
	/// </summary>
	public class InstrumentIOSession
	{
		private static Hashtable modelAnswers = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private Hashtable m_settings;
		private string m_answer;
		public int TimeoutInMs = 2000;

		static InstrumentIOSession()
		{
			modelAnswers["SOURce:POWer? MIN"] = "-136";
			modelAnswers["SOURce:POWer? MAX"] = "17";
			modelAnswers["SOURce:FREQuency? MIN"] = "250000";
			modelAnswers["SOURce:FREQuency? MAX"] = "6000000000";
			modelAnswers["SOURce:RADio:CUSTom:SCLock? MIN"] = "1000";
			modelAnswers["SOURce:RADio:CUSTom:SCLock? MAX"] = "100000000";
			modelAnswers["*IDN?"] = "Agilent Technologies, E4438C, US00000000, C.05.00";
			modelAnswers["DIAGnostic:INFOrmation:OPTions?"] = "\"001,602,UNJ\"";
		}

		internal InstrumentIOSession(Hashtable settings)
		{
			m_settings = settings;
		}

		public void Connect()
		{
		}

		public void WriteLine(string line)
		{
			lock (m_settings)
			{
				int space = line.IndexOf(' ');
				string header = (space < 0) ? line : line.Substring(0, space);
				if (modelAnswers.Contains(line))
				{
					m_answer = (string)modelAnswers[line];
				}
				else if (header.EndsWith("?"))
				{
					object value = m_settings[header.TrimEnd('?')];
					m_answer = (value == null) ? "0" : (string)value;
				}
				else
				{
					m_settings[header] = (space < 0) ? string.Empty : line.Substring(space + 1);
				}
			}
		}

		public string ReadLine()
		{
			if (m_answer == null)
			{
				throw new IOException("Query UNTERMINATED: nothing was asked.");
			}
			string answer = m_answer;
			m_answer = null;
			return answer;
		}

		public void Close()
		{
		}
	}
}
