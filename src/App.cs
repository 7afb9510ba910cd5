using System;
using System.IO;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using Veltefen.Cryptography;
using Org.BouncyCastle.Utilities.Date;
using Veltefen.Tracker.SystemInfo;
using Veltefen.Tracker.Transmit;
using System.Collections.Generic;

namespace Veltefen.Tracker
{
    public static class App
    {
        internal static Veltefen.Tracker.Config.ConfigurationObj config = null;
        internal static TBProxy appProxy = new TBProxy();
        internal static string productID = string.Empty;
        internal static bool isConfigLoaded = false;
        internal static StartStatusEnum startStatus = StartStatusEnum.StartNotCalled;
        private static Boolean autoSyncRunning = false;
        internal static TBConfig tbc;
        private static Timer timer;
        internal static bool NewRegSucceeded = true;
        private static int retryCount = 0;
        private static int waitCount = 0;
        private static DateTime dtSyncTimestamp;
        internal static DateTime? suspendedTime = null;
        internal static object FTListLocker = new object();
        internal static string HashedFilePath = string.Empty;

        internal static SessionInfo appSessionInfo;
        internal static Dictionary<string, SessionInfo> sessionsInfoDic;

        #region Cross Session Sync/Call Home Code

        private static MutexAccessSettings securitySettings = null;
        internal static MutexAccessSettings SecuritySettings
        {
            get
            {
                if (securitySettings == null) {
                    securitySettings = new MutexAccessSettings();
                    securitySettings.AddAccessRule(allowEveryoneRule);
                }  
                return securitySettings;
            }
        }
        internal static MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

        #endregion

        public static bool IsConfigLoaded
        {
            get { return isConfigLoaded; }
        }

        public static StartStatusEnum StartStatus
        {
            get { return startStatus; }
        }

