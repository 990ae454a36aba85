/*
 * Plays a waveform file from disk through a paged PC buffer into streaming hardware paired with a
 * signal source. When no pair is configured, or any setup step fails, it runs against a simulated
 * accessor instead. Setting the pair acquires and configures the hardware, checks the license
 * steps that cap the sample rate, configures the source and builds the page buffer; choosing a
 * waveform then precharges that buffer. Start runs fullProcess, normally on its own thread, which
 * alternates disk reads (push, queue m_asrHdd) and hardware writes (pop, queue m_asrHg) until the
 * loop count or a stop ends it, then drains both queues and precharges again.
 */
namespace Agilent.BasebandStudio.N5110A.Resources
{
    using Agilent.BasebandStudio.IOConfig.Runtime;
    using Agilent.BasebandStudio.N5101A;
    using Agilent.BasebandStudio.Resources;
    using Agilent.BasebandStudio.Visa;
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Holds all streaming state for one pair. Call InitDataMembers after construction, because the
    /// page buffer and both transfer queues exist only once configureSourcePair has run createBuf.
    /// </summary>
    public class Streaming
    {
        /// <summary>
        /// Timing and loop statistics; rundown fills them and ShowStatsDlg shows them, both only in
        /// simulated mode.
        /// </summary>
        private statistics m_streamStats;
        /// <summary>
        /// Worker running fullProcess when bSingleThread is false. Stop joins it, and fullProcess
        /// clears it when it ends on that same thread.
        /// </summary>
        private Thread m_thread;
        /// <summary>
        /// When true, Start runs fullProcess on the caller's thread and Stop joins nothing; it is
        /// initialised to false here and never changed.
        /// </summary>
        private static bool bSingleThread = false;
        /// <summary>
        /// Number of final pages popped to the hardware, that is, completed passes through the
        /// waveform. It is compared with InternalLoopCount and reset by preloadBuffers and
        /// fullProcess.
        /// </summary>
        private ulong m_loops;
        /// <summary>
        /// Holds the result just dequeued, passed by ref to finalizePush or finalizePop.
        /// </summary>
        private IAsyncResult m_iAsyncResult;
        /// <summary>
        /// Holds the loop type, the internal and user loop counts, the last-sample state and the
        /// start control.
        /// </summary>
        internal Control_struct m_Control;
        /// <summary>
        /// Marker settings, sent to the hardware by resyncN5101A and SetMarkerType and to the
        /// source by configureSource; the whole value is also written into setup files.
        /// </summary>
        public MarkerStruct.MarkerConfiguration MarkerConfiguration;
        internal AdvancedConfig_struct m_AdvConfig;
        /// <summary>
        /// Last requested rate, amplitude and frequency after clamping. When a source is connected
        /// the matching properties read the instrument instead, while the GetStored methods always
        /// return these fields.
        /// </summary>
        private double m_sampleRate;
        private double m_Amplitude;
        private double m_Frequency;
        private MercurySourcePairResource m_currentResource;
        /// <summary>
        /// Page pool between disk reads and hardware writes, rebuilt by createBuf whenever the pair
        /// changes.
        /// </summary>
        private PCBuffer m_buffer;
        private hddAccessor m_hdd;
        private N5110Accessor m_hgAccessor;
        /// <summary>
        /// Simulated hardware created when no pair is configured, with the same page size as
        /// m_pgSize.
        /// </summary>
        private simulatedAccessor m_simHose;
        /// <summary>
        /// Pending hardware writes (m_asrHg) and disk reads (m_asrHdd), oldest first. Each entry
        /// has to be dequeued and finalized through m_buffer, or cancelled in Dispose, in the order
        /// it was started.
        /// </summary>
        private Queue m_asrHg;
        private Queue m_asrHdd;
        private N5101AResource m_hgResource;
        /// <summary>
        /// Source connection; it is non-null only after configureSourcePair has created it, and
        /// IsSourceInitialized tests exactly that.
        /// </summary>
        private EsgConfigurator2 m_EsgConfigurator;
        private ReadyEventHandler m_readyHandler;
        private StatusEventHandler m_statusHandler;
        private UnderflowEventHandler m_underflowHandler;
        private CompletedEventHandler m_completedHandler;
        /// <summary>
        /// True while running without hardware; LastPairInfo, SetN5101ASourcePairFile and
        /// configurePairFailed set it.
        /// </summary>
        private bool m_isSimMode;
        /// <summary>
        /// Static, so Start, Stop and the streaming loop share this flag across threads and across
        /// every instance of the class.
        /// </summary>
        private static bool m_StopSignaled = false;
        private static bool m_isStreaming = false;
        /// <summary>
        /// When true, configureN5101 loads the image into the hardware; otherwise it only resets
        /// the gasket.
        /// </summary>
        private static bool bLoadImage = true;
        /// <summary>
        /// Page size handed to PCBuffer and to simulatedAccessor: 0x400000, which is 4,194,304.
        /// </summary>
        private static int m_pgSize = 0x400000;
        /// <summary>
        /// Pages in the pool; preloadPcBuffers fills all but one of them, so at most 16.
        /// </summary>
        private static int m_numPages = 17;
        private bool m_isReady;
        /// <summary>
        /// Clamp limits used by the setters. Until configureSourcePair reads the source limits they
        /// run from 0 (rate, frequency) or double.MinValue (amplitude) up to double.MaxValue, and
        /// checkLicense lowers m_rateMax.
        /// </summary>
        private double m_rateMin;
        private double m_rateMax = double.MaxValue;
        private double m_ampMin = double.MinValue;
        private double m_ampMax = double.MaxValue;
        private double m_freqMin;
        private double m_freqMax = double.MaxValue;

