using System;
using System.Windows.Forms;
using System.Globalization;

using Agilent.BasebandStudio.IOConfig;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// Configures the signal source for streaming over an instrument IO session.
	/// </summary>
	internal class EsgConfigurator2
	{
		//
		// Data members
		//
		private double         _SampleRate_msps = 50;
		private string         _VisaResourceName = null;
        
        private enum ConfigurationOptions
        {
            CustomToFliegen= 0,
            CustomToDacs   = 1
        };
        		
		//
		// Constructors
		//
		public EsgConfigurator2(string address)
		{
			// Only the resource name is stored. Every query or command opens, uses and closes its
			// own session, so nothing connects until the first call.
			_VisaResourceName = address;
		}

		//
		// Public Properties
		//
		public void GetAmplitudeLimits(ref double min, ref double max)
		{
			min = Convert.ToDouble(SendQueryCmdToESG("SOURce:POWer? MIN"), NumberFormatInfo.InvariantInfo);
			max = Convert.ToDouble(SendQueryCmdToESG("SOURce:POWer? MAX"), NumberFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Each limit is a separate query, so this costs two session round trips.
		/// </summary>
		public void GetFrequencyLimits(ref double min, ref double max)
		{
			min = Convert.ToDouble(SendQueryCmdToESG("SOURce:FREQuency? MIN"), NumberFormatInfo.InvariantInfo);
			max = Convert.ToDouble(SendQueryCmdToESG("SOURce:FREQuency? MAX"), NumberFormatInfo.InvariantInfo);
		}

		public void GetRateMin(ref double min)
		{
			min = Convert.ToDouble(SendQueryCmdToESG("SOURce:RADio:CUSTom:SCLock? MIN"), NumberFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Only a model whose *IDN? reply contains the string below can return true. For that
		/// model, electronic attenuation is assumed unless the option list contains "506". Other
		/// models return false without the second query.
		/// </summary>
		public bool HasElecAtten()
		{
			//Does this ESG model have elec atten?

			string result = SendQueryCmdToESG("*IDN?");
			if(result.IndexOf("E4438C")>-1)
			{
				string optInfo = SendQueryCmdToESG("DIAGnostic:INFOrmation:OPTions?");
				if(optInfo.IndexOf("506")==-1)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Not cached: every get queries the instrument and every set sends one command.
		/// </summary>
		public double Amplitude
		{
			get
			{
				string resultstr = SendQueryCmdToESG("SOURce:POWer?");

				return Convert.ToDouble(resultstr, NumberFormatInfo.InvariantInfo);
			}
			set
			{
				string[] cmds;
				cmds = new string[] {"SOURce:POWer " + value.ToString(NumberFormatInfo.InvariantInfo)};

				SendCmdsToESG(cmds);
			}
		}

		public double Frequency
		{
			get
			{
				string resultstr = SendQueryCmdToESG("SOURce:FREQuency?");
				return Convert.ToDouble(resultstr, NumberFormatInfo.InvariantInfo);
			}
			set
			{
				string[] cmds;
				cmds = new string[] {"SOURce:FREQuency " + value.ToString(NumberFormatInfo.InvariantInfo)};

				SendCmdsToESG(cmds);
			}
		}

		public double SampleRate_Msps
		{
			get
			{
				return _SampleRate_msps;
			}
			set
			{
				// The field is stored before the command is sent. The getter never queries the
				// instrument, so it returns the last value set here (50 by default), even if the
				// send below throws.
				_SampleRate_msps = value;

				string[] cmds;
				// Invariant formatting sends 12.5 as "12.5" whatever the PC locale.
				cmds = new string[] {"SOURce:RADio:CUSTom:SCLock " + SampleRate_Msps.ToString(NumberFormatInfo.InvariantInfo)};

				SendCmdsToESG(cmds);
			}
		}

		//
		// Private methods
		//
        private string[] CustomToFliegenCommands
        {
            get
            {
                // These are exactly the three settings IsSourceConfigured checks. Streaming is
                // turned on first, then the data source and sample type are selected.
                string[] cmds = new string[] {
		                                //Open EDIG Part
		                                "SOURce:RADio:CUSTom:STATe 1",//Turn on Streaming at N5181A
		                                "SOURce:RADio:CUSTom:DATA EDIG",//Select N5181A 3.0 format instead of Waveform
		                                 "SOURce:RADio:CUSTom:DATA:EDIG:TYPE SAMPles",//Select "SAMPle"s not "BITS"
												};
                return cmds;
            }
        }

        private string[] CustomToDacsCommands
        {
            get
            {
                string[] cmds = new string[] {
		                                //Open EDIG Part
		                                "SOURce:RADio:CUSTom:STATe 1",//Turn on Streaming at N5181A
                                        //Need to restart DSP when EDIG mode is set for first time
                                        "DIAGnostic:BBG:MONitor \"uu 0 0\"", //Initializes DSP - this command was executed a
                                        "SOURce:RADio:CUSTom:STATe 0",       //Second time because the EDIG initialization
                                        "SOURce:RADio:CUSTom:STATe 1",       //is not instantaneuos
		                                "SOURce:RADio:CUSTom:SRATe " + SampleRate_Msps.ToString() + " MSPS",//Set sample rate
		                                "SOURce:RADio:CUSTom:MODulation:TYPE QAM4",//Uses modulator in this mode, required for EDIG
		                                //Create message to DSP "WW a638300a 0" Sets DSP memory location 0x638300a
		                                //to value 0x00000000 (0x... - hex, 0,1 = decimal)
		                                "DIAGnostic:BBG:MONitor \"ww a638300a 0\"", //Makes the DSP use EDIG format instead of bit format
		                                "DIAGnostic:BBG:MONitor \"ww a6080026 0\"", 
		                                "DIAGnostic:BBG:MONitor \"ww a6080028 0\"", 
		                                "DIAGnostic:BBG:MONitor \"ww a6383010 3\"",
		                                "DIAGnostic:BBG:MONitor \"ww a6080014 C\"", 
		                                "DIAGnostic:BBG:MONitor \"ww a6080026 21\""};

                return cmds;
            }
        }

		private string[] GetConfigurationCommands()
		{
            return CustomToFliegenCommands;
		}

        //
        // Source configuration methods
        // 
        public bool IsSourceConfigured()
        {
            // Mirrors the commands ConfigureEsg sends. State must be exactly "1". The other two
            // checks use prefixes, so both the short and long reply forms match.
            if (! SendQueryCmdToESG("SOURce:RADio:CUSTom:STATe?").Equals("1"))
            {
                //If streaming is not enabled than we are not configured
                return false;
            }

            if (! SendQueryCmdToESG("SOURce:RADio:CUSTom:DATA?").StartsWith("EDIG"))
            {
                //If we are not synthesizing using the EDIG format then we are not in the correct configuration
                return false;
            }
            
            if(! SendQueryCmdToESG("SOURce:RADio:CUSTom:DATA:EDIG:TYPE?").StartsWith("SAMP"))
            {
                return false;
            }
            
            return true;
        }

        public void ConfigureMarkers(int mkrs)
        {
            //Place holder variable for the commands that you will need to send to the source
            string[] commands = null;
            
            // Markers come in groups of 0, 2 or 4. Zero or negative gives 0, 1 or 2 gives 2, and 3
            // or more gives 4 (mkrs = 3 enables four).
            int markerConfig = 0;
            if( mkrs > 2 )
            {
                markerConfig = 4;
            }
            else if( mkrs > 0 )
            {
                markerConfig = 2;
            }

            switch( markerConfig )
            {
                // In two-marker mode, events 3 and 4 are switched off so no earlier four-marker
                // mapping remains.
                case 2:             
                    commands = new string[] {
                                        //Marker configuration 
	                                    "SOURce:RADio:CUSTom:DATA:EDIG:MARKers 2",//Configure markers
	                                    "SOURce:RADio:CUSTom:DATA:EDIG:EVENt1 M1",//Marker mapped to Marker output 1
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt2 M2",//Marker mapped to Marker output 2
	                                    "SOURce:RADio:CUSTom:DATA:EDIG:EVENt3 OFF",//Marker mapped to Marker output E
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt4 OFF"};//Marker mapped to Marker output E
                    
                    break;
                case 4:
                    commands = new string[] {
                                        //Marker configuration 
                                        "SOURce:RADio:CUSTom:DATA:EDIG:MARKers 4",//Configure markers
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt1 M1",//Marker mapped to Marker output 1
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt2 M2",//Marker mapped to Marker output 2
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt3 M3",//Marker mapped to Marker output 3
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt4 M4"};//Marker mapped to Marker output 4
                    break;

                default:
                    commands = new string[] {
                                        //Marker configuration
                                        "SOURce:RADio:CUSTom:DATA:EDIG:MARKers 0",//Configure no markers
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt1 OFF",//Marker mapped to Marker output 1
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt2 OFF",//Marker mapped to Marker output 2
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt3 OFF",//Marker mapped to Marker output 3
                                        "SOURce:RADio:CUSTom:DATA:EDIG:EVENt4 OFF"};//Marker mapped to Marker output 4
                    break;
            }

            // All marker commands go out in one session, followed by the *IDN? round trip.
            SendCmdsToESG(commands);
        }

		public void ConfigureEsg()
		{
			SendCmdsToESG(GetConfigurationCommands());

		}

		public void DisconnectEsg()
		{
			//This causes the ESG to generate garbage at whatever frequency, amplitude,... it is currently set at.
			//Usually this should be ok, but when the EDIG algorithm is not working it may cause AllocateBuffer to fail.
			//If this is still not good to do then I assume the ESG service knows the module is engaged and will bump it off.
			string[] cmds;
			// Streaming off with a PN23 data source makes IsSourceConfigured return false until
			// ConfigureEsg runs again.
			cmds = new string[] {	"SOURce:RADio:CUSTom:STATe 0",
									"SOURce:RADio:CUSTom:DATA PN23"};
			
			SendCmdsToESG(cmds);
		}
		 
		#region ALTERNATE POWER, ALC HOLD, BURST PULSE RELEVANT METHODS
		/// <summary>
		/// This method converts an integer to the string relevant for the 
		/// marker configuration.  It assumes that a -1 value corresponds to a
		/// marker OFF cofiguration
		/// </summary>
		/// <param name="val">-1 to disable markers, Markers are index 0 based 
		/// in this conversion (0 means M1, 1 means M2, etc);</param>
		/// <returns></returns>
		private string convert2Mstring(int val)
		{
			string alt;

			// -1 maps to "OFF", and other values shift from 0-based to 1-based: 0 gives "M1", 2
			// gives "M3".
			if (0 == (val+1))
			{
				alt = "OFF";
			}
			else
			{
				alt = "M";
				alt += (val+1);
			}
			 
			return alt;
		}

		public void ConfigureAlcHold(int AlcHoldMarker)
		{
			string[] cmds;
			cmds = new string[] {"SOURce:RADio:CUSTom:DATA:EDIG:AHOLd " 
									+ convert2Mstring(AlcHoldMarker)};

			SendCmdsToESG(cmds);

		}

		public void ConfigureAltPower(int AlternatePowerMarker)
		{
			//If the ESG does not have electronic attenuation then do not configure alternate power
			if (HasElecAtten())
			{
				string[] cmds;
				cmds = new string[] {"SOURce:RADio:CUSTom:DATA:EDIG:APOWer " 
										+ convert2Mstring(AlternatePowerMarker),
										"SOURce:POWer:ALTernate:TRIGger INTernal",
										"SOURce:POWer:ALTernate:STATe ON"};

				SendCmdsToESG(cmds);
			}
		}

		public void ConfigureBurstPulse(int burstPulse)
		{
			string[] cmds;
			cmds = new string[] {"SOURce:RADio:CUSTom:DATA:EDIG:BPULse " 
									+ convert2Mstring(burstPulse)};

			SendCmdsToESG(cmds);			
		}
		#endregion

		
		//
		// ESG connectivity method
		//
		public bool TestConnection()
		{
			// Reports failure by returning false instead of throwing. Any exception also shows a
			// message box.
			InstrumentIOSession session = null;
			bool result = false;

			try
			{
				session = InstrumentIO.Create(_VisaResourceName);

				session.Connect();
	      
				//Default timeout is 2 seconds.  Many commands take longer than 2 seconds, so commands are much more likely to fail
				// if the default timeout is used.  Error messages, though, are not generated until the ESG is asked for one, so it is easy
				// for commands that take longer than 2 seconds to seem to fail do to a 2 second timeout.  This is a big problem with
				// streming commands
				session.TimeoutInMs = 5000;
			
				// The reply content is ignored. A completed *IDN? round trip is what counts as a
				// working connection.
				session.WriteLine("*IDN?");
				string resultstr = session.ReadLine();

				result = true;
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				System.Windows.Forms.MessageBox.Show(e.Message,"Error communicating with source.");
			}
			finally
			{
				if (null != session )
				{
					session.Close();
				}
			}

			return result;
		}

		//
		// Low level methods
		//
		private void SendCmdsToESG(string[] cmds)
		{
			// The flag delays the throw until the finally block has closed the session. The
			// original exception's message is only shown and logged, and callers receive a generic
			// Exception.
			bool wasError = false;
			InstrumentIOSession session = null;

			try
			{
				session = InstrumentIO.Create(_VisaResourceName);

				session.Connect();

				//Default timeout is 2 seconds.  Many commands take longer than 2 seconds, so commands are much more likely to fail
				// if the default timeout is used.  Error messages, though, are not generated until the ESG is asked for one, so it is easy
				// for commands that take longer than 2 seconds to seem to fail do to a 2 second timeout.  This is a big problem with
				// streming commands
				session.TimeoutInMs = 10000;

				// Commands are written one after another with no reply read between them, so their
				// order here is the order the instrument receives them.
				foreach (string s in cmds)
				{
					session.WriteLine(s);
				}

				// The commands above produce no reply, so this query makes the method wait for the
				// instrument to answer. A dead link or timeout then surfaces as an exception here.
				// The reply itself is not checked.
				session.WriteLine("*IDN?");
				string resultstr = session.ReadLine();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				System.Windows.Forms.MessageBox.Show(e.Message,"Error communicating with source.");
				wasError = true;
			}
			finally
			{
				if(null != session)
				{
					session.Close();
				}
			}

			//Throw exception here to avoid nesting the try/catch blocks.
			if (wasError)
			{
				throw new Exception("Failed to send commands to the source.");
			}
		}

		/// <summary>
		/// Returns the raw reply line. On any failure it shows a message box and then throws, so
		/// callers never see a null reply.
		/// </summary>
		private string SendQueryCmdToESG(string command)
		{
			bool wasError = false;
			InstrumentIOSession session = null;
			string resultstr = null;

			try
			{
				session = InstrumentIO.Create(_VisaResourceName);

				session.Connect();

				//Default timeout is 2 seconds.  Many commands take longer than 2 seconds, so commands are much more likely to fail
				// if the default timeout is used.  Error messages, though, are not generated until the ESG is asked for one, so it is easy
				// for commands that take longer than 2 seconds to seem to fail do to a 2 second timeout.  This is a big problem with
				// streming commands
				session.TimeoutInMs = 10000;

				session.WriteLine(command);
				resultstr = session.ReadLine();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				System.Windows.Forms.MessageBox.Show(e.Message,"Error communicating with source.");
				wasError = true;
			}
			finally
			{
				if (null != session)
				{
					session.Close();
				}
			}

			//Throw exception here to avoid nesting the try/catch blocks.
			if (wasError)
			{
				throw new Exception("Failed to send commands to the source.");
			}

			return resultstr;
		}
	}
}