        /// <summary>
        ///    Return product build date/time.
        /// </summary>
        private static DateTime RetrieveLinkerTimestamp()
        {
            // Stays at DateTime.MinValue when any step fails, so callers must accept a default
            // date as the build stamp.
            var dtBuild = new DateTime();
            try
            {
                var sLocation = Assembly.GetCallingAssembly().Location;
                var bufferLength = 2048;
                var buffer = new byte[bufferLength];
                Stream file = null;
                // If the file cannot be opened, the default date is returned.
                try {
                    file = new FileStream(sLocation, FileMode.Open, FileAccess.Read);
                    file.Read(buffer, 0, bufferLength);
                }
                catch (Exception errGetStream) {
                    FileHandler.LogError("RetrieveLinkerTimestamp Get File Stream", errGetStream.Message);
                    return dtBuild;
                }
                finally{
                    if (file != null) {
                        file.Close();
                    }
                }
                // Reads the PE header: the 32-bit value at offset 0x3C gives the start of the PE
                // signature, and the linker timestamp sits 8 bytes past it (4-byte signature plus
                // the Machine and NumberOfSections fields). Both reads assume the header lies
                // inside the first 2048 bytes read into the buffer.
                var i = BitConverter.ToInt32(buffer, 0x3c); // lfanew offset
                // The timestamp is seconds since 1970-01-01. A value that points past the buffer
                // throws, and the outer catch then returns the default DateTime.
                var secondsSince1970 = BitConverter.ToInt32(buffer, i + 8); // IMAGE_FILE_HEADER.TimeDateStamp
                // the linker timestamp is for local time, so create at 00:00 and add the offset
                dtBuild = new DateTime(1970, 1, 1, 0, 0, 0);
                dtBuild = dtBuild.AddSeconds(secondsSince1970);
                // Only whole hours of the local UTC offset are added, so a zone such as +05:30
                // adds 5 hours and drops the 30 minutes.
                dtBuild = dtBuild.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dtBuild).Hours);
            }
            catch(Exception errGetTimeStamp)
            {
                FileHandler.LogError("RetrieveLinkerTimestamp", errGetTimeStamp.Message);
            }
            return dtBuild;
        }

        private static void StartTimer()
        {
            var autoEvent = new AutoResetEvent(false);
            // The lock is taken on an object that was just created, so it never contends with any
            // other thread.
            lock (autoEvent) {
                var timespan = DateTime.Now - dtSyncTimestamp;
                // dtSyncTimestamp resets only when it is more than 24 hours old. Its default of
                // DateTime.MinValue always qualifies on the first call.
                if (timespan.TotalHours > 24) {
                    dtSyncTimestamp = DateTime.Now;
                }
                //first wait is up-to 2 seconds after SyncDeamon has stareted. That doesn't mean callhome data has been populated as of yet. 
                timer = new Timer(TimerTick, autoEvent, 2000, 900000);
            }
        }

        private static void suspendHandler(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend) {
                // UTC is recorded so that the time spent suspended can be measured on resume
                // without local clock shifts.
                suspendedTime = DateTime.UtcNow;
                if (tbc.MultiSessionEnabled) {
                    // Iterates sessionsInfoDic without a lock while SessionStart may add to it,
                    // and assumes the dictionary has been created.
                    foreach (KeyValuePair<string, SessionInfo> kp in sessionsInfoDic) {
                        ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("Session Suspend :> 0018", kp.Key));
                    }
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("Session Suspend :> 0016"));
                }
            } else if (e.Mode == PowerModes.Resume && suspendedTime.HasValue) {
                if (tbc.MultiSessionEnabled) {
                    foreach (KeyValuePair<string, SessionInfo> kp in sessionsInfoDic) {
                        // Moves each session's log start forward by the suspended time, so time
                        // spent suspended is not counted as session time. For example, a 10-minute
                        // sleep shifts the start 10 minutes later.
                        kp.Value.currLogStartTime += ( DateTime.UtcNow - suspendedTime.Value);
                        ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("Session Resume :> 0017", kp.Key));
                    }
                }
                else
                {
                    // Assumes appSessionInfo has been set. If it is null, this throws inside the
                    // system event callback.
                    appSessionInfo.currLogStartTime += (DateTime.UtcNow - suspendedTime.Value);
                    ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("Session Resume :> 0015"));
                }
                
                // Cleared so that a second resume event without a new suspend does nothing.
                suspendedTime = null;
            }
        }

        public static void StartAutoSync()
        {
            // Each call locks a new object, so the lock serialises nothing. The flag is a plain
            // bool with no other protection.
            var obj = new Object();
            lock (obj) {
                if (!autoSyncRunning) {
                    autoSyncRunning = true;
                }
            }
        }

        public static void StopAutoSync()
        {
            var obj = new Object();
            lock (obj) {
                if (autoSyncRunning) {
                    autoSyncRunning = false;
                }
            }
        }

       /// <summary>
       /// Timer callback. Exceptions are logged and swallowed here, because an escaping exception
       /// on a timer thread would end the process.
       /// </summary>
       private static void TimerTick(Object stateInfo)
       {
           try
           {
               // Records when the last tick ran. StartTimer reads this value to decide whether to
               // reset it.
               dtSyncTimestamp = DateTime.Now;
               if (autoSyncRunning) {
                   // Sync blocks this timer thread on the config and start mutexes, plus a 500 ms
                   // sleep.
                   Sync();
               }
               if (!NewRegSucceeded) {
                   // A linear backoff for a failed registration. When retryCount times waitCount
                   // reaches 0, the config reload runs and the wait grows by one tick. After
                   // reloads on ticks 1, 2, 4 and 7, the gaps are 1, 2, 3 and so on, each 15
                   // minutes.
                   var num = retryCount * waitCount;
                   if (num == 0) {
                       retryCount++;
                       waitCount = retryCount;
                       if (tbc != null) {
                           // The reload runs on the timer thread, and only once Start has stored
                           // tbc.
                           Config.Configuration.LoadConfig(tbc);
                       }
                     }
                   else {
                       waitCount--;
                   }
               }
           }
           catch (Exception errTimerTick)
           {
               FileHandler.LogError("TimerTick", errTimerTick.Message);
           }
       }

        /// <summary>
        ///     The first method to be called as soon as the application loads.
        /// </summary>
        /// <param name="configObj">The configuration object which will initialize the application instance.</param>
        public static void Start(ITBConfig configObj)
        {
            startStatus = StartStatusEnum.Loading;
            try
            {
                // HashedFilePath is computed once and then reused in every mutex name, so all
                // later calls agree on the same set of mutexes.
                if (string.IsNullOrEmpty(HashedFilePath)) {
                    HashedFilePath = FileHandler.HashFilePath();
                }
                // A machine-wide named mutex serialises configuration loading across all processes
                // that share the same hashed file path. HashedFilePath must be set before this
                // name is built.
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    // Grants FullControl to Everyone, so processes running under other accounts or
                    // sessions can open and wait on the same Global mutex.
                    configMutex.SetAccessControl(SecuritySettings);
                    configMutex.WaitOne(); //acquire lock
                    try
                    {
                        var logPath = string.Empty;

                        // A direct cast: any ITBConfig that is not a TBConfig throws
                        // InvalidCastException here, and the outer catch reports it as GenericError
                        // once the finally below has released the config mutex.
                        if (((TBConfig)configObj).FilePath.Equals(String.Empty))
                            logPath = @"tbDebug.log";
                        else
                            logPath = ((TBConfig)configObj).FilePath + @"tbDebug.log";

                        // A separate mutex guards the debug log, so the append probe does not collide
                        // with another process that is writing to the same log.
                        using (var debugMutex = new Mutex(false, @"Global\VeltefenDebugMutex" + HashedFilePath)) {
                            debugMutex.SetAccessControl(SecuritySettings);
                            debugMutex.WaitOne(); //acquire lock

                            try {
                                //attempt to open file for APPEND
                                File.AppendText(logPath).Dispose();
                            }
                            catch (IOException) {
                                // Both mutexes are released by the finally blocks on the way out.
                                startStatus = StartStatusEnum.PathInaccessible;
                                return;
                            }
                            catch (UnauthorizedAccessException) {
                                startStatus = StartStatusEnum.PathInaccessible;
                                return;
                            }
                            finally {
                                debugMutex.ReleaseMutex(); //release lock
                            }
                        }

                        // Only the first Start in this process loads configuration and registers the
                        // power handler. A later call leaves the loaded config in place and just
                        // reports OK.
                        if (config == null)
                        {
                            // The build timestamp becomes BuildKey. Format "s" yields 19 characters,
                            // such as "2010-05-01T12:00:00", and the loop pads it with '0' characters
                            // to 24.
                            var buildTimestamp = RetrieveLinkerTimestamp();
                            var formattedTimestamp = buildTimestamp.ToString("s");

                            // Appending the int 0 concatenates the character "0", so the length grows
                            // by one on each pass and the loop ends at exactly 24.
                            while (formattedTimestamp.Length < 24)
                                formattedTimestamp += 0;

                            tbc = (TBConfig)configObj;
                            tbc.BuildKey = formattedTimestamp;

                            // Configuration loads on a pool thread, so the config mutex is released
                            // before loading finishes. Other entry points therefore also wait on the
                            // start mutex and check for a null config.
                            ThreadPool.QueueUserWorkItem(Config.Configuration.LoadConfig, tbc);
                            // Registered once per process, under the same guard as the config load, so
                            // suspend and resume events are not logged twice.
                            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(suspendHandler);
                        }
                        else {
                            // startStatus is set to OK only in this branch. On the first call it stays
                            // Loading here, and any further change happens outside this method.
                            startStatus = StartStatusEnum.OK;
                        }
                    }
                    finally
                    {
                        configMutex.ReleaseMutex(); //release lock
                    }
                    // The timer starts even when the config load is still pending, because
                    // TimerTick checks autoSyncRunning and tbc itself.
                    StartTimer();
                }
            }
            catch (Exception errStart)
            {
                startStatus = StartStatusEnum.GenericError;
                FileHandler.LogError("App.Start", errStart.Message);
            }
        }


        /// <summary>
        ///     Stops any tracking that is loaded into memory and logs any session close events.
        ///     Useful for MSI uninstallations.
        /// </summary>
        /// <summary>
        /// The last method in the application, performs a final sync and log any session closures. Setting argument to zero disables final sync.
        /// </summary>
        /// <param name="doSync">Perform a final sync with the server before stopping app.</param>
        public static void Stop(Boolean doSync = true)
        {
            try
            {
                // The timer is null if Start never created it, or if a previous Stop dropped it.
                if (timer != null)
                {
                    lock (timer)
                    {
                        // Disables further ticks before the reference is dropped. The timer itself
                        // is never disposed here; a later Start creates a new one.
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                        timer = null;
                        StopAutoSync();
                    }
                }
                // A half-second pause lets any tick already in progress see the auto-sync flag
                // cleared before the final sync.
                Thread.Sleep(500); // to ensure after stopping auto sync all lockers have been updated.
                if (doSync) {
                    using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                        configMutex.SetAccessControl(SecuritySettings);
                        // Waiting and then releasing at once acts as a barrier: the code continues
                        // only after any process holding the config mutex has released it.
                        configMutex.WaitOne(); //acquire lock
                        configMutex.ReleaseMutex(); //release lock
                    }

                    // The same barrier on the start mutex, so events are not logged while another
                    // process is still starting.
                    using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                        startMutex.SetAccessControl(SecuritySettings);
                        startMutex.WaitOne(); //acquire lock
                        startMutex.ReleaseMutex(); //release lock
                    }


                    if (NewRegSucceeded)
                    {
                        if (config != null)
                        {
                            // MTime in the future switches off the tracking actions, and the same
                            // check guards most public entry points.
                            if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                            {
                                // In multi-session mode each session is stopped through
                                // SessionStop, so no single-session stop event is logged here.
                                // Logged on this thread, so the final sync below uploads them.
                                if (!tbc.MultiSessionEnabled) {
                                    FileHandler.LogEvent(new CustomEvent("Session Stop :> 0013"));
                                }
                                FileHandler.LogEvent(new CustomEvent("App Stop :> 0002"));
                                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                                    configMutex.SetAccessControl(SecuritySettings);
                                    configMutex.WaitOne(); //acquire lock
                                    configMutex.ReleaseMutex(); //release lock
                                }
                                // The final sync runs on the calling thread, so Stop blocks until
                                // CallHome.Sync returns.
                                CallStopSync();
                                //close active reachout form session,  if present.
                                ReachOut.CloseWindow();
                            }
                        }
                        else
                        {
                            FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        }
                    }
                }
                else
                {
                    if (NewRegSucceeded)
                    {
                        using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                            configMutex.SetAccessControl(SecuritySettings);
                            // Without a final sync, shutdown must not hang, so each barrier waits
                            // at most 500 ms. The release happens only when the wait succeeded,
                            // because ReleaseMutex on a mutex that is not owned throws.
                            if (configMutex.WaitOne(500)) //acquire lock
                                configMutex.ReleaseMutex(); //release lock
                        }

                        using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                            startMutex.SetAccessControl(SecuritySettings);
                            if (startMutex.WaitOne(500)) //acquire lock
                                startMutex.ReleaseMutex(); //release lock
                        }

                        // Logged directly rather than queued, so the stop event is written before
                        // the process exits.
                        FileHandler.LogStopNoSync("App Stop :> 0002", null);
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }


            }
            catch (Exception errStop)
            {
                FileHandler.LogError("App.Stop", errStop.Message);
            }
        }

        
        /// <summary>
        ///     Starts a single synchronous call home through CallHome. 
        /// </summary>
        private static void CallStopSync()
        {
            // Barrier on the sync mutex: the final call home waits until any other process's sync
            // has released it.
            using (var syncMutex = new Mutex(false, @"Global\VeltefenSyncMutex" + HashedFilePath)) {
                syncMutex.SetAccessControl(SecuritySettings);
                syncMutex.WaitOne();
                syncMutex.ReleaseMutex();
            }

            if (CallHome.Sync(null, true)) {
                // The last call-home time is recorded only on success, so a failed final sync does
                // not count as a completed sync.
                Config.Configuration.UpdateLastCallHome();
            }

        }

        /// <summary>
        ///     Update the Veltefen config object with new values. 
        ///     This is required when making a change to an already loaded config object into memory.
        /// </summary>
        /// <remarks>
        ///     If you only make changes to the config file manually without making any changes to the already loaded config 
        ///     in memory then this method need not be called.
        /// </remarks>
        public static void ConfigChange(ITBConfig configObj)
        {
            try
            {
                // Waits out any process that is still starting before the config is read.
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // UpdateConfig runs under its own cross-process mutex, so concurrent
                            // ConfigChange calls from different processes do not interleave their
                            // writes.
                            using (var configChangeMutex = new Mutex(false, @"Global\VeltefenConfigChangeMutex" + HashedFilePath)) {
                                configChangeMutex.SetAccessControl(SecuritySettings);
                                configChangeMutex.WaitOne(); //acquire lock

                                // An "as" cast passes null for any ITBConfig that is not a
                                // TBConfig, and UpdateConfig receives that null.
                                Config.Configuration.UpdateConfig(configObj as TBConfig);
                                ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);

                                configChangeMutex.ReleaseMutex(); //release lock
                            }
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
                
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
            }
        }
        
        /// <summary>
        ///     This method is depricated.
        ///     Sets the privacy modes used by Veltefen.
        ///     Privacy modes can now be set via the configuration object when calling Start or ConfigChange.
        /// </summary>
        public static void SetPrivacyMode(TBPrivacyMode privacyMode)
        {
            try
            {
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // The mode change is stored only in memory here. Low and High also
                            // remove the existing log file.
                            config.PrivacyMode = privacyMode;

                            if (config.PrivacyMode == TBPrivacyMode.Off)
                            {
                                // Off and Low pass true and High passes false, so only High
                                // changes the system info reported.
                                SysInfo.UpdateSysInfoOnPrivacyModeChange(true);
                            }
                            else if (config.PrivacyMode == TBPrivacyMode.Low)
                            {
                                FileHandler.DeleteLogFile();
                                SysInfo.UpdateSysInfoOnPrivacyModeChange(true);
                            }
                            else if (config.PrivacyMode == TBPrivacyMode.High)
                            {
                                FileHandler.DeleteLogFile();
                                SysInfo.UpdateSysInfoOnPrivacyModeChange(false);
                            }
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }

            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
            }
        }
        
        /// <summary>
        ///     Returns the privacy mode set in the Veltefen instance.
        /// </summary>
        public static TBPrivacyMode GetPrivacyMode()
        {
            // Off is returned whenever the config is unavailable or an error occurs.
            var privacyMode = TBPrivacyMode.Off;
            try
            {
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }
            

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        privacyMode = config.PrivacyMode;
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
                privacyMode = TBPrivacyMode.Off;
            }
            return privacyMode;
        }
        
        /// <summary>
        ///     Check message available on CMS and have it displayed to the end user. 
        /// </summary>
        /// <param name="message">
        ///     The content of the message is returned, can be null / empty
        /// </param>
        /// <param name="messageType">
        ///     The message type is returned, can be none
        /// </param>
        /// <returns>
        ///     returns 0 no more checks required (FUTURE)
        ///     returns 1 more message checks required
        /// </returns>
        /// 
        public static int MessageCheck(out string message, out MessageType messageType)
        {
            try
            {
                // for accurate message responce is required to pull the message
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    configMutex.SetAccessControl(SecuritySettings);
                    // After taking the config mutex, the call sleeps 500 ms while still holding
                    // it. This holds off other processes, and the ReleaseMutex below assumes the
                    // wait succeeded.
                    if (configMutex.WaitOne()) //acquire lock
                        Thread.Sleep(500);

                    configMutex.ReleaseMutex(); //release lock
                }

                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }
                
                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            var data = 0;

                            message = "";
                            messageType = MessageType.AllMessageType;

                            try
                            {
                                // Exceptions from the check are discarded. message and messageType
                                // then keep the defaults set just above, and the method returns 0.
                                data = Config.Configuration.CheckMessageCheckExceeded(out message, out messageType, MessageType.AllMessageType);
                                
                            }
                            catch
                            {
                            }

                            // Each public check also queues a threshold test, so it can trigger a
                            // call home once enough activity has built up.
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            return data;
                        }
                        else {
                            messageType = MessageType.AllMessageType;
                            message = string.Empty;
                            return 0;
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        messageType = MessageType.AllMessageType;
                        message = string.Empty;
                        return 0;
                    }
                }
                else
                {
                    messageType = MessageType.AllMessageType;
                    message = string.Empty;
                    return 0;
                }
            }
            catch(Exception errConfig)
            {
                FileHandler.LogError("App.MessageCheck", errConfig.Message);
                messageType = MessageType.AllMessageType;
                message = string.Empty;
                return 0;
            }
        }

        /// <summary>
        ///     Check message available on CMS and have it displayed to the end user. 
        /// </summary>
        /// <param name="message">
        ///     The content of the message is returned, may be null / empty
        /// </param>
        /// <param name="messageTypeExpected">
        ///     The message type of the message expected
        /// </param>
        /// <returns>
        ///     returns 0 no more checks required (FUTURE)
        ///     returns 1 more message checks required
        /// </returns>
        /// 
        public static int MessageCheck(out string message, MessageType messageTypeExpected)
        {
            try
            {
                // for accurate message responce is required to pull the message
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }             
                
                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            var data = 0;

                            message = "";

                            try
                            {
                                // The expected-type parameter is reused as the out target. The
                                // caller's value goes in, and the result is discarded when the
                                // method returns.
                                data = Config.Configuration.CheckMessageCheckExceeded(out message, out messageTypeExpected, messageTypeExpected);
                            }
                            catch
                            {
                            }
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            return data;
                        }
                        else 
                        {
                            message = string.Empty;
                            return 0;
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        message = string.Empty;
                        return 0;
                    }
                }
                else {
                    message = string.Empty;
                    return 0;
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
                message = string.Empty;
                return 0;
            }
        }

        /// <summary>
        ///     Check the CMS for any Tracker version updates.
        /// </summary>
        /// <param name="internalNewVersion">
        ///     Returns the internal version code of the new version. {TYPE}-M.m.b.r returned.
        /// </param>
        /// <param name="userFriendlyNewVersion">
        ///     Returns the user friendly version code of the new version. M.m.b returned.
        /// </param>
        /// <param name="downloadURL">
        ///     Returns the new version download URL for the update.
        /// </param>
        /// <param name="changelogURL">
        ///     Returns the new version change log URL for the update.
        /// </param>
        /// <returns>
        ///     Returns a VersionCheckReturn enum containing update information.
        /// </returns>
        /// <value>
        ///     Returns a VersionCheckReturn enum containing update information. Possible values:-
        ///         <list type="bullet">
        ///             <item><term> VersionCheckReturn.LatestVersion </term><description> The tracker is using the latest version </description></item>
        ///             <item><term> VersionCheckReturn.NewVersionAvailable </term><description> A new version is available for updating </description></item>
        ///             <item><term> VersionCheckReturn.ConnectionTimeOut </term><description> Could not connect to the server </description></item>
        ///             <item><term> VersionCheckReturn.FunctionNotAvailable </term><description> This function cannot be called in the current Tracker state </description></item>
        ///         </list>
        /// </value>
        public static VersionCheckReturn VersionCheck(out string internalNewVersion, out string userFriendlyNewVersion, out string downloadURL, out string changelogURL)
        {
            // The out values start as empty strings, so every return path leaves them assigned,
            // including early returns and the catch.
            internalNewVersion = "";
            userFriendlyNewVersion = "";
            downloadURL = "";
            changelogURL = "";

            try
            {
                // for accurate license information a responce is required to be pulled
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    configMutex.SetAccessControl(SecuritySettings);
                    if (configMutex.WaitOne()) //acquire lock
                        Thread.Sleep(500);

                    configMutex.ReleaseMutex(); //release lock
                }

                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // this action does not perform any work in the main thread as of version 1.2.0
                            var data = Config.Configuration.CheckVersionCheckExceeded(out internalNewVersion, out userFriendlyNewVersion, out downloadURL, out changelogURL);
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            return data;
                        }
                        else
                        {
                            return VersionCheckReturn.FunctionNotAvailable;
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        return VersionCheckReturn.FunctionNotAvailable;
                    }
                }
                else
                {
                    // A failed registration is reported as ConnectionError rather than
                    // FunctionNotAvailable.
                    return VersionCheckReturn.ConnectionError;
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
                return VersionCheckReturn.ConnectionError;
            }
        }

        /// <summary>
        ///     Check the status of the Tracker and retrieve a TBLicenseInfo containing Trackert status information.
        /// </summary>
        /// <param name="licKey">
        ///     The license key of the developer / project using the tracker.
        /// </param>
        /// <returns>
        ///     Returns a TBLicenseInfo object containing the Tracker status information.
        /// </returns>
        public static TBLicenseInfo KeyCheck(String licKey)
        {
            var licenseInfo = new TBLicenseInfo();

            try
            {
                // for accurate license information a responce is required to be pulled
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    configMutex.SetAccessControl(SecuritySettings);
                    if (configMutex.WaitOne()) //acquire lock
                        Thread.Sleep(500);

                    configMutex.ReleaseMutex(); //release lock
                }

                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // this action does not perform any work in the main thread as of version 1.2.0
                            licenseInfo = Config.Configuration.CheckKeyCheckExceeded(licKey, false);
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            return licenseInfo;
                        }
                        else
                        {
                            licenseInfo = new TBLicenseInfo();
                            licenseInfo.Status = LicenseReturn.FunctionNotAvailable;
                            return licenseInfo;
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        licenseInfo = new TBLicenseInfo();
                        // A missing config is reported as ConnectionError here, while a future
                        // MTime gives FunctionNotAvailable.
                        licenseInfo.Status = LicenseReturn.ConnectionError;
                        return licenseInfo;
                    }
                }
                else
                {
                    licenseInfo = new TBLicenseInfo();
                    licenseInfo.Status = LicenseReturn.ConnectionError;
                    return licenseInfo;
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Stop", errConfig.Message);
                licenseInfo = new TBLicenseInfo();
                licenseInfo.Status = LicenseReturn.ConnectionError;
                return licenseInfo;
            }
        }

        /// <summary>
        ///     This method is used to check the status of the tracker on license changes such license key changes by the end users of the applications using Veltefen.
        /// </summary>
        /// <param name="newKey">
        ///     The license key of the developer / project using the tracker.
        /// </param>
        /// <returns>
        ///     Returns a TBLicenseInfo object containing the Tracker status information.
        /// </returns>
        public static TBLicenseInfo KeyChanged(String newKey)
        {
            var licenseInfo = new TBLicenseInfo();

            try
            {
                // for accurate license information a responce is required to be pulled
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    configMutex.SetAccessControl(SecuritySettings);
                    if (configMutex.WaitOne()) //acquire lock
                        Thread.Sleep(500);

                    configMutex.ReleaseMutex(); //release lock
                }

                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // this action does not perform any work in the main thread as of version 1.2.0
                            licenseInfo = Config.Configuration.CheckKeyCheckExceeded(newKey, true);
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            return licenseInfo;
                        }
                        else
                        {
                            licenseInfo = new TBLicenseInfo();
                            licenseInfo.Status = LicenseReturn.FunctionNotAvailable;
                            return licenseInfo;
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        licenseInfo = new TBLicenseInfo();
                        licenseInfo.Status = LicenseReturn.ConnectionError;
                        return licenseInfo;
                    }
                }
                else
                {
                    licenseInfo = new TBLicenseInfo();
                    licenseInfo.Status = LicenseReturn.ConnectionError;
                    return licenseInfo;
                }

            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
                licenseInfo = new TBLicenseInfo();
                licenseInfo.Status = LicenseReturn.ConnectionError;
                return licenseInfo;
            }
        }

        /// <summary>
        ///     This method makes the Tracker perform a call synchronous call home. 
        /// </summary>
        /// To be called at the start and at the end of the application.
        public static void Sync()
        {
            try
            {
                using (var configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + HashedFilePath)) {
                    configMutex.SetAccessControl(SecuritySettings);
                    if (configMutex.WaitOne()) //acquire lock
                        Thread.Sleep(500);

                    configMutex.ReleaseMutex(); //release lock
                }

                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
            }
        }

        /// <summary>
        ///     This method is used to report license status changes back to the CMS.
        /// </summary>
        public static void KeyStatusChange(KeyType keyType, Boolean keyExpired, Boolean keyActivated, Boolean keyBlacklisted, Boolean keyWhitelisted)
        {
            try
            {
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            Boolean changeMade = false;

                            // Each field is compared and copied separately, so the config is saved
                            // and the change logged only when at least one value differs.
                            if (!config.KeyExpired.Equals(keyExpired))
                            {
                                changeMade = true;
                                config.KeyExpired = keyExpired;
                            }

                            if (!config.KeyActiviated.Equals(keyActivated))
                            {
                                changeMade = true;
                                config.KeyActiviated = keyActivated;
                            }

                            if (!config.KeyBlacklisted.Equals(keyBlacklisted))
                            {
                                changeMade = true;
                                config.KeyBlacklisted = keyBlacklisted;
                            }

                            if (!config.KeyWhitelisted.Equals(keyWhitelisted))
                            {
                                changeMade = true;
                                config.KeyWhitelisted = keyWhitelisted;
                            }

                            if (!config.TypeOfKey.Equals(keyType))
                            {
                                changeMade = true;
                                config.TypeOfKey = keyType;
                            }

                            if (changeMade)
                            {
                                // Marks the licence section as changed so a later sync can pick it
                                // up. The meaning of the flag is set outside this file.
                                config.LicenseInfoSectionChange = 1;
                                Config.Configuration.SaveConfig(config);

                                //Log the change
                                FileHandler.LogEvent(new CustomEvent(string.Format("User LicChange :> 0100 :> {0},{1},{2},{3},{4}", Convert.ToInt16(config.TypeOfKey), Convert.ToInt16(config.KeyWhitelisted),
                                    Convert.ToInt16(config.KeyExpired), Convert.ToInt16(config.KeyBlacklisted), Convert.ToInt16(config.KeyActiviated))));
                            }

                            ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
            }
        }

        /// <summary>
        ///     This method is called to report exceptions to the server for debugging.
        /// </summary>
        /// <param name="className">The class where the exception occured</param>
        /// <param name="methodName">The method where the exception occured</param>
        /// <param name="ex">The actual C# exception</param>
        /// <p>
        ///     C# Sample Usage : 
        ///     <code>
        ///     try
        ///     { // Code That may throw an exception }
        ///     catch(Exception ex)
        ///     {
        ///         Veltefen.Tracker.App.ExceptionTrack("MyClass","DoSomething",ex);
        ///     }
        ///     </code>
        /// </p>
        public static void ExceptionTrack(String className, String methodName, Exception ex)
        {
            try
            {
                // for accurate exception reporting a responce is required to be pulled
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // this action can be disabled by setting MTime to CurrentUnixMs
                        if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                        {
                            // this action does not perform any work in the main thread as of version 1.2.0
                            if (className.Length > 50)
                            {
                                className = className.Substring(0, 50);
                            }

                            //dangerous characters
                            className = className.Replace("\n", "  ");
                            // Backslashes are doubled before '>' is escaped, so the
                            // backslashes added for '>' are not doubled again.
                            className = className.Replace("\\", "\\\\");
                            className = className.Replace(">", "\\>");
                            if (methodName.Length > 50)
                            {
                                methodName = methodName.Substring(0, 50);
                            }

                            //dangerous characters
                            methodName = methodName.Replace("\n", "  ");
                            methodName = methodName.Replace("\\", "\\\\");
                            methodName = methodName.Replace(">", "\\>");

                            // The message is always escaped. A ":> " sequence in the text cannot
                            // then read as a field separator, because its '>' becomes "\>".
                            String msg = ex.Message.Replace("\n", "  ");
                            msg = msg.Replace("\\", "\\\\");
                            msg = msg.Replace(">", "\\>");
                            // Throws NullReferenceException if className, methodName or ex is
                            // null. The catch logs it and drops the event.
                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("App ExceptionTrack :> 0008 :> {0} :> {1} :> {2}", className, methodName, msg)));
                        }
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
            }
        }

        /// <summary>
        ///     Sets the default credentials used for system proxy if avaliable.
        /// </summary>
        /// <param name="username">The username to be used for system proxy authentication.</param>
        /// <param name="password">The password to be used with username for system proxy authentication.</param>
        public static void SetDefaultProxyCredentials(String username, String password)
        {
            appProxy.Username = username;
            appProxy.Password = password;
        }

        /// <summary>
        ///     This methods is called to enable uninstall tracking.
        /// </summary>
        internal static void Uninstall()
        {
            try
            {
                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("App Uninstall :> 0011"));
                        CallHome.Uninstall();
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
            }
        }

        /// <summary>
        ///     Sets the proxy & credentials to be used with a custom proxy.
        /// </summary>
        /// <param name="address">The address of proxy to be used for proxy authentication.</param>
        /// <param name="username">The username to be used for proxy authentication.</param>
        /// <param name="password">The password to be used for password authentication.</param>
        public static void SetProxy(String address, String username, String password)
        {
            try
            {
                appProxy.Address = address;
                appProxy.Username = username;
                appProxy.Password = password;
            }
            catch (Exception errConfig)
            {
                FileHandler.LogError("App.Start", errConfig.Message);
            }
        }

        /// <summary>
        ///     To check if a url is available for calling home.
        /// </summary>
        /// <param name="url">the url to be tested</param>
        /// <returns>Test result</returns>
        public static ConnectionReturn ConnectionCheck(String url)
        {
            try
            {
                // The URL is concatenated as given, so a trailing slash produces "//test".
                return CallHome.HttpPostForTestConn(url + @"/test");
            }
            catch
            {
            }
            return ConnectionReturn.ConnectionError;
        }

        public static void SessionStart(String sessionID)
        {
            try
            {
                // tbc is null until Start has stored it; the catch below logs that.
                if (!tbc.MultiSessionEnabled) {
                    FileHandler.LogError("App.SessionStart was called but MultiSessionEnabled was set to false. This function is only available for applications supporting multiple sessions.");
                    return;
                }
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }

                if (NewRegSucceeded)
                {
                    if (config != null)
                    {
                        // Indexer assignment: reusing a session ID replaces that session's start
                        // time and sequence rather than throwing.
                        sessionsInfoDic[sessionID] = new SessionInfo(DateTime.UtcNow,config.SEQ);
                        ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("Session Start :> 0012 :> {0} ", sessionID)));
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errEvent)
            {
                FileHandler.LogError("App.EventTrack", errEvent.Message);
            }
        }
        
        public static void SessionStop(String sessionID)
        {
            try
            {
                if (!tbc.MultiSessionEnabled)
                {
                    FileHandler.LogError("App.SessionStop was called but MultiSessionEnabled was set to false. This function is only available for applications supporting multiple sessions.");
                    return;
                }
                using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                    startMutex.SetAccessControl(SecuritySettings);
                    startMutex.WaitOne(); //acquire lock
                    startMutex.ReleaseMutex(); //release lock
                }


                if (NewRegSucceeded)
                {
                    if (config != null)
                    {

                        // FileHandler.LogEvent removes the session from sessionsInfoDic when it
                        // logs this 0013.
                        ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent("Session Stop :> 0013", sessionID));
                        
                    }
                    else
                    {
                        FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                    }
                }
            }
            catch (Exception errEvent)
            {
                FileHandler.LogError("App.EventTrack", errEvent.Message);
            }
       }

       /// <summary>
        ///     Log custom application events to the Veltefen log.
        /// </summary>
        /// <param name="group">Group Name of Featurelist Item</param>
        /// <param name="customText">
        ///     The custom text / event name to be logged. 
        ///     Use a short name in order to avoid character limit issues.
        /// </param>
        /// <param name="customValue">A double value that is logged with the event name</param>
        public static void EventTrack(String group, String customText, double? customValue)
        {
            EventTrackInfo eti = new EventTrackInfo();
            eti.CustomText = customText;
            eti.CustomValue = customValue;
            eti.Group = group;
            // The public overload returns at once. All validation, mutex waits and logging happen
            // on a pool thread, so errors appear only in the error log.
            ThreadPool.QueueUserWorkItem(EventTrack, eti);

        }

        /// <summary>
        ///     Log custom application events to the Veltefen log.
        /// </summary>
        /// <param name="parameters">Used by ThreadPool</param>
        private static void EventTrack(Object parameters)
        {
            try
            {
                EventTrackInfo eti = (EventTrackInfo)parameters;
                String group = eti.Group;
                String customText = eti.CustomText;
                double? customValue = eti.CustomValue;

                // tbc is read on the pool thread. If it is null, the outer catch reports this as
                // an Eti parsing error.
                if (tbc.MultiSessionEnabled) {
                    FileHandler.LogError("App.EventTrack", "sessionID needs to be passed since multiSessionEnabled has been set to true.");
                    return;
                }

                try
                {
                    // for accurate event tracking responce is required to be pulled
                    using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                        startMutex.SetAccessControl(SecuritySettings);
                        startMutex.WaitOne(); //acquire lock
                        startMutex.ReleaseMutex(); //release lock
                    }


                    if (NewRegSucceeded)
                    {
                        if (config != null)
                        {
                            // this action can be disabled by setting MTime to CurrentUnixMs
                            if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                            {
                                // this action does not perform any work in the main thread as of version 1.2.0
                                if (config.FTFlag == 1)
                                {
                                    // check feature list for length
                                    customText = customText.Replace('|', '_');
                                    // A null group throws here. The public overloads pass
                                    // string.Empty, not null, for this reason.
                                    group = group.Replace('|', '_');

                                    if (!string.IsNullOrEmpty(group))
                                    {
                                        customText = group + "|" + customText;
                                        // The limit is 41 with a group and 40 without, which
                                        // leaves room for the separator. For example, "Tools" plus
                                        // "|" plus a 40-character name gives 46, cut to 41.
                                        if (customText.Length > 41)
                                        {
                                            customText = customText.Substring(0, 41);
                                        }
                                    }
                                    else
                                    {
                                        if (customText.Length > 40)
                                        {
                                            customText = customText.Substring(0, 40);
                                        }
                                    }
                                    // Escaping runs after truncation, so the stored name can be
                                    // longer than 41 characters once backslashes and '>' are
                                    // escaped.
                                    customText = customText.Replace(';', '_');
                                    customText = customText.Replace("\n", "  ");
                                    customText = customText.Replace("\\", "\\\\");
                                    customText = customText.Replace(">", "\\>");

                                    Boolean found = false;
                                    lock (FTListLocker)
                                    {
                                        foreach (Feature f in config.FeatureList)
                                        {
                                            // Known features are matched without regard to case or
                                            // surrounding spaces. New ones are added and saved,
                                            // and the shared lock keeps concurrent pool threads
                                            // from adding duplicates.
                                            if (f.FeatureName.ToLower().Trim().Equals(customText.ToLower().Trim()))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            config.FeatureList.Add(new Feature(customText, false));
                                            Config.Configuration.SaveConfig(config);
                                        }
                                    }

                                    // Only whitelisted names are logged as events. Whitelist
                                    // matching is exact and case-sensitive, unlike the
                                    // feature-list match above.
                                    if (config.FeatureWhitelist.Contains(customText))
                                    {
                                        if (!customValue.HasValue)
                                        {
                                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("App Event Track :> 0010 :> {0} ", customText)));
                                        }
                                        else
                                        {
                                            // The optional value is logged as a separate field
                                            // under a different event code.
                                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("App Event Track :> 0014 :> {0} :> {1} ", customText, customValue)));
                                        }
                                    }
                                }

                                ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            }
                        }
                        else
                        {
                            FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        }
                    }
                }
                catch (Exception errEvent)
                {
                    FileHandler.LogError("App.EventTrack", errEvent.Message);
                }
            }
            catch (Exception){
                FileHandler.LogError("App.EventTrack", "Error Parsing Eti Object");
            }
        }

        /// <summary>
        ///     Log custom application events to the Veltefen log.
        /// </summary>
        /// <param name="customText">
        ///     The custom text / event name to be logged. 
        ///     Use a short name in order to avoid character limit issues.
        /// </param>
        /// <param name="customValue">A double value that is logged with the event name</param>
        public static void EventTrack(String customText, double? customValue, String sessionID)
        {
            EventTrack(string.Empty, customText, customValue, sessionID);
        }

        public static void EventTrack(String customText, double? customValue)
        {
            EventTrack(string.Empty,customText, customValue);
        }

        /// <summary>
        ///     Log custom application events to the Veltefen log.
        /// </summary>
        /// <param name="parameters">Used by ThreadPool</param>
        private static void EventTrackWithSession(Object parameters)
        {
            try
            {
                EventTrackInfo eti = (EventTrackInfo)parameters;
                String group = eti.Group;
                String customText = eti.CustomText;
                double? customValue = eti.CustomValue;
                String sessionID = eti.SessionID;
                
                // This is the reverse of the check in EventTrack: a session ID is accepted only in
                // multi-session mode.
                if (!tbc.MultiSessionEnabled) {
                    FileHandler.LogError("App.EventTrack", "sessionID can only be passed if multiSessionEnabled has been set to true.");
                    return;
                }

                try
                {
                    // for accurate event tracking responce is required to be pulled
                    using (var startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + HashedFilePath)) {
                        startMutex.SetAccessControl(SecuritySettings);
                        startMutex.WaitOne(); //acquire lock
                        startMutex.ReleaseMutex(); //release lock
                    }


                    if (NewRegSucceeded)
                    {
                        if (config != null)
                        {
                            // this action can be disabled by setting MTime to CurrentUnixMs
                            if (config.MTime < DateTimeUtilities.CurrentUnixMs())
                            {
                                // this action does not perform any work in the main thread as of version 1.2.0
                                if (config.FTFlag == 1)
                                {
                                    // check feature list for length
                                    customText = customText.Replace('|', '_');
                                    group = group.Replace('|', '_');

                                    if (!string.IsNullOrEmpty(group))
                                    {
                                        customText = group + "|" + customText;
                                        if (customText.Length > 41)
                                        {
                                            customText = customText.Substring(0, 41);
                                        }
                                    }
                                    else
                                    {
                                        if (customText.Length > 40)
                                        {
                                            customText = customText.Substring(0, 40);
                                        }
                                    }

                                    customText = customText.Replace(';', '_');
                                    customText = customText.Replace("\n", "  ");
                                    customText = customText.Replace("\\", "\\\\");
                                    customText = customText.Replace(">", "\\>");

                                    lock (FTListLocker)
                                    {
                                        Boolean found = false;
                                        foreach (Feature f in config.FeatureList)
                                        {
                                            if (f.FeatureName.ToLower().Trim().Equals(customText.ToLower().Trim()))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            config.FeatureList.Add(new Feature(customText, false));
                                            Config.Configuration.SaveConfig(config);
                                        }
                                    }

                                    if (config.FeatureWhitelist.Contains(customText))
                                    {
                                        if (!customValue.HasValue)
                                        {
                                            // Differs from the single-session event format only by
                                            // the trailing spaces and the session ID attached to
                                            // the event.
                                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("App Event Track :> 0010 :> {0}   ", customText), sessionID));
                                        }
                                        else
                                        {
                                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent, new CustomEvent(string.Format("App Event Track :> 0014 :> {0} :> {1} ", customText, customValue), sessionID));
                                        }
                                    }
                                }

                                ThreadPool.QueueUserWorkItem(Config.Configuration.CheckCallHomeThresholdExceeded);
                            }
                        }
                        else
                        {
                            FileHandler.LogError("App.Start was not called resulting in Veltefen failing to initialize. Make sure App.start is called before any other function.");
                        }
                    }
                }
                catch (Exception errEvent)
                {
                    FileHandler.LogError("App.EventTrack", errEvent.Message);
                }
            }
            catch (Exception){
                FileHandler.LogError("App.EventTrack", "Error Parsing Eti Object");
            }
        }

       /// <summary>
        ///     Log custom application events to the Veltefen log.
        /// </summary>
        /// <param name="group">Group Name of Featurelist Item</param>
        /// <param name="customText">
        ///     The custom text / event name to be logged. 
        ///     Use a short name in order to avoid character limit issues.
        /// </param>
        /// <param name="customValue">A double value that is logged with the event name</param>
        public static void EventTrack(String group,String customText, double? customValue, String sessionID)
        {
            EventTrackInfo eti = new EventTrackInfo();
            eti.CustomText = customText;
            eti.CustomValue = customValue;
            eti.Group = group;
            eti.SessionID = sessionID;
            // Queues the session variant so the caller never waits on mutexes or config saves.
            ThreadPool.QueueUserWorkItem(EventTrackWithSession, eti);

        }
   }
}