        /// <summary>
        /// The Synchronized accessors lock this instance while changing the delegate. The handlers
        /// themselves run on whichever thread raises them, which is the streaming thread once Start
        /// has launched one.
        /// </summary>
        public event ReadyEventHandler ReadyEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_readyHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_readyHandler -= value;
            }
        }

        public event StatusEventHandler StatusEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_statusHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_statusHandler -= value;
            }
        }

        public event UnderflowEventHandler UnderflowEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_underflowHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_underflowHandler -= value;
            }
        }

        public event CompletedEventHandler CompletedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_completedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_completedHandler -= value;
            }
        }

        /// <summary>
        /// Asks the buffer to start reading the next page from disk. A non-null result is queued on
        /// m_asrHdd and must later be dequeued and passed to finalizePush; false means the buffer
        /// started no read.
        /// </summary>
        internal bool push()
        {
            IAsyncResult result = m_buffer.push();
            if (result != null)
            {
                m_asrHdd.Enqueue(result);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts writing the next filled page to the hardware, queues the result on m_asrHg and
        /// checks for underflow at once. The buffer reports through isFinalPage that the page ends
        /// a pass, and m_loops counts that even when no transfer began. The return value is that
        /// flag, not whether a write started.
        /// </summary>
        internal bool pop()
        {
            bool isFinalPage = false;
            IAsyncResult result = m_buffer.pop(ref isFinalPage);
            if (result != null)
            {
                m_asrHg.Enqueue(result);
                if (IsUnderFlow())
                {
                    this.OnUnderflowEvent(EventArgs.Empty);
                }
            }
            if (isFinalPage)
            {
                m_loops++;
            }
            return isFinalPage;
        }

        /// <summary>
        /// Ready is marked only for a non-null argument; null neither sets m_isReady nor raises the
        /// event.
        /// </summary>
        internal void OnReadyEvent(EventArgs e)
        {
            if (e != null)
            {
                m_isReady = true;
                if (this.m_readyHandler != null)
                {
                    this.m_readyHandler(this, e);
                }
            }
        }

        /// <summary>
        /// A null argument suppresses the event here and in OnCompletedEvent.
        /// </summary>
        internal void OnUnderflowEvent(EventArgs underEvent)
        {
            if ((underEvent != null) && (this.m_underflowHandler != null))
            {
                this.m_underflowHandler(this, underEvent);
            }
        }

        internal void OnCompletedEvent(EventArgs completedEvent)
        {
            if ((completedEvent != null) && (this.m_completedHandler != null))
            {
                this.m_completedHandler(this, completedEvent);
            }
        }

        internal void OnStatus(StatusArgs hgEvent)
        {
            if (this.m_statusHandler != null)
            {
                this.m_statusHandler(this, hgEvent);
            }
        }

        /// <summary>
        /// Wraps plain text in StatusArgs; callers pass a single space to clear the status line.
        /// </summary>
        internal void OnStatus(string s)
        {
            StatusArgs hgEvent = new StatusArgs();
            hgEvent.statusText = s;
            this.OnStatus(hgEvent);
        }

        /// <summary>
        /// True while the hardware accessor holds a session; many members check it before touching
        /// the hardware.
        /// </summary>
        public bool IsN5101Initialized
        {
            get
            {
                return m_hgAccessor.HasSession;
            }
        }

        public bool IsSourceInitialized
        {
            get
            {
                return (m_EsgConfigurator != null);
            }
        }

        /// <summary>
        /// Reads the hardware's own counter when streaming for real with a session.
        /// </summary>
        internal ulong N5101ASamplesSent
        {
            get
            {
                if (!this.IsStreamSimulated && this.IsN5101Initialized)
                {
                    return m_hgAccessor.SamplesSent;
                }
                // Otherwise estimated as samples times passes, for example 1,000 samples with
                // InternalLoopCount 3 gives 3,000.
                return ((Convert.ToUInt64(m_hdd.NumOfSamples) * this.InternalLoopCount));
            }
        }

        public int MarkerOffset
        {
            get
            {
                // Reports 0 whenever there is no session or a stream is running, not the stored
                // offset.
                if (this.IsN5101Initialized && !this.IsStreaming())
                {
                    return m_hgAccessor.MarkerOffset;
                }
                return 0;
            }
            set
            {
                // Clamps to -1000..1000: 1500 becomes 1000 and -2000 becomes -1000.
                int v = Math.Max(-1000, value);
                v = Math.Min(1000, v);
                // With no session, or while streaming, the clamped value is dropped and
                // MarkerConfiguration.Offset keeps its old value.
                if (this.IsN5101Initialized && !this.IsStreaming())
                {
                    m_hgAccessor.MarkerOffset = v;
                    this.MarkerConfiguration.Offset = v;
                }
            }
        }

        public MarkerFormat NumberOfMarkers
        {
            get
            {
                // SFormat is a short; the getter casts it straight to the enum, and the setter
                // converts back with Convert.ToInt16.
                return (MarkerFormat)this.MarkerConfiguration.SFormat;
            }
            set
            {
                this.MarkerConfiguration.SFormat = Convert.ToInt16(value);
            }
        }

        public double SampleRate
        {
            get
            {
                // A connected source is queried live. On a communication failure the stream is
                // stopped, the pair drops back to simulated mode, and the stored rate is returned.
                try
                {
                    if (this.IsSourceInitialized)
                    {
                        return this.m_EsgConfigurator.SampleRate_Msps;
                    }
                    return this.m_sampleRate;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    this.Stop();
                    this.configurePairFailed("Failed to communicate with source.");
                }
                return this.m_sampleRate;
            }
            set
            {
                // Clamped to m_rateMin..m_rateMax: with m_rateMax at 10,000,000, a request of
                // 25,000,000 is stored as 10,000,000.
                this.m_sampleRate = Math.Max(this.m_rateMin, value);
                this.m_sampleRate = Math.Min(this.m_rateMax, this.m_sampleRate);
                // Sent only to a real source, followed by ResetSramDcm; in simulated mode only the
                // stored value changes. A failure stops streaming and reverts to simulated mode.
                if (this.IsSourceInitialized && !this.m_isSimMode)
                {
                    try
                    {
                        this.m_EsgConfigurator.SampleRate_Msps = this.m_sampleRate;
                        this.m_hgAccessor.ResetSramDcm();
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        this.Stop();
                        this.configurePairFailed("Failed to communicate with source.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the clamped request without asking the instrument, unlike SampleRate.
        /// </summary>
        public double GetStoredSampleRate()
        {
            return this.m_sampleRate;
        }

        public double Amplitude
        {
            get
            {
                // With no source, or after a failed query that has reverted to simulated mode, the
                // getter returns the fixed value -136.0.
                try
                {
                    if (this.IsSourceInitialized)
                    {
                        return this.m_EsgConfigurator.Amplitude;
                    }
                    Console.WriteLine("Get amplitude was called without a source connected.");
                    return -136.0;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    this.Stop();
                    this.configurePairFailed("Failed to communicate with source.");
                }
                Console.WriteLine("Get amplitude was called without a source connected.");
                return -136.0;
            }
            set
            {
                // Clamped to m_ampMin..m_ampMax, then sent to the source when one is connected.
                this.m_Amplitude = Math.Max(this.m_ampMin, value);
                this.m_Amplitude = Math.Min(this.m_ampMax, this.m_Amplitude);
                if (this.IsSourceInitialized)
                {
                    try
                    {
                        this.m_EsgConfigurator.Amplitude = this.m_Amplitude;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        this.Stop();
                        this.configurePairFailed("Failed to communicate with source.");
                    }
                }
            }
        }

        public double GetStoredAmplitude()
        {
            return this.m_Amplitude;
        }

        public double Frequency
        {
            get
            {
                // With no source, or after a failed query, 0.0 is returned.
                try
                {
                    if (this.IsSourceInitialized)
                    {
                        return this.m_EsgConfigurator.Frequency;
                    }
                    Console.WriteLine("Get frequency was called without a source connected.");
                    return 0.0;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    this.Stop();
                    this.configurePairFailed("Failed to communicate with source.");
                }
                Console.WriteLine("Get frequency was called without a source connected.");
                return 0.0;
            }
            set
            {
                // Clamped to m_freqMin..m_freqMax before being sent.
                this.m_Frequency = Math.Max(this.m_freqMin, value);
                this.m_Frequency = Math.Min(this.m_freqMax, this.m_Frequency);
                if (this.IsSourceInitialized)
                {
                    try
                    {
                        this.m_EsgConfigurator.Frequency = this.m_Frequency;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        this.Stop();
                        this.configurePairFailed("Failed to communicate with source.");
                    }
                }
            }
        }

        public double GetStoredFrequency()
        {
            return this.m_Frequency;
        }

        public string WaveformName
        {
            get
            {
                // Keeps only the last path segment through FileInfo.Name, so a full name ending in
                // \wfm\a.bin gives a.bin.
                if (m_hdd.WaveformFullName == string.Empty)
                {
                    return string.Empty;
                }
                FileInfo fi = new FileInfo(this.WaveformFullName);
                return fi.Name;
            }
        }

        public string WaveformFullName
        {
            get
            {
                if (m_hdd.WaveformFullName == null)
                {
                    return string.Empty;
                }
                return m_hdd.WaveformFullName;
            }
            set
            {
                // The name reaches the disk accessor before the buffer check, so it stays stored
                // even when the exception below is thrown.
                m_hdd.WaveformFullName = value;
                if (m_buffer == null)
                {
                    throw new Exception("PC buffer not created, could not open file.");
                }
                // Only a file with samples is opened, with pages sized to the buffer, and then
                // precharged. A failure shows a message box and clears the name through this same
                // setter.
                if (m_hdd.NumOfSamples > 0)
                {
                    try
                    {
                        m_hdd.openHose(m_buffer.PageSize);
                        this.preloadBuffers();
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.Message, "Error opening file");
                        this.WaveformFullName = string.Empty;
                    }
                }
            }
        }

        public string WaveformPath
        {
            get
            {
                return m_hdd.WaveformPath;
            }
        }

        /// <summary>
        /// Stored in the disk accessor; it also decides whether checkLicense shows its message box.
        /// </summary>
        internal bool IsGuiUsed
        {
            get
            {
                return m_hdd.IsGuiUsed;
            }
            set
            {
                m_hdd.IsGuiUsed = value;
            }
        }

        public bool IsWaveformReady
        {
            get
            {
                // False before the disk accessor exists.
                if (m_hdd == null)
                {
                    return false;
                }
                return m_hdd.IsWaveformSelected();
            }
        }

        public bool IsStreamSimulated
        {
            get
            {
                return this.m_isSimMode;
            }
        }

        public TerminationType LoopType
        {
            get
            {
                return this.m_Control.onWfmEnd;
            }
            // Stop and Stop_arm force one pass, Continuous forces ulong.MaxValue, and any other
            // type keeps the current InternalLoopCount. LoopCount (cust_loops) is not touched, so
            // setting LoopCount 5 and then LoopType Stop plays once but still reports LoopCount 5.
            set
            {
                this.m_Control.onWfmEnd = value;
                if ((TerminationType.Stop == this.m_Control.onWfmEnd) || (TerminationType.Stop_arm == this.m_Control.onWfmEnd))
                {
                    this.InternalLoopCount = 1;
                }
                else if (TerminationType.Continuous == this.m_Control.onWfmEnd)
                {
                    this.InternalLoopCount = ulong.MaxValue;
                }
                // Runs again after InternalLoopCount's own call, so the hardware total follows the
                // new type even when the count did not change.
                this.updateNumberOfSamples();
            }
        }

        /// <summary>
        /// Pass count used for streaming and for the hardware sample total; LoopType and LoopCount
        /// both write it.
        /// </summary>
        internal ulong InternalLoopCount
        {
            get
            {
                return this.m_Control.loops;
            }
            set
            {
                this.m_Control.loops = value;
                this.updateNumberOfSamples();
            }
        }

        /// <summary>
        /// User-facing count kept separately in cust_loops; this value is saved to setup files and
        /// also copied into InternalLoopCount.
        /// </summary>
        public ulong LoopCount
        {
            get
            {
                return this.m_Control.cust_loops;
            }
            set
            {
                this.m_Control.cust_loops = value;
                this.InternalLoopCount = value;
            }
        }

        public LastSample LastSample
        {
            get
            {
                return this.m_Control.lastSampleState;
            }
            set
            {
                this.m_Control.lastSampleState = value;
                // Convert.ToBoolean on the enum is true for any nonzero underlying value.
                m_hgAccessor.ZeroLastSample = Convert.ToBoolean(value);
                Console.WriteLine("ZeroLastSample state: {0:S}", Convert.ToBoolean(value).ToString());
                // Precharges again only when the whole waveform fits in the page pool. With
                // PageSizeSamples of 1,000 the pool holds 17,000 samples, so a 10,000-sample
                // waveform is reloaded and a 20,000-sample one is not.
                if (m_hdd.IsWaveformSelected() && ((((long)m_buffer.PageSizeSamples) * m_numPages)) > this.WaveformDuration)
                {
                    this.preloadBuffers();
                }
            }
        }

        public StartControl TriggerStartSource
        {
            get
            {
                return this.m_Control.startControl;
            }
            set
            {
                this.m_Control.startControl = value;
                // swEnable is true only when the enum's underlying value is zero; the same flag
                // drives both the marker-on-GPIO and the hardware trigger source settings.
                bool swEnable = !Convert.ToBoolean(value);
                m_hgAccessor.MarkerOnGPIO = swEnable;
                m_hgAccessor.HWTriggerSource = swEnable;
            }
        }

        /// <summary>
        /// Each polarity is stored in m_AdvConfig and written to the hardware at once.
        /// configureN5101 copies the stored values into a new session by assigning each property to
        /// itself.
        /// </summary>
        public bool TriggerUnderflowPolarity
        {
            get
            {
                return this.m_AdvConfig.underflowTriggerPolarity;
            }
            set
            {
                this.m_AdvConfig.underflowTriggerPolarity = value;
                m_hgAccessor.HWTriggerUnderFlowPol = value;
            }
        }

        public bool TriggerReadyPolarity
        {
            get
            {
                return this.m_AdvConfig.readyTriggerPolarity;
            }
            set
            {
                this.m_AdvConfig.readyTriggerPolarity = value;
                m_hgAccessor.HWTriggerReadyPol = value;
            }
        }

        public bool TriggerStartPolarity
        {
            get
            {
                return this.m_AdvConfig.startTriggerPolarity;
            }
            set
            {
                this.m_AdvConfig.startTriggerPolarity = value;
                m_hgAccessor.HWTriggerStartPol = value;
            }
        }

        /// <summary>
        /// Length in samples as reported by the disk accessor; 0 makes preloadBuffers return early.
        /// </summary>
        public long WaveformDuration
        {
            get
            {
                return m_hdd.NumOfSamples;
            }
        }

        /// <summary>
        /// Remembers the last pair in a hidden file named latestPair.hdd, resolved against the
        /// process's current directory.
        /// </summary>
        private MercurySourcePairResource LastPairInfo
        {
            get
            {
                MercurySourcePairResource retVal = null;
                FileStream fis = null;
                try
                {
                    FileInfo lastPair = new FileInfo(@"latestPair.hdd");
                    if (!lastPair.Exists)
                    {
                        return null;
                    }
                    // Setting Hidden before opening works here because the file is already known
                    // to exist.
                    lastPair.Attributes = FileAttributes.Hidden;
                    fis = lastPair.Open(FileMode.Open);
                    IFormatter formatter = new BinaryFormatter();
                    // The binder limits what the file may build to string and the pair address
                    // type.
                    formatter.Binder = new FileBinder(typeof(string), typeof(MercurySourcePairAddress));
                    // The file starts with the writer's assembly version string. The address is
                    // read only when that string equals the running assembly's version string;
                    // otherwise the result is null.
                    if (Assembly.GetExecutingAssembly().GetName().Version.ToString().Equals(formatter.Deserialize(fis)))
                    {
                        MercurySourcePairAddress address = (MercurySourcePairAddress)formatter.Deserialize(fis);
                        retVal = new MercurySourcePairResource(address);
                    }
                }
                catch (Exception e)
                {
                    // Any read, version or type failure is logged and treated as no saved pair.
                    retVal = null;
                    Console.WriteLine("Failed to open and load latestPair.hdd");
                    Console.Write(e.Message);
                }
                finally
                {
                    if (fis != null)
                    {
                        fis.Close();
                    }
                }
                return retVal;
            }
            set
            {
                FileInfo lastPair = new FileInfo(@"latestPair.hdd");
                // Clearing deletes the file and switches to simulated mode; storing a pair clears
                // simulated mode before writing.
                if (value == null)
                {
                    if (lastPair.Exists)
                    {
                        lastPair.Delete();
                    }
                    this.m_isSimMode = true;
                }
                else
                {
                    this.m_isSimMode = false;
                    FileStream fos = null;
                    try
                    {
                        // Hidden is set after OpenOrCreate because setting attributes on a file
                        // that does not exist yet would throw. OpenOrCreate does not truncate, but
                        // readers stop after the version and the address, so any longer old tail
                        // is never read.
                        fos = lastPair.Open(FileMode.OpenOrCreate);
                        lastPair.Attributes = FileAttributes.Hidden;
                        String assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        IFormatter formatter = new BinaryFormatter();
                        // Written as version then address, the order that the getter and
                        // SetN5101ASourcePairFile read back.
                        formatter.Serialize(fos, assemblyVersion);
                        formatter.Serialize(fos, value.Address);
                    }
                    catch
                    {
                        // A failed store is only logged; the pair in memory is still used.
                        Console.Write("Failed to store latestPair.hdd");
                    }
                    finally
                    {
                        if (fos != null)
                        {
                            fos.Close();
                        }
                    }
                }
            }
        }

        internal MercurySourcePairResource N5101SourcePair
        {
            get
            {
                return this.m_currentResource;
            }
            // Order matters: the resource is stored, persisted through LastPairInfo (which also
            // sets m_isSimMode), and then configureSourcePair configures or tears down. A null
            // value takes the simulated path, and configurePairFailed ends here with null too.
            set
            {
                Cursor.Current = Cursors.WaitCursor;
                this.m_currentResource = value;
                this.LastPairInfo = value;
                this.configureSourcePair();
                this.OnStatus(" ");
                Cursor.Current = Cursors.Default;
            }
        }

        public HardDiscStreamerResource HwConfig
        {
            get
            {
                if (this.N5101SourcePair == null)
                {
                    return null;
                }
                // Builds a new resource on each call from the pair's hardware address and the
                // source's VISA resource name.
                HardDiscStreamerAddress addr = new HardDiscStreamerAddress(((Resource)this.N5101SourcePair.Mercury).Address, this.N5101SourcePair.MessengerSource.Address.VisaResourceName);
                return new HardDiscStreamerResource(addr);
            }
            set
            {
                if (value == null)
                {
                    this.N5101SourcePair = null;
                }
                else
                {
                    this.N5101SourcePair = value.MercurySourcePair;
                }
            }
        }

        /// <summary>
        /// Loads a pair from a file in the same two-object layout as latestPair.hdd, and marks that
        /// file hidden as a side effect. It returns false when the file is missing or its version
        /// string differs. Read exceptions reach the caller after the stream is closed.
        /// </summary>
        public bool SetN5101ASourcePairFile(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);
            if (!fileInfo.Exists)
            {
                return false;
            }
            fileInfo.Attributes = FileAttributes.Hidden;
            FileStream pairSettingsStream = fileInfo.Open(FileMode.OpenOrCreate);
            bool v = false;
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Binder = new FileBinder(typeof(string), typeof(MercurySourcePairAddress));
                String assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (assemblyVersion.Equals(formatter.Deserialize(pairSettingsStream)))
                {
                    MercurySourcePairAddress address = (MercurySourcePairAddress)formatter.Deserialize(pairSettingsStream);
                    // Assigning the pair also rewrites latestPair.hdd through LastPairInfo, and
                    // then configures the hardware and source.
                    this.m_isSimMode = false;
                    this.N5101SourcePair = new MercurySourcePairResource(address);
                    v = true;
                }
            }
            finally
            {
                pairSettingsStream.Close();
            }
            return v;
        }

        /// <summary>
        /// Returns false without checking in simulated mode. Otherwise it first drops m_rateMax to
        /// m_rateMin, so a failed check leaves no rate range above the minimum.
        /// </summary>
        private bool checkLicense(bool isSilent)
        {
            bool retval = false;
            try
            {
                if (!this.m_isSimMode)
                {
                    if (!isSilent)
                    {
                        this.OnStatus("Validating License...");
                    }
                    BasebandStudioLicenseManager licenseManager = new BasebandStudioLicenseManager();
                    int nullCheck = 0;
                    this.m_rateMax = this.m_rateMin;
                    // Zero from is_feature_licensed is treated as licensed. Both base features
                    // must pass, which allows 1,000,000. Each further feature then raises the cap
                    // one step (5,000,000, 10,000,000, 20,000,000, 40,000,000, 60,000,000,
                    // 80,000,000, 100,000,000), and the chain stops at the first missing one. With
                    // the first two steps licensed but not the third, the cap is 10,000,000
                    // whatever follows.
                    if ((0 == licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-125", "1.0")) && (0 == licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-117", "1.0")))
                    {
                        this.m_rateMax = 1000000.0;
                        retval = true;
                        nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-118", "1.0");
                        if (nullCheck == 0)
                        {
                            this.m_rateMax = 5000000.0;
                            retval = true;
                            nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-119", "1.0");
                            if (nullCheck == 0)
                            {
                                this.m_rateMax = 10000000.0;
                                retval = true;
                                nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-120", "1.0");
                                if (nullCheck == 0)
                                {
                                    this.m_rateMax = 20000000.0;
                                    retval = true;
                                    nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-121", "1.0");
                                    if (nullCheck == 0)
                                    {
                                        this.m_rateMax = 40000000.0;
                                        nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-122", "1.0");
                                        if (nullCheck == 0)
                                        {
                                            this.m_rateMax = 60000000.0;
                                            nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-123", "1.0");
                                            if (nullCheck == 0)
                                            {
                                                this.m_rateMax = 80000000.0;
                                                nullCheck = licenseManager.is_feature_licensed(this.m_hgAccessor.Session.Flash.UtilityArea.BarCode, "N5110A-124", "1.0");
                                                if (nullCheck == 0)
                                                {
                                                    this.m_rateMax = 100000000.0;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Missing base features revert to simulated mode through
                        // configurePairFailed and, when a GUI is used, show a message box.
                        this.configurePairFailed("License invalid");
                        if (this.IsGuiUsed)
                        {
                            MessageBox.Show("Could not find a valid license. Reverting to simulated mode.", "Invalid License File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                    // Reading SampleRate may query the source; assigning it clamps again and
                    // writes the lowered rate back.
                    if (this.SampleRate > this.m_rateMax)
                    {
                        this.SampleRate = this.m_rateMax;
                    }
                }
            }
            catch (Exception)
            {
                // An exception is only logged, and the result reached so far is returned, so an
                // error after the base check still yields true.
                Console.WriteLine("Exception caught in check License!!!");
            }
            return retval;
        }

        /// <summary>
        /// Builds a fresh license manager on each call and returns its list for all features.
        /// </summary>
        public ArrayList GetLicenseInfo()
        {
            BasebandStudioLicenseManager licenseManager = new BasebandStudioLicenseManager();
            return licenseManager.license_info_for_all;
        }

        /// <summary>
        /// Creates both accessors but no buffer or queues. InitDataMembers, or assigning a pair,
        /// has to run before a waveform is chosen, before streaming and before Dispose, because all
        /// of them use those members.
        /// </summary>
        public Streaming(bool usingGui)
        {
            this.m_hgAccessor = new N5110Accessor();
            this.m_hdd = new hddAccessor();
            this.IsGuiUsed = usingGui;
        }

        /// <summary>
        /// Disconnects a real source when the object is collected; this runs on the finalizer
        /// thread.
        /// </summary>
        ~Streaming()
        {
            if (!this.m_isSimMode && (this.m_EsgConfigurator != null))
            {
                this.m_EsgConfigurator.DisconnectEsg();
            }
        }

        /// <summary>
        /// Real mode asks the hardware; simulated mode uses m_isReady, which OnReadyEvent sets and
        /// preloadBuffers clears.
        /// </summary>
        public bool IsReady()
        {
            if (!this.m_isSimMode && (this.m_hgAccessor != null))
            {
                return this.m_hgAccessor.IsReadyToStream();
            }
            return this.m_isReady;
        }

        /// <summary>
        /// Simulated mode uses the static flag that Stream sets and that rundown and cleanup clear.
        /// </summary>
        public bool IsStreaming()
        {
            if (!this.m_isSimMode && (this.m_hgAccessor != null))
            {
                return this.m_hgAccessor.IsStreaming();
            }
            return m_isStreaming;
        }

        /// <summary>
        /// Simulated mode reports the inverse of the streaming flag.
        /// </summary>
        public bool IsComplete()
        {
            if (!this.m_isSimMode && (this.m_hgAccessor != null))
            {
                return this.m_hgAccessor.IsComplete();
            }
            return !m_isStreaming;
        }

        /// <summary>
        /// Always false in simulated mode.
        /// </summary>
        public bool IsUnderFlow()
        {
            return (!this.m_isSimMode && ((this.m_hgAccessor != null) && this.m_hgAccessor.HasUnderFlow()));
        }

        /// <summary>
        /// MarkerConfiguration and the default rate of 1,000,000 must be set before the pair,
        /// because configureSource sends both to the source. The pair comes from latestPair.hdd, so
        /// with no file the object starts in simulated mode. The setters that follow write loop,
        /// last-sample and trigger settings through the hardware accessor.
        /// </summary>
        public void InitDataMembers()
        {
            this.MarkerConfiguration = new MarkerStruct.MarkerConfiguration();
            this.m_streamStats = new statistics();
            this.m_sampleRate = 1000000.0;
            this.m_Control.cust_loops = 1;
            // Can block for seconds, either while the hardware is configured or during
            // configurePairFailed's two 1.5 s pauses.
            this.N5101SourcePair = this.LastPairInfo;
            this.m_isReady = false;
            m_isStreaming = false;
            m_StopSignaled = false;
            this.LoopType = TerminationType.Stop;
            this.InternalLoopCount = 1;
            this.LastSample = LastSample.Zero;
            this.TriggerStartSource = StartControl.SW;
            this.TriggerReadyPolarity = true;
            this.TriggerStartPolarity = true;
            this.TriggerUnderflowPolarity = true;
            this.m_loops = 0;
        }

        /// <summary>
        /// Cancels every pending hardware write, oldest first, then closes the session; disk reads,
        /// the buffer and the source are left alone. m_asrHg must already exist, so createBuf has
        /// to have run.
        /// </summary>
        public void Dispose()
        {
            if ((this.m_hgAccessor.Session != null) && this.m_hgAccessor.Session.IsOpen)
            {
                while (this.m_asrHg.Count > 0)
                {
                    this.m_hgAccessor.Session.CancelStreamToU2((IAsyncResult)this.m_asrHg.Dequeue());
                }
                this.m_hgAccessor.Session.Close();
            }
        }

        /// <summary>
        /// Replaces the buffer; in simulated mode it feeds the simulated accessor with no session.
        /// If the hardware buffer cannot be built, configurePairFailed reverts and rebuilds through
        /// configureSourcePair. This call then still goes on to replace both queues with empty
        /// ones, which drops any results left in them.
        /// </summary>
        internal void createBuf()
        {
            if (this.m_buffer != null)
            {
                this.m_buffer.Dispose();
            }
            if (this.m_isSimMode)
            {
                this.m_buffer = new PCBuffer(m_pgSize, m_numPages, this.m_hdd, this.m_simHose, null);
            }
            else
            {
                try
                {
                    this.m_buffer = new PCBuffer(m_pgSize, m_numPages, this.m_hdd, this.m_hgAccessor, this.m_hgAccessor.Session);
                }
                catch (Exception)
                {
                    this.configurePairFailed("Hardware configuration invalid.");
                }
            }
            this.m_asrHg = new Queue();
            this.m_asrHdd = new Queue();
        }

        /// <summary>
        /// Real setup needs both halves of the pair. The steps run in order, and each failure
        /// returns through configurePairFailed, which re-enters this method with a null pair and
        /// builds the simulated buffer itself. That is why the failure paths return before
        /// createBuf.
        /// </summary>
        private void configureSourcePair()
        {
            if (((this.m_currentResource != null) && (this.m_currentResource.Mercury != null)) && (this.m_currentResource.MessengerSource != null))
            {
                this.OnStatus("Configuring N5101A...");
                this.m_hgResource = this.m_currentResource.Mercury;
                // TimeSpan.Zero means no waiting: a resource held elsewhere fails at once.
                if (!this.m_hgResource.Acquire(TimeSpan.Zero))
                {
                    this.configurePairFailed("Could not aquire the N5101A, it is in use by another process.");
                    return;
                }
                if (!this.configureN5101())
                {
                    this.configurePairFailed("Failed to configure the N5101A hardware.");
                    return;
                }
                // The source is opened by its VISA resource name, and only after the hardware side
                // has succeeded.
                this.m_EsgConfigurator = new EsgConfigurator2(this.m_currentResource.MessengerSource.Address.VisaResourceName);
                if (!this.m_EsgConfigurator.TestConnection())
                {
                    this.configurePairFailed("Could not connect to source.");
                    return;
                }
                try
                {
                    this.OnStatus("Configuring Source...");
                    this.configureSource();
                    // The limits are read after configureSource, so the rate it wrote was clamped
                    // only by the limits already in force.
                    this.m_EsgConfigurator.GetRateMin(ref this.m_rateMin);
                    this.m_EsgConfigurator.GetAmplitudeLimits(ref this.m_ampMin, ref this.m_ampMax);
                    this.m_EsgConfigurator.GetFrequencyLimits(ref this.m_freqMin, ref this.m_freqMax);
                }
                catch (Exception ce)
                {
                    Console.WriteLine(ce.Message);
                    this.configurePairFailed("Failed to configure the source. Check that IOConfig is working properly.");
                    return;
                }
            }
            else
            {
                // Teardown for a null or incomplete pair: the session is closed, the hardware
                // resource released and the source dropped, and a simulated accessor is created.
                this.m_hgAccessor.CloseSession();
                if (this.m_hgResource != null)
                {
                    this.m_hgResource.Release();
                }
                this.m_EsgConfigurator = null;
                this.m_simHose = new simulatedAccessor(m_pgSize);
            }
            // Reached both on success and on the simulated path; the buffer is rebuilt because it
            // is constructed for one accessor and session.
            this.createBuf();
            if (this.IsWaveformReady)
            {
                this.preloadBuffers();
            }
        }

        /// <summary>
        /// Shows each message for 1.5 s, blocking the caller for 3 s in all. It then drops the
        /// pair, which deletes latestPair.hdd and rebuilds everything in simulated mode.
        /// </summary>
        private void configurePairFailed(string reason)
        {
            this.OnStatus(reason);
            Thread.Sleep(1500);
            this.OnStatus("Reverting to simulated mode.");
            Thread.Sleep(1500);
            this.m_isSimMode = true;
            this.N5101SourcePair = null;
        }

        /// <summary>
        /// Closes any open session before creating one from the acquired resource; any exception
        /// shows a message box and returns false.
        /// </summary>
        private bool configureN5101()
        {
            try
            {
                if (this.IsN5101Initialized)
                {
                    this.m_hgAccessor.CloseSession();
                }
                this.m_hgAccessor.Session = this.m_hgResource.CreateSession();
                if (!this.IsN5101Initialized || !this.m_hgAccessor.Session.IsOpen)
                {
                    throw new ApplicationException("Failed to open the N5101A session. (N5101SourcePair)");
                }
                // The license check needs the open session, because it reads the bar code from the
                // flash utility area.
                if (!this.checkLicense(false))
                {
                    this.configurePairFailed("Invalid license, or no license");
                    return false;
                }
                this.OnStatus("Configuring N5101A...");
                // Either loads the image, where a failure shows a message box and returns false,
                // or only resets the gasket.
                if (bLoadImage)
                {
                    if (!this.m_hgAccessor.LoadImage())
                    {
                        MessageBox.Show("N5101A failed to load applications FPGA image.", "Error configuring hardware");
                        return false;
                    }
                }
                else
                {
                    this.m_hgAccessor.ResetGasket();
                }
                // Self-assignment writes the stored polarities into the new session.
                this.TriggerReadyPolarity = this.TriggerReadyPolarity;
                this.TriggerStartPolarity = this.TriggerStartPolarity;
                this.TriggerUnderflowPolarity = this.TriggerUnderflowPolarity;
            }
            catch (Exception ce)
            {
                MessageBox.Show("Exception caught in configureN5101:\n" + ce.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the stored rate and the marker setup in this order. When the source has no
        /// electronic attenuator, the alternate power marker is set to -1 and ConfigureAltPower is
        /// skipped.
        /// </summary>
        private void configureSource()
        {
            if (!this.m_isSimMode && (this.m_EsgConfigurator != null))
            {
                this.m_EsgConfigurator.ConfigureEsg();
                this.m_EsgConfigurator.SampleRate_Msps = this.m_sampleRate;
                this.m_EsgConfigurator.ConfigureMarkers(this.MarkerConfiguration.SFormat);
                this.m_EsgConfigurator.ConfigureAlcHold(this.MarkerConfiguration.GetAlcHold);
                if (this.m_EsgConfigurator.HasElecAtten())
                {
                    this.m_EsgConfigurator.ConfigureAltPower(this.MarkerConfiguration.GetAltPower);
                }
                else
                {
                    this.MarkerConfiguration.AlternatePowerMarker = -1;
                }
                this.m_EsgConfigurator.ConfigureBurstPulse(this.MarkerConfiguration.GetRfBurst);
            }
        }

        /// <summary>
        /// In real mode an open session is required, otherwise it throws. The sandbox is reset both
        /// before and after the sample total, the marker offset and markers 0 to 3 are loaded.
        /// </summary>
        private void resyncN5101A()
        {
            if (!this.m_isSimMode)
            {
                if (!this.IsN5101Initialized || !this.m_hgAccessor.Session.IsOpen)
                {
                    throw new ApplicationException("Failed to open the N5101A session. (resyncN5101A())");
                }
                this.resetSand();
                this.updateNumberOfSamples();
                this.m_hgAccessor.MarkerOffset = this.MarkerConfiguration.Offset;
                this.m_hgAccessor.SetMarker(this.MarkerConfiguration, 0);
                this.m_hgAccessor.SetMarker(this.MarkerConfiguration, 1);
                this.m_hgAccessor.SetMarker(this.MarkerConfiguration, 2);
                this.m_hgAccessor.SetMarker(this.MarkerConfiguration, 3);
                this.resetSand();
            }
        }

        /// <summary>
        /// With no open session only a log line is written, and resyncN5101A applies the total
        /// later. Continuous sets ulong.MaxValue; otherwise it is samples times passes, for example
        /// 2,500 samples and 4 passes give 10,000.
        /// </summary>
        private void updateNumberOfSamples()
        {
            if (!this.IsN5101Initialized || !this.m_hgAccessor.Session.IsOpen)
            {
                Console.WriteLine("updateNumberOfSamples called with no N5101A session.");
            }
            else if (TerminationType.Continuous == this.LoopType)
            {
                this.m_hgAccessor.NumberOfSamples = ulong.MaxValue;
            }
            else
            {
                this.m_hgAccessor.NumberOfSamples = Convert.ToUInt64(m_hdd.NumOfSamples) * this.InternalLoopCount;
            }
        }

        /// <summary>
        /// Resets the pass count and the ready flag first; a waveform of 0 samples returns false
        /// with no ready event. Otherwise the ready event and the Ready status are raised even when
        /// the PC precharge failed, so that failure shows only as error status text.
        /// </summary>
        private bool preloadBuffers()
        {
            this.m_loops = 0;
            this.m_isReady = false;
            if (this.WaveformDuration == 0)
            {
                return false;
            }
            this.OnStatus("Precharging buffers...");
            // Silent license recheck. A failure drops the pair, which builds a simulated buffer
            // and may precharge it through configureSourcePair; the precharge below then runs as
            // well.
            if (!this.m_isSimMode && !this.checkLicense(true))
            {
                this.N5101SourcePair = null;
                Console.WriteLine("Invalid license, reverting to simulated mode");
                this.OnStatus("Invalid license, reverting to simulated mode");
            }
            if (!this.preloadPcBuffers())
            {
                Console.WriteLine("Failed to preload PC buffers!!!!");
                this.OnStatus("ERROR! Failed to precharge PC buffers.");
            }
            this.OnReadyEvent(EventArgs.Empty);
            this.OnStatus("Ready");
            return true;
        }

        /// <summary>
        /// Needs a session, a buffer and at least one filled page. After resync it sends exactly
        /// one page with precharge on and finalizes it before switching precharge off. If pop
        /// starts no transfer, Dequeue on the empty queue throws InvalidOperationException, which
        /// Start catches.
        /// </summary>
        private bool preloadN5101A()
        {
            if ((this.m_hgAccessor.HasSession && (this.m_buffer != null)) && !this.m_buffer.IsBufEmpty())
            {
                this.resyncN5101A();
                this.m_hgAccessor.PrechargeFifoState = true;
                this.pop();
                this.m_iAsyncResult = (IAsyncResult)this.m_asrHg.Dequeue();
                this.m_buffer.finalizePop(ref this.m_iAsyncResult);
                this.m_hgAccessor.PrechargeFifoState = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rewinds the buffer and the disk reader, then reads up to m_numPages - 1 pages one at a
        /// time, finalizing each read before starting the next.
        /// </summary>
        private bool preloadPcBuffers()
        {
            if (this.m_buffer == null)
            {
                return false;
            }
            if (!this.IsWaveformReady)
            {
                return false;
            }
            this.m_buffer.ResetBuffer();
            this.m_hdd.reset();
            ulong loopCount = 0;
            string status = ".";
            for (int i = 0; i < (m_numPages - 1); i++)
            {
                if (!this.push())
                {
                    break;
                }
                this.m_iAsyncResult = (IAsyncResult)this.m_asrHdd.Dequeue();
                // A false from finalizePush counts as the end of one pass. Reaching
                // InternalLoopCount ends the fill early with true, so a loop count of 2 stops at
                // the second false.
                if (!this.m_buffer.finalizePush(ref this.m_iAsyncResult))
                {
                    loopCount++;
                    if (loopCount == this.InternalLoopCount)
                    {
                        return true;
                    }
                    // IsStreamDoneReading can, in real mode, run cleanup and set the stop flag
                    // when the hardware reports completion.
                    if (this.IsStreamDoneReading())
                    {
                        return false;
                    }
                }
                // PadRight widens the dots with the page index: pages 0 and 1 show one dot,
                // because PadRight never shortens, and page 5 shows five.
                this.OnStatus("Precharging PC buffer page " + status.PadRight(i, '.'));
                // A pending Stop ends the fill with false.
                if (m_StopSignaled)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Simulated mode refills the pages from disk here. Real mode queues up to four pages to
        /// the hardware and then starts it only for a software start source, leaving a hardware
        /// start to the trigger.
        /// </summary>
        private void Stream()
        {
            this.OnStatus("Streaming...");
            if (this.m_buffer != null)
            {
                this.m_streamStats.Start();
                this.m_hgAccessor.DumpBits = false;
                if (this.m_isSimMode)
                {
                    this.preloadPcBuffers();
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (!this.IsStreamDoneReading() && !m_StopSignaled)
                        {
                            this.pop();
                        }
                    }
                    if (this.m_Control.startControl == StartControl.SW)
                    {
                        this.m_hgAccessor.Start();
                    }
                }
                // The main loop polls both queues without sleeping. Each completed hardware write
                // is finalized and another one started, and each completed disk read is finalized.
                // Only the oldest entry of each queue is checked, so results are finalized in the
                // order they were started.
                m_isStreaming = true;
                while (!this.IsStreamDoneReading() && !m_StopSignaled)
                {
                    if (this.m_asrHg.Count > 0)
                    {
                        if (((IAsyncResult)this.m_asrHg.Peek()).IsCompleted)
                        {
                            this.m_iAsyncResult = (IAsyncResult)this.m_asrHg.Dequeue();
                            // False from finalizePop marks a finished pass and posts the loop
                            // count.
                            if (!this.m_buffer.finalizePop(ref this.m_iAsyncResult))
                            {
                                this.OnStatus("Streaming... Looped " + this.m_loops.ToString() + " times.");
                            }
                            this.pop();
                        }
                    }
                    else
                    {
                        this.pop();
                    }
                    if (this.m_asrHdd.Count > 0)
                    {
                        if (((IAsyncResult)this.m_asrHdd.Peek()).IsCompleted)
                        {
                            this.m_iAsyncResult = (IAsyncResult)this.m_asrHdd.Dequeue();
                            // A new read starts here only when finalizePush returns false;
                            // otherwise the next one starts once the disk queue has run empty.
                            if (!this.m_buffer.finalizePush(ref this.m_iAsyncResult))
                            {
                                this.push();
                            }
                        }
                    }
                    else
                    {
                        this.push();
                    }
                }
            }
        }

        /// <summary>
        /// Continuous play, and a hardware start with Stop_arm, never finish on their own, only
        /// through Stop. Simulated play ends after one pass. In real mode a completed hardware run
        /// triggers cleanup and sets the shared stop flag, so fullProcess then takes its cleanup
        /// branch, not rundown. Otherwise play ends when m_loops reaches InternalLoopCount.
        /// </summary>
        private bool IsStreamDoneReading()
        {
            if ((TerminationType.Continuous == this.LoopType) || ((this.m_Control.startControl == StartControl.HW) && (this.m_Control.onWfmEnd == TerminationType.Stop_arm)))
            {
                return false;
            }
            if (this.m_isSimMode)
            {
                return (this.m_loops >= 1);
            }
            if (this.IsComplete())
            {
                this.cleanup();
                m_StopSignaled = true;
                return true;
            }
            return (this.m_loops >= this.InternalLoopCount);
        }

        /// <summary>
        /// Finalizes all outstanding disk reads and then all hardware writes, in queue order,
        /// busy-waiting on each head; a Stop ends either wait. In real mode it then polls every 100
        /// ms until the hardware reports completion, raising the underflow event on each poll that
        /// sees one.
        /// </summary>
        private void rundown(bool pldFailed)
        {
            if (this.m_buffer != null)
            {
                while ((this.m_asrHdd.Count > 0) && !m_StopSignaled)
                {
                    if (((IAsyncResult)this.m_asrHdd.Peek()).IsCompleted)
                    {
                        this.m_iAsyncResult = (IAsyncResult)this.m_asrHdd.Dequeue();
                        this.m_buffer.finalizePush(ref this.m_iAsyncResult);
                    }
                }
                while ((this.m_asrHg.Count > 0) && !m_StopSignaled)
                {
                    if (((IAsyncResult)this.m_asrHg.Peek()).IsCompleted)
                    {
                        this.m_iAsyncResult = (IAsyncResult)this.m_asrHg.Dequeue();
                        if (!this.m_buffer.finalizePop(ref this.m_iAsyncResult))
                        {
                            this.OnStatus("Streaming... Looped " + this.m_loops.ToString() + " times.");
                        }
                    }
                }
                if (m_StopSignaled)
                {
                    this.cleanup();
                }
                else if (!this.m_isSimMode)
                {
                    while (!this.m_hgAccessor.IsComplete() && !m_StopSignaled)
                    {
                        Thread.Sleep(100);
                        if (this.IsUnderFlow())
                        {
                            this.OnUnderflowEvent(EventArgs.Empty);
                        }
                    }
                    // cleanup runs only after a stop, or if the hardware still has not completed.
                    if (m_StopSignaled || !this.m_hgAccessor.IsComplete())
                    {
                        this.cleanup();
                    }
                }
                this.m_streamStats.Stop();
                m_isStreaming = false;
                // Statistics are recorded only in simulated mode, with samples sent estimated as
                // samples times passes.
                if (this.m_isSimMode)
                {
                    this.m_streamStats.loops = this.m_loops;
                    this.m_streamStats.hadUnderflow = this.IsUnderFlow();
                    this.m_streamStats.StreamComplete(this.WaveformName, Convert.ToInt64(this.N5101ASamplesSent));
                }
                this.OnStatus("Done Streaming.");
            }
        }

        /// <summary>
        /// Sets DumpBits and restarts the hardware, calling Start again on each pass while queued
        /// writes drain, then drains pending disk reads. Both loops wait on the oldest result with
        /// no timeout, and the hardware accessor is used in simulated mode as well.
        /// </summary>
        private void cleanup()
        {
            this.m_hgAccessor.DumpBits = true;
            this.m_hgAccessor.Start();
            while (this.m_asrHg.Count > 0)
            {
                this.m_hgAccessor.Start();
                if (((IAsyncResult)this.m_asrHg.Peek()).IsCompleted)
                {
                    this.m_iAsyncResult = (IAsyncResult)this.m_asrHg.Dequeue();
                    this.m_buffer.finalizePop(ref this.m_iAsyncResult);
                }
            }
            while (this.m_asrHdd.Count > 0)
            {
                if (((IAsyncResult)this.m_asrHdd.Peek()).IsCompleted)
                {
                    this.m_iAsyncResult = (IAsyncResult)this.m_asrHdd.Dequeue();
                    this.m_buffer.finalizePush(ref this.m_iAsyncResult);
                }
            }
            this.resetSand();
            m_isStreaming = false;
            this.m_hgAccessor.IsTestRun = false;
        }

        private void resetSand()
        {
            this.m_hgAccessor.ResetSandbox();
        }

        private void resetGasket()
        {
            this.m_hgAccessor.ResetGasket();
        }

        /// <summary>
        /// Whole run, on the streaming thread unless bSingleThread is set. Afterwards it clears the
        /// pass count and the stop flag and precharges again, so the next Start can go at once. It
        /// then raises underflow, if the hardware still reports one, and completed, and sets the
        /// start source back to SW.
        /// </summary>
        private void fullProcess()
        {
            try
            {
                if (!m_StopSignaled)
                {
                    this.Stream();
                }
                if (!m_StopSignaled)
                {
                    this.rundown(true);
                }
                else
                {
                    this.cleanup();
                }
                this.resetSand();
                this.m_loops = 0;
                m_StopSignaled = false;
                this.preloadBuffers();
                if (this.IsUnderFlow())
                {
                    this.OnUnderflowEvent(EventArgs.Empty);
                }
                this.OnCompletedEvent(EventArgs.Empty);
                this.TriggerStartSource = StartControl.SW;
                this.OnStatus(" ");
                // Only the thread recorded in m_thread clears it, so a newer worker started by a
                // later Start is kept.
                if (!bSingleThread && (this.m_thread == Thread.CurrentThread))
                {
                    this.m_thread = null;
                }
            }
            catch (Exception ex)
            {
                // Exceptions on the streaming thread are shown in message boxes captioned with the
                // thread name, not passed on.
                MessageBox.Show(ex.ToString(), Thread.CurrentThread.Name);
                MessageBox.Show(ex.StackTrace, ex.Source);
            }
        }

        /// <summary>
        /// Closes the hardware session and the disk stream with no checks on either.
        /// </summary>
        internal void close()
        {
            this.m_hgAccessor.Session.Close();
            this.m_hdd.closeStream();
        }

        /// <summary>
        /// Returns the hardware accessor's status strings, or null when there is no accessor.
        /// </summary>
        private string[] Status()
        {
            string[] status;
            if (this.m_hgAccessor != null)
            {
                status = this.m_hgAccessor.Status();
            }
            else
            {
                status = null;
            }
            return status;
        }

        /// <summary>
        /// StartSample and ZeroDetect are built on Periodic and RangeDetect: the helper records and
        /// sends its own type, and this call then overwrites it. StartSample sets period
        /// ulong.MaxValue, start 1 and width 1, and the marker ends as StartSample. StopSample
        /// changes nothing but still sends the marker. A send failure reverts to simulated mode and
        /// returns false.
        /// </summary>
        public bool SetMarkerType(int Mkr, MarkerType type)
        {
            switch (type)
            {
                case MarkerType.StartSample:
                {
                    this.SetMarkerPulse(Mkr, ulong.MaxValue, 1, 1);
                    this.MarkerConfiguration.Mkr[Mkr] = Convert.ToInt16(type);
                    break;
                }
                case MarkerType.ZeroDetect:
                {
                    this.SetMarkerRange(Mkr, RangeSrc.Power, RangeRelationship.Equal, 0.0, 0.0);
                    this.MarkerConfiguration.Mkr[Mkr] = Convert.ToInt16(type);
                    break;
                }
                case MarkerType.StopSample:
                {
                    break;
                }
                default:
                {
                    this.MarkerConfiguration.Mkr[Mkr] = Convert.ToInt16(type);
                    break;
                }
            }
            try
            {
                if (this.IsN5101Initialized)
                {
                    this.m_hgAccessor.SetMarker(this.MarkerConfiguration, Mkr);
                }
                if (this.IsSourceInitialized)
                {
                    this.m_EsgConfigurator.ConfigureMarkers(Mkr);
                }
            }
            catch (Exception ce)
            {
                Console.WriteLine(ce.Message);
                this.Stop();
                this.configurePairFailed("Failed to communicate with source.");
                return false;
            }
            return true;
        }

        public void SetMarkerInvert(int markerNumber, bool isInverted)
        {
            this.MarkerConfiguration.InverseMkr[markerNumber] = isInverted;
        }

        /// <summary>
        /// One-sample pulse at sampNum with period ulong.MaxValue, then type SpecificSample; only
        /// the second call's result is returned.
        /// </summary>
        public bool SetMarkerSpecific(int Mkr, ulong sampNum)
        {
            this.SetMarkerPulse(Mkr, ulong.MaxValue, sampNum, 1);
            return this.SetMarkerType(Mkr, MarkerType.SpecificSample);
        }

        /// <summary>
        /// An index beyond Pulse_period returns false before anything is stored.
        /// </summary>
        public bool SetMarkerPulse(int Mkr, ulong period, ulong startSample, ulong pulseWidth)
        {
            if (Mkr >= this.MarkerConfiguration.Pulse_period.Length)
            {
                return false;
            }
            this.MarkerConfiguration.Pulse_period[Mkr] = period;
            this.MarkerConfiguration.Pulse_width[Mkr] = pulseWidth;
            this.MarkerConfiguration.Pulse_start[Mkr] = startSample;
            return this.SetMarkerType(Mkr, MarkerType.Periodic);
        }

        /// <summary>
        /// val1 is stored in Greater and val2 in Less, then the marker becomes RangeDetect and is
        /// sent.
        /// </summary>
        public bool SetMarkerRange(int Mkr, RangeSrc src, RangeRelationship rela, double val1, double val2)
        {
            this.MarkerConfiguration.DynamicSrc[Mkr] = Convert.ToInt16(src);
            this.MarkerConfiguration.DynamicType[Mkr] = Convert.ToInt16(rela);
            this.MarkerConfiguration.Greater[Mkr] = val1;
            this.MarkerConfiguration.Less[Mkr] = val2;
            return this.SetMarkerType(Mkr, MarkerType.RangeDetect);
        }

        /// <summary>
        /// Records the function's on/off flag and its marker number, and sends them only to a real,
        /// connected source. A type outside the three cases changes nothing and returns true.
        /// </summary>
        public bool SetMarkerSpecFunc(int Mkr, MarkerSpecFunc type, bool active)
        {
            try
            {
                switch (type)
                {
                    case MarkerSpecFunc.ALCHold:
                    {
                        this.MarkerConfiguration.IsAlcHold = active;
                        this.MarkerConfiguration.AlcHoldMarker = Mkr;
                        if (!this.m_isSimMode && this.IsSourceInitialized)
                        {
                            this.m_EsgConfigurator.ConfigureAlcHold(this.MarkerConfiguration.GetAlcHold);
                        }
                        break;
                    }
                    case MarkerSpecFunc.RFBlanking:
                    {
                        this.MarkerConfiguration.IsRfBurst = active;
                        this.MarkerConfiguration.RfBurstMarker = Mkr;
                        if (!this.m_isSimMode && this.IsSourceInitialized)
                        {
                            this.m_EsgConfigurator.ConfigureBurstPulse(this.MarkerConfiguration.GetRfBurst);
                        }
                        break;
                    }
                    case MarkerSpecFunc.AltAmp:
                    {
                        this.MarkerConfiguration.IsAlternatePower = active;
                        this.MarkerConfiguration.AlternatePowerMarker = Mkr;
                        if (!this.m_isSimMode && this.IsSourceInitialized)
                        {
                            this.m_EsgConfigurator.ConfigureAltPower(this.MarkerConfiguration.GetAltPower);
                        }
                        break;
                    }
                }
            }
            catch (Exception ce)
            {
                Console.WriteLine(ce.Message);
                this.Stop();
                this.configurePairFailed("Failed to communicate with source.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 when started, or when finished in single-thread mode. Failure codes are -100
        /// (DCM not locked), -101 (source not configured, or any exception), -300 (no waveform) and
        /// -200 (hardware precharge failed). Simulated mode skips the checks and the hardware
        /// precharge.
        /// </summary>
        public int Start()
        {
            try
            {
                // Clears a stop left set by an earlier Stop that had no worker to join.
                m_StopSignaled = false;
                if (!this.m_isSimMode)
                {
                    if (!this.m_hgAccessor.IsDCMLocked)
                    {
                        return -100;
                    }
                    if (!this.m_EsgConfigurator.IsSourceConfigured())
                    {
                        return -101;
                    }
                    if (!this.IsWaveformReady)
                    {
                        return -300;
                    }
                }
                if (!this.m_isSimMode && !this.preloadN5101A())
                {
                    Console.WriteLine("Failed N5101A buffer preload!!!!");
                    return -200;
                }
                if (bSingleThread)
                {
                    this.fullProcess();
                }
                else
                {
                    // The worker is named so that fullProcess's error boxes carry the name as
                    // caption.
                    ThreadStart fullProcessStart = new ThreadStart(this.fullProcess);
                    this.m_thread = new Thread(fullProcessStart);
                    this.m_thread.Name = "Streaming thread";
                    this.m_thread.Start();
                }
            }
            catch (Exception ce)
            {
                Console.WriteLine(ce.Message);
                this.Stop();
                this.configurePairFailed("Failed to communicate with source.");
                return -101;
            }
            return 0;
        }

        /// <summary>
        /// Sets the shared flag, and repeated calls return true while it stays set. With a live
        /// worker it waits up to 15 s. On timeout it reverts to simulated mode, forgets the thread
        /// and returns false; on success it clears the flag again. Without a live worker the flag
        /// stays set until the next Start.
        /// </summary>
        public bool Stop()
        {
            if (m_StopSignaled)
            {
                return true;
            }
            m_StopSignaled = true;
            Thread thread = this.m_thread;
            if ((!bSingleThread && (thread != null)) && thread.IsAlive)
            {
                if (!thread.Join(15000))
                {
                    this.configurePairFailed("An error occured while attemping to stop.");
                    this.m_thread = null;
                    return false;
                }
                m_StopSignaled = false;
            }
            return true;
        }

        /// <summary>
        /// Statistics exist only for simulated runs, so nothing is shown in real mode.
        /// </summary>
        public void ShowStatsDlg()
        {
            if (this.m_isSimMode)
            {
                this.m_streamStats.Show();
            }
        }

        /// <summary>
        /// A missing file returns false. Any failure while settings are applied is logged and
        /// returns false, but settings applied before it stay in effect. deserialize closes the
        /// stream itself, and closing it again in finally is harmless.
        /// </summary>
        public bool OpenFile(string filename)
        {
            bool v = false;
            FileInfo fileInfo = new FileInfo(filename);
            if (!fileInfo.Exists)
            {
                return v;
            }
            Stream fs = null;
            try
            {
                fs = fileInfo.Open(FileMode.Open);
                if (fs != null)
                {
                    this.deserialize(fs);
                    v = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to open file {0:S}", filename);
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return v;
        }

        /// <summary>
        /// OpenOrCreate does not truncate, so writing over a longer file leaves its old bytes after
        /// the new data; deserialize reads only the thirteen values written, so those bytes are
        /// never read.
        /// </summary>
        public bool SaveFile(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);
            Stream fs = fileInfo.Open(FileMode.OpenOrCreate);
            if (fs == null)
            {
                return false;
            }
            bool saved = this.serialize(fs);
            fs.Close();
            return saved;
        }

        /// <summary>
        /// Loads the setup embedded in the assembly through the same deserialize path, so it also
        /// opens its waveform and sends the settings to the instruments.
        /// </summary>
        public void NewFile()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourcename = "Agilent.BasebandStudio.N5110A.Resources.defaultSetup.bss";
            Stream fs = assembly.GetManifestResourceStream(resourcename);
            if (fs == null)
            {
                throw new Exception("failed to open default configuration.");
            }
            this.deserialize(fs);
        }

        /// <summary>
        /// Writes thirteen values in a fixed order that deserialize reads back one for one, so both
        /// orders must change together. SampleRate, Amplitude and Frequency are read live from a
        /// connected source. The last value is always false, so a file saved here never clears the
        /// hardware pair on load. Only SerializationException becomes false.
        /// </summary>
        private bool serialize(Stream s)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(s, this.WaveformFullName);
                formatter.Serialize(s, this.SampleRate);
                formatter.Serialize(s, this.Amplitude);
                formatter.Serialize(s, this.Frequency);
                formatter.Serialize(s, this.TriggerStartSource);
                formatter.Serialize(s, this.LoopType);
                formatter.Serialize(s, this.LoopCount);
                formatter.Serialize(s, this.LastSample);
                formatter.Serialize(s, this.MarkerConfiguration);
                formatter.Serialize(s, this.TriggerReadyPolarity);
                formatter.Serialize(s, this.TriggerStartPolarity);
                formatter.Serialize(s, this.TriggerUnderflowPolarity);
                formatter.Serialize(s, false);
            }
            catch (SerializationException ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each value goes through its property setter, so clamping, opening the file, precharging
        /// and hardware writes all happen during loading, and a failure part way through leaves the
        /// earlier settings applied.
        /// </summary>
        private void deserialize(Stream s)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                // The binder lists the types a setup file may hold; any other type in the stream
                // throws SerializationException.
                formatter.Binder = new FileBinder(typeof(string), typeof(double), typeof(StartControl), typeof(TerminationType), typeof(ulong), typeof(LastSample), typeof(MarkerStruct.MarkerConfiguration), typeof(bool));
                this.WaveformFullName = (string)formatter.Deserialize(s);
                this.SampleRate = (double)formatter.Deserialize(s);
                this.Amplitude = (double)formatter.Deserialize(s);
                this.Frequency = (double)formatter.Deserialize(s);
                this.TriggerStartSource = (StartControl)formatter.Deserialize(s);
                this.LoopType = (TerminationType)formatter.Deserialize(s);
                this.LoopCount = (ulong)formatter.Deserialize(s);
                this.LastSample = (LastSample)formatter.Deserialize(s);
                this.MarkerConfiguration = (MarkerStruct.MarkerConfiguration)formatter.Deserialize(s);
                this.TriggerReadyPolarity = (bool)formatter.Deserialize(s);
                this.TriggerStartPolarity = (bool)formatter.Deserialize(s);
                this.TriggerUnderflowPolarity = (bool)formatter.Deserialize(s);
                // A true final flag drops the pair and switches to simulated mode.
                if ((bool)formatter.Deserialize(s))
                {
                    this.HwConfig = null;
                }
                s.Close();
            }
            catch (SerializationException ex)
            {
                Console.WriteLine(ex.Message);
                // Logged, then rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Lets a setup or pair file build only the types that it is written with.
        /// </summary>
        private class FileBinder : SerializationBinder
        {
            /// <summary>
            /// Types this binder accepts, matched by full name.
            /// </summary>
            private Type[] m_types;

            internal FileBinder(params Type[] types)
            {
                this.m_types = types;
            }

            /// <summary>
            /// The assembly name is ignored; the first listed type whose FullName equals typeName
            /// is returned.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in this.m_types)
                {
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }
                throw new SerializationException("The file holds a " + typeName + ", which it is not written with.");
            }
        }
    }
}
