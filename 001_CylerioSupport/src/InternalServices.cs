/*
 * Provides the shared runtime for a desktop product: persisted key/value settings, the debug log,
 * update checks, license activation, trial counting and crash handling. CylerioApplication keeps
 * one ViewState dictionary, loaded lazily from Settings\ViewState.bin under LocalPath. Every
 * SetState leaves a marker in a queue, and a background worker rewrites the whole file, so bursts
 * of changes are coalesced. Start must run after Product, CurrentVersion and the related
 * properties are set, and Unload writes pending state and closes the log. Update and activation
 * checks complete asynchronously and reach the user through Notify and NotifyAsk, which marshal
 * onto the MainWindow dispatcher.
 */
using Cylerio.Support.api;
using NORROREX.Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Cylerio.Support
{
    /// <summary>
    /// Holds the persisted settings as a string-keyed dictionary of arbitrary objects; every stored
    /// value must itself be serializable by BinaryFormatter, or Serialize throws when the settings
    /// are written.
    /// </summary>
    [Serializable]
    public class ViewState
    {
        /// <summary>
        /// Shared by every instance and by both Serialize and Deserialize, so a file written with
        /// one setting can only be read back with the same setting.
        /// </summary>
        private static bool _useCompression = true;

        public static bool UseCompression
        {
            get { return ViewState._useCompression; }
            set { ViewState._useCompression = value; }
        }

        /// <summary>
        /// CylerioApplication locks the owning ViewState object, not this dictionary, when it
        /// changes entries or saves them.
        /// </summary>
        private Dictionary<String, Object> state;

        public Dictionary<String, Object> State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// Flat on-disk form: the dictionary is split into parallel arrays where Keys[i] pairs with
        /// Values[i].
        /// </summary>
        [Serializable]
        public class SData
        {
            private String[] keys;

            public String[] Keys
            {
                get { return keys; }
                set { keys = value; }
            }

            private Object[] values;

            public Object[] Values
            {
                get { return values; }
                set { values = value; }
            }
        }


        public ViewState()
        {
            State = new Dictionary<string, object>();
        }

        /// <summary>
        /// Snapshots the dictionary into an SData and writes it with BinaryFormatter, optionally
        /// through a DeflateStream. Closing the outer stream flushes the compressed data, and a
        /// DeflateStream closes the stream it wraps by default, so the caller's stream is closed on
        /// return.
        /// </summary>
        public static void Serialize(System.IO.Stream writer, ViewState state)
        {
            System.IO.Stream underlyingStream = (UseCompression) ? new System.IO.Compression.DeflateStream(writer, System.IO.Compression.CompressionMode.Compress) : writer;

            BinaryFormatter b = new BinaryFormatter();
            // Simple assembly style records types without the full assembly version, so state
            // written by one build can be read by another.
            b.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            SData sdata = new SData();
            
            int j = 0;
            // This lock matches the one SetState and ProcessWriteQueue take, so the arrays are
            // filled from one consistent view; the lock is reentrant for a caller that already
            // holds it.
            lock (state)
            {
                sdata.Keys = new string[state.State.Count];
                sdata.Values = new object[state.State.Count];

                foreach (String key in state.State.Keys)
                {
                    sdata.Keys[j] = key;
                    sdata.Values[j] = state.State[key];
                    j++;
                }
            }
            
            b.Serialize(underlyingStream, sdata);
            underlyingStream.Close();
        }

        /// <summary>
        /// Reverses Serialize: it inflates the stream if compression is on, reads one SData and
        /// rebuilds a fresh dictionary from the paired arrays. Read failures propagate to the
        /// caller, and a duplicate key makes Add throw.
        /// </summary>
        public static ViewState Deserialize(System.IO.Stream reader)
        {
            System.IO.Stream underlyingStream = (UseCompression) ? new System.IO.Compression.DeflateStream(reader, System.IO.Compression.CompressionMode.Decompress) : reader;

            ViewState vstate = new ViewState();
            BinaryFormatter b = new BinaryFormatter();
            b.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            SData sdata = (SData)b.Deserialize(underlyingStream);
            underlyingStream.Close();

            int j = 0;
            // Values are paired with keys by position, so a Values array shorter than Keys throws
            // an index exception.
            foreach (String key in sdata.Keys)
            {
                vstate.State.Add(key, sdata.Values[j]);
                j++;
            }

            return vstate;
        }
    }

    /// <summary>
    /// Update description exchanged as XML: release date, version string, release notes and
    /// download URL, read and written by XmlSerializer through the four public properties.
    /// </summary>
    [XmlInclude(typeof(Version))]
    [Serializable()]
    public class Update
    {
        private DateTime _ReleaseDate;

        public DateTime ReleaseDate
        {
            get { return _ReleaseDate; }
            set { _ReleaseDate = value; }
        }
        private string _Version;

        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
        private string _ReleaseNotes;

        public string ReleaseNotes
        {
            get { return _ReleaseNotes; }
            set { _ReleaseNotes = value; }
        }
        private string _URL;

        public string URL
        {
            get { return _URL; }
            set { _URL = value; }
        }

        public static Update Deserialize(System.IO.Stream s)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Update));
            return (Update)serializer.Deserialize(s);
        }

        public void Serialize(System.IO.Stream s)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Update));
            serializer.Serialize(s, this);
        }
    }


    public class CylerioApplication
    {
        /// <summary>
        /// Signature for running message boxes on the UI thread; the array carries the message in
        /// and, for NotifyAsk, the answer back.
        /// </summary>
        delegate void NotifyRoutine(object[] p);

        /// <summary>
        /// Pending-save markers. Only their count matters, because ProcessWriteQueue writes the
        /// whole state once for however many markers have piled up.
        /// </summary>
        private Queue<String> writeQueue;
        /// <summary>
        /// Null until the first GetState or SetState loads it from disk.
        /// </summary>
        private ViewState state;
        /// <summary>
        /// Opened by Start; WriteLog drops messages while it is null or closed.
        /// </summary>
        private System.IO.StreamWriter log;

        public CylerioApplication()
        {
            IncludeVersionInAppPath = false;

            writeQueue = new Queue<String>();
            state = null;
        }

        /// <summary>
        /// Any stored LicenseData other than "0" counts as activated. On a fresh install, reading
        /// it stores the "0" default as a side effect of GetState.
        /// </summary>
        public bool IsActivated { get { return GetState("LicenseData", "0").ToString() != "0"; } }

        /// <summary>
        /// Starts an asynchronous download of the update XML named after ProductNamespace. The
        /// verbose flag travels as the download's user state, so the completion handler knows
        /// whether to report "no update" and errors to the user.
        /// </summary>
        public void CheckUpdates(bool verboseNotification)
        {           
            WriteLog("*Inside update check");

            WebClient wc = new WebClient();
            wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler(wc_DownloadStringCompleted);
            wc.DownloadStringAsync(new Uri(@"https://www.vendor.example/update/" + ProductNamespace + @".xml", UriKind.Absolute), verboseNotification);
        }

        /// <summary>
        /// A silent check prompts only for a release dated after the stored UpdateIgnoreDate that
        /// is also newer than CurrentVersion; a verbose check skips the date filter. A cancelled or
        /// empty download with no error does nothing.
        /// </summary>
        void wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null && e.Result != null && e.Result.Length>0)
            {
                WriteLog("*Download of update XML is complete");
                                
                try 
                {
                    TextReader r = new System.IO.StringReader(e.Result);

                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Update));
                    Update up = (Update)serializer.Deserialize(r);

                    WriteLog("*Found update with release date " + up.ReleaseDate.ToShortDateString());
                    DateTime binDate = AssemblyUtils.RetrieveLinkerTimestamp(AssemblyPath);
                    // With DateTime.MinValue as the default, the first check accepts any release
                    // date; the cast expects the stored value to be a DateTime.
                    DateTime ignoreDate = (DateTime)GetState("UpdateIgnoreDate", DateTime.MinValue);
                    if (up.ReleaseDate > ignoreDate || (bool)e.UserState)
                    {
                        if (new Version(up.Version) > CurrentVersion)
                        {
                            // Recorded before asking, so later silent checks skip this release
                            // whatever the user answers.
                            SetState("UpdateIgnoreDate", up.ReleaseDate);                        
                            if (NotifyAsk("An update is available for download." + Environment.NewLine + Environment.NewLine + up.ReleaseDate.ToShortDateString() + Environment.NewLine + "Version: " + up.Version + Environment.NewLine + Environment.NewLine + up.ReleaseNotes + Environment.NewLine + Environment.NewLine + "Would you like to download it now?"))
                            {
                                Uri downloadUri;
                                // Only an absolute http or https address is handed to
                                // ProcessLaunch.Web; anything else is only logged.
                                if (Uri.TryCreate(up.URL, UriKind.Absolute, out downloadUri) &&
                                    (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                                {
                                    ProcessLaunch.Web(up.URL);
                                }
                                else
                                {
                                    WriteLog("*Update URL is not a web address: " + up.URL);
                                }
                            }
                        }
                        else if ((bool)e.UserState)
                        {
                            Notify("No updates are currently available.");
                        }
                    }
                }
                catch (Exception x)
                {
                    if ((bool)e.UserState)
                    {
                        Notify("An error occurred while checking for updates: " + x.Message);
                    }
                    WriteLog(x.ToString());
                }
            }
            else if (e.Error != null)
            {
                // A failed download is always logged but shown only for a verbose check.
                if ((bool)e.UserState)
                {
                    Notify("An error occurred while checking for updates: " + e.Error.Message);
                }
                WriteLog(e.Error.ToString());
            }
        }


        /// <summary>
        /// Runs CheckUpdates on a worker thread. CheckUpdates only starts the download, so results
        /// arrive later through the completion handler, and exceptions thrown while starting are
        /// logged.
        /// </summary>
        public void BackgroundCheckUpdates()
        {
            BackgroundWorker bwUpdates = new BackgroundWorker();
            bwUpdates.DoWork += new DoWorkEventHandler(bwUpdates_DoWork);
            bwUpdates.RunWorkerAsync();
        }

        void bwUpdates_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                CheckUpdates(false);
            }
            catch (Exception x)
            {
                WriteLog(x.ToString());
            }
        }

        /// <summary>
        /// Same pattern as BackgroundCheckUpdates, applied to CheckActivation.
        /// </summary>
        public void BackgroundCheckActivation()
        {
            BackgroundWorker bwActivation = new BackgroundWorker();
            bwActivation.DoWork += new DoWorkEventHandler(bwActivation_DoWork);
            bwActivation.RunWorkerAsync();
        }

        void bwActivation_DoWork(object sender, DoWorkEventArgs e)
        {
            try 
            {
                CheckActivation();
            }
            catch (Exception x)
            {
                WriteLog(x.ToString());
            }
        }

        /// <summary>
        /// Does nothing unless activated. Otherwise it sends the stored LicenseData, parsed as a
        /// long, to the IsOrderValid web method; api_IsOrderValidCompleted handles the answer.
        /// </summary>
        public void CheckActivation()
        {
            if (!IsActivated)
                return;

            Cylerio.Support.api.CheckActivation api = new Cylerio.Support.api.CheckActivation();
            api.IsOrderValidCompleted += new IsOrderValidCompletedEventHandler(api_IsOrderValidCompleted);
            api.IsOrderValidAsync(long.Parse(GetState("LicenseData", "0").ToString()));
        }

        /// <summary>
        /// Only an explicit false result deactivates. A cancelled call or a transport error leaves
        /// the license alone, and an error is only logged as inconclusive.
        /// </summary>
        void api_IsOrderValidCompleted(object sender, Cylerio.Support.api.IsOrderValidCompletedEventArgs e)
        {
            try 
            {
                WriteLog("*Activation check response received");
                if (!e.Cancelled && e.Error == null)
                {
                    if (!e.Result)
                    {
                        WriteLog("*Activation check failed");

                        Deactivate();

                        // Overwrites the zero Deactivate just stored so that three trial runs
                        // remain: with TrialTotalRuns 30 the stored count becomes "27" and
                        // TrialRunsRemaining returns 3.
                        SetState("TrialRuns", (TrialTotalRuns - 3).ToString());

                        Notify(string.Format("We have detected that you are probably running an illegitimate copy of {0}. {0} will shut down and deactivate.", Product));

                        // Asks the main window to close rather than ending the process outright.
                        System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
                    }
                 }
                if (e.Error != null)
                {
                    WriteLog("*Activation check inconclusive: " + e.Error.ToString());
                }

                WriteLog("*Activation check ends");
            }
            catch (Exception x)
            {
                WriteLog(x.ToString());
            }
        }

        /// <summary>
        /// Clears the license and resets the trial counter and both expiry-warning flags; each
        /// SetState schedules its own save.
        /// </summary>
        public void Deactivate()
        {
            SetState("LicenseData", "0");
            SetState("TrialRuns", "0");
            SetState("ExpiryWarning", false);
            SetState("ExpiryDireWarning", false);
        }

        /// <summary>
        /// Returns null on success or a message for the user. The Base64 key passes through
        /// Encryption.Decrypt twice, the second time with ProductNamespace. The result must start
        /// with three fixed marker bytes, followed by a 16-bit day count at offset 3 and a 64-bit
        /// check number at offset 5, so at least 13 bytes. Bad Base64 and CryptographicException
        /// both map to "Incorrect key.".
        /// </summary>
        public String Activate(string key)
        {
            try
            {
                if (key == null || key.Length <= 0)
                    return "Please enter a serial number.";
                
                byte[] data = Convert.FromBase64String(key);
          
                byte[] step1 = Encryption.Decrypt("", data);
                byte[] step2 = Encryption.Decrypt(ProductNamespace, step1);


                if (step2[0] != (byte)'X' || step2[1] != (byte)'*' || step2[2] != 'q')                
                    return "Incorrect key.";

                short daysSince2010 = System.BitConverter.ToInt16(step2, 3);
                long check = System.BitConverter.ToInt64(step2, 5);

                DateTime binDate = AssemblyUtils.RetrieveLinkerTimestamp(AssemblyPath);
                // Expiry is the fixed base date plus the day count, so a count of 30 gives the
                // base date plus 30 days.
                DateTime licExpiryDate = new DateTime(2010, 1, 1).AddDays(daysSince2010);

         
                // Expiry is compared with the timestamp retrieved for AssemblyPath, not the
                // current date, so this build accepts a key whose expiry is not earlier than that
                // timestamp.
                if (licExpiryDate < binDate)
                {
                    return "Key is valid but expired on " + licExpiryDate.ToShortDateString() + ". You can renew your license at www.vendor.example.";
                }
                

                // The check number becomes LicenseData, which makes IsActivated true unless the
                // number is zero, and CheckActivation later sends this value to the server.
                SetState("LicenseData", check.ToString());
                SetState("LicenseExpiry", licExpiryDate);
                SetState("ExpiryWarning", false);
                SetState("ExpiryDireWarning", false);
                
                return null;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return "Incorrect key.";
            }
            catch (System.FormatException)
            {
                return "Incorrect key.";
            }
        }

        /// <summary>
        /// Runs threadProc on the calling thread with p as its arguments. If it throws, the
        /// exception is rethrown from a delegate invoked on appDispatcher, so it surfaces on the UI
        /// thread. DynamicInvoke wraps the error in TargetInvocationException, and that wrapper is
        /// what gets rethrown.
        /// </summary>
        public static void ForwardThreadExceptions(System.Windows.Threading.Dispatcher appDispatcher, Delegate threadProc, params object[] p)
        {
            try
            {
                threadProc.DynamicInvoke(p);
            }
            catch (Exception x)
            {
                appDispatcher.Invoke(DispatcherPriority.Normal, new Action<String>((s) => { throw x; }), "");
            }
        }

        /// <summary>
        /// Logs the exception when an app is given, otherwise shows it directly, then passes the
        /// log path to ProcessLaunch.Start, shows a final notice and kills the process. AutoFlush
        /// keeps the logged lines on disk even though Unload never runs. Without an app, the path
        /// is a bare Debug.txt relative to the current directory.
        /// </summary>
        public static void HandleException(CylerioApplication app, Exception x)
        {
            String path = "Debug.txt";

            if (app != null)
            {
                app.WriteLog("UNHANDLED EXCEPTION!!!");
                app.WriteLog(x.ToString()); 
                path = app.LocalPath + @"\Temp\" + @"Debug.txt";
            }
            else
            {
                System.Windows.MessageBox.Show(x.ToString(), "About to Crash", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            // The launched process is not waited for; only its handle is released.
            Process p = ProcessLaunch.Start(path);
            if (p != null)
                p.Close();
            
            System.Windows.MessageBox.Show("Bad news: The program is about to exit due to an error." + Environment.NewLine + "Good news: We logged the details of the error along with the steps taken to cause it." + Environment.NewLine + Environment.NewLine + "The log file has been opened in Notepad. Please copy & paste the entire contents of the log in an e-mail message and send that message to contact@vendor.example. You will be contacted in a few days regarding the status of the issue. Most issues are resolved within 2 business days." + Environment.NewLine + Environment.NewLine + "Application will now exit.", "Application Crashed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            // Kill ends the process at once, so any state save still queued in a background worker
            // is not completed.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Call once, after Product, CurrentVersion, IncludeVersionInAppPath and the trial settings
        /// are set, because LocalPath and the log header depend on them. It creates the LocalPath,
        /// Temp and Settings folders, opens a fresh Debug.txt and counts one trial run.
        /// </summary>
        public void Start()
        {
            if (!Directory.Exists(LocalPath))
            {
                Directory.CreateDirectory(LocalPath);
            }
            if (!Directory.Exists(LocalPath + @"\Temp"))
            {
                Directory.CreateDirectory(LocalPath + @"\Temp");
            }
            if (!Directory.Exists(LocalPath + @"\Settings"))
            {
                Directory.CreateDirectory(LocalPath + @"\Settings");
            }

            try
            {
                // Opening with overwrite fails while another instance holds the same log open, and
                // the catch below treats any exception from this block as that case.
                log = new System.IO.StreamWriter(LocalPath + @"\Temp\" + @"Debug.txt", false);
                log.AutoFlush = true;

                log.WriteLine();
                log.WriteLine("------------ Email this file to contact@vendor.example for assistance ------------------");
                log.WriteLine();

                // IsActivated loads the state file here, after the log is open, so errors during
                // the load can be logged.
                log.WriteLine("{0} Log - Version {1} - Beta? {2} Activated? {3}", Product, CurrentVersion, Beta, IsActivated);
                log.WriteLine("Current DateTime = {0}", DateTime.Now);
                log.WriteLine("OSVersion: {0}, CPUs: {1}, NETFXVersion: {2}, CurrentDirectory: {3}", Environment.OSVersion, Environment.ProcessorCount, Environment.Version, Environment.CurrentDirectory);

                if (IsTrial)
                {
                    // Each start of a trial copy adds one to the stored TrialRuns string.
                    SetState("TrialRuns", (int.Parse(GetState("TrialRuns", "0").ToString()) + 1).ToString());
                }
            }
            catch (Exception)
            {
                 // The user is told another instance is running, and the process is killed.
                 MessageBox.Show(string.Format("{0} is already running. Use Alt+Tab to switch to the active instance of {0}.", Product), string.Format("{0}", Product), MessageBoxButton.OK, MessageBoxImage.Information);

                 Process.GetCurrentProcess().Kill();
            }
        }

        public bool Beta
        {
            get;
            set;
        }

        public bool IsTrial
        {
            get;
            set;
        }

        public int TrialTotalRuns
        {
            get;
            set;
        }

        /// <summary>
        /// Runs left, never negative: TrialTotalRuns 30 with 28 stored runs gives 2, and with 35
        /// stored runs gives 0.
        /// </summary>
        public int TrialRunsRemaining
        {
            get
            {
                int runs = int.Parse(GetState("TrialRuns", "0").ToString());
                int remaining = TrialTotalRuns - runs;
                return (remaining > 0) ? remaining : 0;
            }
        }

        void NotifyRoutineImpl(object[] p)
        {
            MessageBox.Show((Window)this.MainWindow, p[0].ToString(), string.Format("{0}", Product), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes whether the user pressed OK into p[1]; NotifyAsk reads the answer back from the
        /// same array once the synchronous Invoke returns.
        /// </summary>
        void NotifyAskRoutineImpl(object[] p)
        {
            var rc = MessageBox.Show((Window)this.MainWindow, p[0].ToString(), string.Format("{0}", Product), MessageBoxButton.OKCancel, MessageBoxImage.Information);
            p[1] = rc == MessageBoxResult.OK;
        }

        /// <summary>
        /// MainWindow must be a WPF Window before any UI marshalling; Invoke goes through this
        /// property.
        /// </summary>
        private Dispatcher Dispatcher
        {
            get
            {
                return ((Window)MainWindow).Dispatcher;
            }
        }

        public System.Version CurrentVersion
        {
            get;
            set;
        }
        public string LocalPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + Product + ((IncludeVersionInAppPath) ? " " + CurrentVersion.ToString(2) : "");
            }
        }

        public bool IncludeVersionInAppPath
        {
            get;
            set;
        }

        public System.IO.StreamWriter Log
        {
            get
            {
                return log;
            }
        }

        /// <summary>
        /// Loads the state on first use. A missing key is stored with defaultValue, which schedules
        /// a save, and defaultValue is returned; callers cast the result to the type they stored.
        /// </summary>
        public object GetState(String key, object defaultValue)
        {
            if (state == null)
            {
                LoadState();
            }

            if (state.State.ContainsKey(key))
            {
                return state.State[key];
            }
            else
            {
                SetState(key, defaultValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// Adds or replaces the value under the ViewState lock shared with Serialize, then
        /// schedules a background save; nothing is written synchronously.
        /// </summary>
        public void SetState(String key, object value)
        {
            if (state == null)
            {
                LoadState();
            }

            lock (state)
            {
                if (state.State.ContainsKey(key))
                {
                    state.State[key] = value;
                }
                else
                {
                    state.State.Add(key, value);
                }
            }

            SaveState();
        }

        /// <summary>
        /// Runs d synchronously on the main window's dispatcher, logging its method name first.
        /// </summary>
        public void Invoke(ThreadStart d)
        {
            WriteLog("THREAD INVOKE: " + d.Method.Name);
            Dispatcher.Invoke(DispatcherPriority.Normal, d);
        }

        public String Namespace { get; set;}
        public String AssemblyPath { get; set; }
        public Object MainWindow { get; set; }
        public String Product { get; set; }
        public String ProductNamespace { get; set; }

        /// <summary>
        /// Blocks the calling thread until the user dismisses the box.
        /// </summary>
        public void Notify(string message)
        {
            WriteLog("NOTIFY " + message);
            // The array is cast to object so that Dispatcher.Invoke passes it as the single
            // object[] argument NotifyRoutine expects.
            object[] p = { message };
            ((Window)MainWindow).Dispatcher.Invoke(DispatcherPriority.Normal, new NotifyRoutine(NotifyRoutineImpl), (object)p);
        }

        public bool NotifyAsk(string message)
        {
            WriteLog("NOTIFYASK " + message);
            // p[1] starts false and the handler replaces it; Invoke is synchronous, so the answer
            // is in place when it is read.
            object[] p = { message, false };
            ((Window)MainWindow).Dispatcher.Invoke(DispatcherPriority.Normal, new NotifyRoutine(NotifyAskRoutineImpl), (object)p);
            return ((bool)p[1]);
        }

        /// <summary>
        /// After Unload closes the log, BaseStream is null and messages are dropped.
        /// </summary>
        public void WriteLog(string message)
        {
            if (log != null)
            {
                if (log.BaseStream != null && log.BaseStream.CanWrite)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + " " + message);
                }
            }
        }

        /// <summary>
        /// Writes pending state synchronously, so a change not yet saved by a background worker
        /// reaches disk before the log closes; requires Start to have opened the log.
        /// </summary>
        public void Unload()
        {
            ProcessWriteQueue();

            log.WriteLine("EXIT DateTime = {0}", DateTime.Now);
            log.Flush();
            log.Close();
        }

        /// <summary>
        /// Whoever takes the queue lock first with markers pending clears them all and writes the
        /// whole state once, so workers from the same burst find the queue empty. A SetState during
        /// a write waits on this lock to enqueue, which triggers one more write afterwards.
        /// </summary>
        private void ProcessWriteQueue()
        {
            lock (writeQueue)
            {
                if (writeQueue.Count > 0)
                {
                    WriteLog("qwrite " + writeQueue.Count);
                    writeQueue.Clear();

                    // Holding the state lock as well keeps entries from changing while the file is
                    // recreated.
                    lock (state)
                    {
                        using (FileStream fs = new FileStream(LocalPath + @"\Settings\" + @"ViewState.bin", FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            ViewState.Serialize(fs, state);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing before the state is loaded; otherwise leaves a timestamp marker and starts
        /// a worker to drain the queue.
        /// </summary>
        private void SaveState()
        {
            if (state != null)
            {
                WriteLog("enqueue " + DateTime.Now);
                lock (writeQueue)
                {
                    writeQueue.Enqueue(DateTime.Now.ToString());
                }

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                bw.RunWorkerAsync();
            }
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessWriteQueue();
        }

        /// <summary>
        /// Always leaves state non-null. It starts from an empty ViewState and replaces it only
        /// after a successful read, so a missing file gives empty settings silently and an
        /// unreadable one gives empty settings with the error logged.
        /// </summary>
        private void LoadState()
        {
            state = new ViewState();
            FileStream fs = null;
            try
            {
                fs = new FileStream(LocalPath + @"\Settings\" + @"ViewState.bin", FileMode.Open);
                state = ViewState.Deserialize(fs);
                fs.Close();
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception x)
            {
                WriteLog(x.ToString());
            }
            finally
            {
                // Closing again is harmless after success and releases the file after a failed
                // read.
                try
                {
                    if (fs != null) fs.Close();
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
    }
}
