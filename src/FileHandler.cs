/*
 * Appends tracking events to a shared text log, tblog.log, and error entries to tbDebug.log, both
 * named by prefixing App.tbc.FilePath, and reads the log back for counts and times, its sequence
 * number or a gzip copy. Reads, writes and deletes of each file run under a named Global mutex
 * built from App.HashedFilePath, so processes using the same value take turns. The log's first
 * line carries a sequence number mirrored in App.config.SEQ, and the event writers compare the two
 * to decide whether to adopt the file's number or start a new log. SessionInfo records turn each
 * event's first field into seconds elapsed within the current log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;

namespace Veltefen.Tracker
{
    /// <summary>
    /// Per-session timing for the event log: currLogSeqNum is the log sequence number the session's
    /// times refer to, currLogStartTime is the point its elapsed seconds are measured from, and
    /// lastEventTime is the time of its most recent event.
    /// </summary>
    class SessionInfo
    {
        public long currLogSeqNum;
        public DateTime currLogStartTime;
        public DateTime lastEventTime;

        /// <summary>
        /// Both times start at startTime, so while logSeqNum equals App.config.SEQ the session's
        /// events report seconds since startTime.
        /// </summary>
        public SessionInfo(DateTime startTime, long logSeqNum)
        {
            currLogStartTime = startTime;
            lastEventTime = startTime;
            currLogSeqNum = logSeqNum;
        }
    }

    class FileHandler
    {
        internal string getFilePath(FileLocation fileLocation, string fileValue)
        {
            String filePath = "";

            switch (fileLocation)
            {
                case FileLocation.Default:
                    break;
                case FileLocation.StringPath:
                    break;
                case FileLocation.RegistryKey:
                    break;
            }

            return filePath;
        }

        private void getPathFromRegistry()
        {

        }

        /// <summary>
        /// Unpacks a CustomEvent and passes its text and session id on; any other argument type
        /// makes the cast throw here, before the string overload's try block.
        /// </summary>
        internal static void LogEvent(object evnt)
        {
            CustomEvent evt = (CustomEvent)evnt;
            LogEvent(evt.evnt, evt.sessionID);
        }

        /// <summary>
        /// Writes one event the way LogEvent does, with three differences: it never creates a
        /// missing log, it waits at most 3000 ms for each hold of the log mutex, and when the log's
        /// sequence number is below App.config.SEQ it returns without writing instead of starting a
        /// new log.
        /// </summary>
        internal static void LogStopNoSync(string evnt, string userSessionID)
        {
            try
            {
                // Nothing is logged unless a configuration is loaded and PrivacyMode is
                // TBPrivacyMode.Full; LogEvent applies the same gate.
                if (App.config != null && App.config.PrivacyMode == TBPrivacyMode.Full)
                {
                    string tbLogFile;

                    // FilePath is used as a plain prefix, so it must carry its own trailing
                    // separator: "logs\" gives "logs\tblog.log". An empty value means the current
                    // directory.
                    if (App.tbc.FilePath.Equals(string.Empty))
                    {
                        tbLogFile = "tblog.log";
                    }
                    else
                    {
                        tbLogFile = App.tbc.FilePath + "tblog.log";
                    }

                    if (!File.Exists(tbLogFile))
                    {
                        return;
                    }

                    string sequenceLine = string.Empty;

                    // The Global\ prefix puts the name in the machine-wide kernel namespace, so
                    // processes in every session share one mutex per HashedFilePath value;
                    // SetAccessControl applies App.SecuritySettings to it.
                    using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                    {
                        m.SetAccessControl(App.SecuritySettings);
                        try
                        {
                            if (m.WaitOne(3000))
                            {

                                using (TextReader reader = new StreamReader(tbLogFile))
                                {
                                    sequenceLine = reader.ReadLine();
                                    // The header line is "<timestamp> :> <sequence>", as
                                    // CreateLogFile writes it. The "s" timestamp holds colons but
                                    // no ">", so the split yields two parts, and fields[1], " 7"
                                    // for sequence 7, trims to 7.
                                    string[] fields = Regex.Split(sequenceLine, ":>");
                                    sequenceLine = fields[1];
                                    reader.Close();
                                    reader.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            m.ReleaseMutex();
                            m.Close();
                        }
                    }

                    long sequenceFromLog = Convert.ToInt64(sequenceLine.Trim());

                    // A larger number in the file is copied into App.config.SEQ without a save at
                    // this point; a smaller one ends the call with nothing written. Example: SEQ 7
                    // with file 9 sets SEQ to 9 and continues, while SEQ 7 with file 5 returns.
                    if (App.config.SEQ != sequenceFromLog)
                    {
                        if (sequenceFromLog > App.config.SEQ)
                        {
                            App.config.SEQ = sequenceFromLog;
                        }
                        else
                        {
                            return;
                        }
                    }

                    using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                    {
                        try
                        {
                            m.SetAccessControl(App.SecuritySettings);

                            if (m.WaitOne(3000))
                            {
                                FileInfo fi = new FileInfo(tbLogFile);

                                // Size is compared in whole kilobytes using integer division. With
                                // a threshold of 1024, a 1,048,575-byte file counts as 1023 KB and
                                // is still written to, while a 1,048,576-byte file counts as 1024
                                // KB and takes the full-log branch.
                                if (App.config.FileSizeThresholdKB > fi.Length / 1024)
                                {
                                    // The event text is split on " :> ". Its first field is
                                    // replaced with elapsed seconds and its second is read as the
                                    // event code, so in the multi-session branch for a known
                                    // session, text without a separator makes arr[1] throw and the
                                    // catch logs it.
                                    var arr = Regex.Split(evnt, " :> ");
                                    if (App.tbc.MultiSessionEnabled)
                                    {
                                        if (userSessionID != null && App.sessionsInfoDic.ContainsKey(userSessionID))
                                        {
                                            // A sequence number that differs from the session's
                                            // means a new log has begun since its times were set,
                                            // so elapsed time restarts from the session's last
                                            // event. Example: last event at 10:20 under sequence
                                            // 4, log now at 5, and an event at 10:25 gives 300
                                            // seconds.
                                            if (App.sessionsInfoDic[userSessionID].currLogSeqNum != App.config.SEQ)
                                            {
                                                App.sessionsInfoDic[userSessionID].currLogStartTime = App.sessionsInfoDic[userSessionID].lastEventTime;
                                                App.sessionsInfoDic[userSessionID].currLogSeqNum = App.config.SEQ;
                                            }

                                            // Whole seconds since currLogStartTime, truncated by
                                            // the int cast: 299.9 s becomes 299.
                                            arr[0] = ((int)(DateTime.UtcNow - App.sessionsInfoDic[userSessionID].currLogStartTime).TotalSeconds).ToString();

                                            if (arr[1] != "0017" && arr[1] != "0018")
                                            {
                                                App.sessionsInfoDic[userSessionID].lastEventTime = DateTime.UtcNow;
                                            }

                                            // Code 0013 drops the session's entry, so later events
                                            // with that id get "0" unless the id is added to the
                                            // dictionary again.
                                            if (arr[1] == "0013")
                                            {
                                                App.sessionsInfoDic.Remove(userSessionID);
                                            }
                                        }
                                        else
                                        {
                                            // In multi-session mode a null id, or one not in
                                            // App.sessionsInfoDic, gets zero elapsed seconds and
                                            // touches no timing state.
                                            arr[0] = "0";
                                        }
                                    }
                                    else
                                    {
                                        // Single-session mode keeps one App.appSessionInfo with
                                        // the same new-log restart rule, and every event updates
                                        // its last event time.
                                        if (App.appSessionInfo.currLogSeqNum != App.config.SEQ)
                                        {
                                            App.appSessionInfo.currLogStartTime = App.appSessionInfo.lastEventTime;
                                            App.appSessionInfo.currLogSeqNum = App.config.SEQ;
                                        }

                                        arr[0] = ((int)(DateTime.UtcNow - App.appSessionInfo.currLogStartTime).TotalSeconds).ToString();

                                        App.appSessionInfo.lastEventTime = DateTime.UtcNow;
                                    }

                                    // Rejoined with the same separator, the written line becomes
                                    // "<UTC time> :> <session> :> <seconds> :> <code> ...", which
                                    // GetLogSessionCountAndTime reads as fields 0 to 3.
                                    evnt = String.Join(" :> ", arr);

                                    using (System.IO.TextWriter sw = new System.IO.StreamWriter(tbLogFile, true))
                                    {
                                        string logEntry;

                                        if (userSessionID == null)
                                        {
                                            logEntry = String.Format("{0} :> {1} :> {2}", DateTime.UtcNow.ToString("s"), App.config.SessionID, evnt);
                                        }
                                        else
                                        {
                                            logEntry = String.Format("{0} :> {1} :> {2}", DateTime.UtcNow.ToString("s"), userSessionID, evnt);
                                        }

                                        sw.WriteLine(logEntry);
                                        sw.Close();
                                    }

                                    // The dictionary is checked again because code 0013 may have
                                    // removed the session above.
                                    if (App.tbc.MultiSessionEnabled)
                                    {
                                        if (userSessionID != null && App.sessionsInfoDic.ContainsKey(userSessionID))
                                        {
                                            App.sessionsInfoDic[userSessionID].lastEventTime = DateTime.UtcNow;
                                        }
                                    }
                                    else
                                    {
                                        App.appSessionInfo.lastEventTime = DateTime.UtcNow;
                                    }
                                }
                                else
                                {
                                    // LogFull makes the 9001 marker line appear only once per log;
                                    // it is saved at once and stays set until CreateLogFile clears
                                    // it.
                                    if (!App.config.LogFull)
                                    {
                                        using (System.IO.TextWriter sw = new System.IO.StreamWriter(tbLogFile, true))
                                        {
                                            string maxFileSizeReach;

                                            if (userSessionID == null)
                                            {
                                                maxFileSizeReach = string.Format("{0} :> {1} :> Reached maximum log size treshold: {2}KB :> 9001",
                                                    DateTime.UtcNow.ToString("s"), App.config.SessionID, App.config.FileSizeThresholdKB);
                                            }
                                            else
                                            {
                                                maxFileSizeReach = string.Format("{0} :> {1} :> Reached maximum log size treshold: {2}KB :> 9001",
                                                    DateTime.UtcNow.ToString("s"), userSessionID, App.config.FileSizeThresholdKB);
                                            }

                                            sw.WriteLine(maxFileSizeReach);
                                            sw.Close();
                                        }

                                        App.config.LogFull = true;
                                        Config.Configuration.SaveConfig(App.config);

                                    }
                                }
                            }
                        }
                        finally
                        {
                            m.ReleaseMutex();
                            m.Close();
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // Any failure, including a missing or malformed header, is recorded in the debug
                // log under the label "LogStop" and is not rethrown.
                LogError("LogStop", er.Message);
            }
        }

        /// <summary>
        /// Appends "&lt;local time&gt; :&gt; &lt;session&gt; :&gt; Erro: &lt;text&gt;" to
        /// tbDebug.log under the debug mutex, creating the file if needed. It uses DateTime.Now,
        /// whereas the event log uses UTC, and exceptions from the mutex and file work are
        /// swallowed.
        /// </summary>
        internal static void LogError(string errorText)
        {
            string tbDebugFile;

            if (App.tbc.FilePath.Equals(string.Empty))
            {
                tbDebugFile = "tbDebug.log";
            }
            else
            {
                tbDebugFile = App.tbc.FilePath + "tbDebug.log";
            }

            // Declared outside the try so the outer finally can close it if an exception skips the
            // Close inside; closing an already closed writer does nothing.
            System.IO.TextWriter sw = null;

            try
            {
                using (Mutex m = new Mutex(false, "Global\\VeltefenDebugMutex" + App.HashedFilePath))
                {
                    m.SetAccessControl(App.SecuritySettings);
                    m.WaitOne();
                    try
                    {
                        if (!File.Exists(tbDebugFile))
                        {
                            using (FileStream fs = File.Create(tbDebugFile))
                            {
                            }
                        }

                        sw = new System.IO.StreamWriter(tbDebugFile, true);

                        string sessionID = "NA";

                        // Before a configuration is loaded, the session column reads "NA".
                        if (App.config != null)
                        {
                            sessionID = App.config.SessionID;
                        }

                        string logEntry = string.Format("{0} :> {1} :> Erro: {2} ", DateTime.Now.ToString("s"), sessionID, errorText);

                        sw.WriteLine(logEntry);
                        // Closed while the lock is held, so the entry is on disk before the next
                        // writer opens the file.
                        sw.Close();
                    }
                    finally
                    {
                        // Released on failure too, so other writers do not wait forever.
                        m.ReleaseMutex();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }


        }

        /// <summary>
        /// Same locking and file handling as the one-argument overload, but the path is built
        /// inside the try, so a failure there is swallowed too, and the entry names the method and
        /// the message separately.
        /// </summary>
        internal static void LogError(string method, string errMsg)
        {
            System.IO.TextWriter sw = null;

            try
            {
                string tbDebugFile;

                if (App.tbc.FilePath.Equals(string.Empty))
                {
                    tbDebugFile = "tbDebug.log";
                }
                else
                {
                    tbDebugFile = App.tbc.FilePath + "tbDebug.log";
                }
                using (Mutex m = new Mutex(false, "Global\\VeltefenDebugMutex" + App.HashedFilePath))
                {
                    m.SetAccessControl(App.SecuritySettings);
                    m.WaitOne();
                    try
                    {
                        if (!File.Exists(tbDebugFile))
                        {
                            using (FileStream fs = File.Create(tbDebugFile))
                            {
                            }
                        }

                        sw = new System.IO.StreamWriter(tbDebugFile, true);

                        string sessionID = "NA";

                        if (App.config != null)
                        {
                            sessionID = App.config.SessionID;
                        }

                        string logEntry = string.Format("{0} :> {1} :> Method: {2} :> Error Message: {3}",
                                                        DateTime.Now.ToString("s"), sessionID, method, errMsg);

                        sw.WriteLine(logEntry);
                        sw.Close();
                    }
                    finally
                    {
                        m.ReleaseMutex();
                    }
                }
            }
            catch
            {

            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Deletes tblog.log under the log mutex if it exists; failures go to the debug log under
        /// the label "LogEvent". The next LogEvent call then finds no file and starts a new log
        /// through CreateLogFile.
        /// </summary>
        internal static void DeleteLogFile()
        {
            string tbLogFile;

            if (App.tbc.FilePath.Equals(string.Empty))
            {
                tbLogFile = "tblog.log";
            }
            else
            {
                tbLogFile = App.tbc.FilePath + "tblog.log";
            }

            try
            {
                using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                {
                    m.SetAccessControl(App.SecuritySettings);
                    try
                    {
                        m.WaitOne();

                        if (File.Exists(tbLogFile))
                        {
                            File.Delete(tbLogFile);
                        }
                    }
                    finally
                    {
                        m.ReleaseMutex();
                        m.Close();
                    }
                }
            }
            catch (Exception er)
            {
                LogError("LogEvent", er.Message);
            }
        }

        /// <summary>
        /// Starts an empty log holding only the header line, and only in TBPrivacyMode.Full;
        /// App.config must be loaded, since it is used without a null check.
        /// </summary>
        internal static void CreateLogFile(string filePath)
        {
            if (App.config.PrivacyMode == TBPrivacyMode.Full)
            {
                using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                {
                    m.SetAccessControl(App.SecuritySettings);
                    m.WaitOne();

                    try
                    {
                        // SEQ is raised and saved before the file is rewritten, so the saved
                        // configuration already carries the number the new header shows. Example:
                        // SEQ 7 becomes 8, and the header reads "<UTC time> :> 8".
                        App.config.SEQ += 1;
                        Config.Configuration.SaveConfig(App.config);

                        // Truncates any existing log, discarding its events, before the header is
                        // appended.
                        File.WriteAllText(filePath, string.Empty);

                        using (System.IO.TextWriter sw = new System.IO.StreamWriter(filePath, true))
                        {
                            // The header is "<UTC time> :> <SEQ>", the two-field line that the
                            // readers split on ":>".
                            string logEntry = string.Format("{0} :> {1}", DateTime.UtcNow.ToString("s"), App.config.SEQ);

                            sw.WriteLine(logEntry);
                            sw.Flush();
                            sw.Close();
                            sw.Dispose();
                        }
                        // Clearing LogFull lets the 9001 marker be written again when the new log
                        // fills; the configuration is saved a second time for this.
                        App.config.LogFull = false;
                        Config.Configuration.SaveConfig(App.config);
                    }
                    finally
                    {
                        m.ReleaseMutex();
                        m.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one event to the log, creating the log first if it does not exist and waiting on
        /// the mutex without a time limit; the event handling and the size check match
        /// LogStopNoSync.
        /// </summary>
        internal static void LogEvent(string evnt, string userSessionID)
        {
            try
            {

                if (App.config != null && App.config.PrivacyMode == TBPrivacyMode.Full)
                {
                    string tbLogFile;

                    if (App.tbc.FilePath.Equals(string.Empty))
                    {
                        tbLogFile = "tblog.log";
                    }
                    else
                    {
                        tbLogFile = App.tbc.FilePath + "tblog.log";
                    }

                    if (!File.Exists(tbLogFile))
                    {
                        CreateLogFile(tbLogFile);
                    }
                    else
                    {
                        //Read the SEQ num from the logfile
                        string sequenceLine = string.Empty;

                        using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                        {
                            m.SetAccessControl(App.SecuritySettings);
                            m.WaitOne();
                            try
                            {
                                using (TextReader reader = new StreamReader(tbLogFile))
                                {
                                    sequenceLine = reader.ReadLine();
                                    string[] fields = Regex.Split(sequenceLine, ":>");
                                    sequenceLine = fields[1];
                                    reader.Close();
                                    reader.Dispose();
                                }
                            }
                            finally
                            {
                                m.ReleaseMutex();
                                m.Close();
                            }
                        }

                        long sequenceFromLog = Convert.ToInt64(sequenceLine.Trim());

                        // A larger number in the file is copied into App.config.SEQ; a smaller one
                        // makes CreateLogFile start a fresh log numbered one past SEQ. Example:
                        // SEQ 7 with file 5 gives SEQ 8 and an emptied log whose header holds 8.
                        if (App.config.SEQ != sequenceFromLog)
                        {
                            if (sequenceFromLog > App.config.SEQ)
                            {
                                App.config.SEQ = sequenceFromLog;
                            }
                            else
                            {
                                CreateLogFile(tbLogFile);
                            }
                        }
                    }

                    using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                    {
                        try
                        {
                            m.SetAccessControl(App.SecuritySettings);
                            // Waits without a time limit, so a process holding the log mutex
                            // blocks this call until it releases it.
                            m.WaitOne();
                            FileInfo fi = new FileInfo(tbLogFile);

                            // Past the threshold no event is written, only the one-time 9001 line
                            // described for LogStopNoSync.
                            if (App.config.FileSizeThresholdKB > fi.Length / 1024)
                            {
                                var arr = Regex.Split(evnt, " :> ");
                                if (App.tbc.MultiSessionEnabled)
                                {
                                    if (userSessionID != null && App.sessionsInfoDic.ContainsKey(userSessionID))
                                    {
                                        if (App.sessionsInfoDic[userSessionID].currLogSeqNum != App.config.SEQ)
                                        {
                                            App.sessionsInfoDic[userSessionID].currLogStartTime = App.sessionsInfoDic[userSessionID].lastEventTime;
                                            App.sessionsInfoDic[userSessionID].currLogSeqNum = App.config.SEQ;
                                        }

                                        arr[0] = ((int)(DateTime.UtcNow - App.sessionsInfoDic[userSessionID].currLogStartTime).TotalSeconds).ToString();

                                        if (arr[1] != "0017" && arr[1] != "0018")
                                        {
                                            App.sessionsInfoDic[userSessionID].lastEventTime = DateTime.UtcNow;
                                        }

                                        if (arr[1] == "0013")
                                        {
                                            App.sessionsInfoDic.Remove(userSessionID);
                                        }
                                    }
                                    else
                                    {
                                        arr[0] = "0";
                                    }
                                }
                                else
                                {
                                    if (App.appSessionInfo.currLogSeqNum != App.config.SEQ)
                                    {
                                        App.appSessionInfo.currLogStartTime = App.appSessionInfo.lastEventTime;
                                        App.appSessionInfo.currLogSeqNum = App.config.SEQ;
                                    }

                                    arr[0] = ((int)(DateTime.UtcNow - App.appSessionInfo.currLogStartTime).TotalSeconds).ToString();

                                    App.appSessionInfo.lastEventTime = DateTime.UtcNow;
                                }

                                evnt = String.Join(" :> ", arr);

                                using (System.IO.TextWriter sw = new System.IO.StreamWriter(tbLogFile, true))
                                {
                                    string logEntry;

                                    if (userSessionID == null)
                                    {
                                        logEntry = String.Format("{0} :> {1} :> {2}", DateTime.UtcNow.ToString("s"), App.config.SessionID, evnt);
                                    }
                                    else
                                    {
                                        logEntry = String.Format("{0} :> {1} :> {2}", DateTime.UtcNow.ToString("s"), userSessionID, evnt);
                                    }

                                    sw.WriteLine(logEntry);
                                    sw.Close();
                                }

                                if (App.tbc.MultiSessionEnabled)
                                {
                                    if (userSessionID != null && App.sessionsInfoDic.ContainsKey(userSessionID))
                                    {
                                        App.sessionsInfoDic[userSessionID].lastEventTime = DateTime.UtcNow;
                                    }
                                }
                                else
                                {
                                    App.appSessionInfo.lastEventTime = DateTime.UtcNow;
                                }
                            }
                            else
                            {
                                if (!App.config.LogFull)
                                {
                                    using (System.IO.TextWriter sw = new System.IO.StreamWriter(tbLogFile, true))
                                    {
                                        string maxFileSizeReach;

                                        if (userSessionID == null)
                                        {
                                            maxFileSizeReach = string.Format("{0} :> {1} :> Reached maximum log size treshold: {2}KB :> 9001",
                                                DateTime.UtcNow.ToString("s"), App.config.SessionID, App.config.FileSizeThresholdKB);
                                        }
                                        else
                                        {
                                            maxFileSizeReach = string.Format("{0} :> {1} :> Reached maximum log size treshold: {2}KB :> 9001",
                                                DateTime.UtcNow.ToString("s"), userSessionID, App.config.FileSizeThresholdKB);
                                        }

                                        sw.WriteLine(maxFileSizeReach);
                                        sw.Close();
                                    }

                                    App.config.LogFull = true;
                                    Config.Configuration.SaveConfig(App.config);
                                }
                            }
                        }
                        finally
                        {
                            m.ReleaseMutex();
                            m.Close();
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // Failures go to the debug log under the label "LogEvent" and are not rethrown.
                LogError("LogEvent", er.Message);
            }
        }

        /// <summary>
        /// Scans the whole log and returns { count, minutes }: count is the number of code-0012
        /// lines, and minutes is the elapsed seconds gathered per session column, summed and
        /// divided by 60. Any failure, such as a missing file or a non-numeric seconds field,
        /// returns { 0, 0 }.
        /// </summary>
        internal static long[] GetLogSessionCountAndTime()
        {
            try
            {
                string tbLogFile;

                if (App.tbc.FilePath.Equals(string.Empty))
                {
                    tbLogFile = "tblog.log";
                }
                else
                {
                    tbLogFile = App.tbc.FilePath + "tblog.log";
                }


                // The log mutex is held for the whole scan, so writers using the same mutex wait
                // until it ends.
                using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                {
                    try
                    {
                        m.SetAccessControl(App.SecuritySettings);
                        m.WaitOne();

                        long count = 0;
                        long timeTaken = 0;

                        // Maps each session column to the elapsed seconds of its most recent
                        // counted line (0 right after a 0012), the value added to the total when
                        // 0012 or 0013 is seen or when the scan finishes.
                        Dictionary<string, long> dic = new Dictionary<string, long>();

                        string line = string.Empty;

                        using (StreamReader reader = new StreamReader(tbLogFile))
                        {
                            line = reader.ReadLine();

                            while (line != null)
                            {
                                var splittedLine = Regex.Split(line, " :> ");

                                // The header line has only two fields, so it is skipped here.
                                if (splittedLine.Length >= 4)
                                {
                                    // Codes 0017, 0018, 0001 and 0002 and the 9001 size marker, whose
                                    // third field is text, affect neither the count nor the time.
                                    if (splittedLine[3] != "0017" && splittedLine[3] != "0018" &&
                                        splittedLine[3] != "0001" && splittedLine[3] != "0002" && splittedLine[3] != "9001")
                                    {
                                        if (dic.ContainsKey(splittedLine[1]))
                                        {
                                            // For a session already seen, code 0013 adds the
                                            // seconds on its own line and forgets the session, so
                                            // its stored value is not added again at the end.
                                            if (splittedLine[3] == "0013")
                                            {
                                                timeTaken += long.Parse(splittedLine[2]);
                                                dic.Remove(splittedLine[1]);
                                            }
                                            else if (splittedLine[3] == "0012")
                                            {
                                                // For a session already seen, code 0012 adds the
                                                // stored seconds of its previous line, not this
                                                // line's, then stores 0 and counts one. Trace: lines
                                                // at 30 s (another code), 90 s (0012) and 200 s
                                                // (0013) for one session add 30 and 200, giving 230
                                                // s, count 1 and 3 minutes.
                                                timeTaken += dic[splittedLine[1]];
                                                dic[splittedLine[1]] = 0;
                                                count++;
                                            }
                                            else
                                            {
                                                // Any other counted code replaces the stored
                                                // seconds, so only the session's latest value is
                                                // kept.
                                                dic[splittedLine[1]] = long.Parse(splittedLine[2]);
                                            }
                                        }
                                        else
                                        {
                                            // The first counted line of a session only records its
                                            // seconds; a 0012 there is counted but adds no time
                                            // yet.
                                            if (splittedLine[3] == "0012")
                                            {
                                                count++;
                                            }

                                            dic[splittedLine[1]] = long.Parse(splittedLine[2]);
                                        }
                                    }
                                }

                                line = reader.ReadLine();
                            }

                            reader.Close();
                        }

                        // Sessions still in the map contribute the seconds of their last line.
                        foreach (KeyValuePair<string, long> pair in dic)
                        {
                            timeTaken += pair.Value;
                        }

                        // Integer division drops leftover seconds: 119 seconds reports 1 minute.
                        return new[] { count, timeTaken / 60 };
                    }
                    finally
                    {
                        m.ReleaseMutex();
                        m.Close();
                    }
                }
            }
            catch
            {
                return new long[] { 0, 0 };
            }
        }

        /// <summary>
        /// Returns the sequence number in the log's header line, or -1 if anything fails, such as a
        /// missing file or a header that does not parse.
        /// </summary>
        internal static long GetLogSeqNum()
        {
            try
            {
                using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                {
                    m.SetAccessControl(App.SecuritySettings);
                    m.WaitOne();

                    try
                    {
                        string tbLogFile;

                        if (App.tbc.FilePath.Equals(string.Empty))
                        {
                            tbLogFile = "tblog.log";
                        }
                        else
                        {
                            tbLogFile = App.tbc.FilePath + "tblog.log";
                        }

                        string sequenceLine = string.Empty;

                        using (StreamReader reader = new StreamReader(tbLogFile))
                        {
                            sequenceLine = reader.ReadLine();
                            reader.Close();
                        }

                        // A header such as "<timestamp> :> 12" gives 12; an empty file leaves
                        // sequenceLine null, the split throws, and the catch returns -1.
                        string[] fields = Regex.Split(sequenceLine, ":>");
                        sequenceLine = fields[1];
                        return Convert.ToInt64(sequenceLine.Trim());
                    }
                    finally
                    {
                        m.ReleaseMutex();
                        m.Close();
                    }
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the whole log gzip-compressed into a byte array, read under the log mutex. A
        /// read or compression failure is logged as "GZIP Compression", and the method returns
        /// whatever compressedData holds, which is null if the failure came before the copy.
        /// </summary>
        internal static byte[] CompressFile()
        {
            byte[] compressedData = null;

            using (Mutex m = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
            {
                try
                {
                    m.SetAccessControl(App.SecuritySettings);
                    m.WaitOne();

                    int bytesRead = 0;
                    byte[] fileContents = null;
                    GZipStream zipStream = null;

                    string tbLogFile;

                    if (App.tbc.FilePath.Equals(string.Empty))
                    {
                        tbLogFile = "tblog.log";
                    }
                    else
                    {
                        tbLogFile = App.tbc.FilePath + "tblog.log";
                    }

                    FileStream fileToRead = null;

                    try
                    {
                        using (MemoryStream memStr = new MemoryStream())
                        {
                            // leaveOpen is true, so closing the gzip stream, which writes its
                            // final block and trailer, leaves memStr readable; otherwise
                            // memStr.Length below would fail on a closed stream.
                            using (zipStream = new GZipStream(memStr, CompressionMode.Compress, true))
                            {
                                using (fileToRead = new FileStream(tbLogFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    // The whole file is loaded into memory at once, in an array
                                    // sized from its length at open.
                                    fileContents = new byte[fileToRead.Length];
                                    bytesRead = fileToRead.Read(fileContents, 0, fileContents.Length);
                                    fileToRead.Close();
                                    fileToRead.Dispose();
                                }

                                zipStream.Write(fileContents, 0, fileContents.Length);

                                zipStream.Flush();
                                zipStream.Close();
                                zipStream.Dispose();

                                compressedData = new byte[memStr.Length];

                                // Rewound to the start because writing left the position at the
                                // end; the loop then copies memStr.Length bytes one at a time.
                                memStr.Position = 0;
                                bytesRead = 0;
                                while (bytesRead < memStr.Length)
                                {
                                    compressedData[bytesRead++] = Convert.ToByte(memStr.ReadByte());
                                }
                            }

                            memStr.Close();
                        }
                    }
                    catch (Exception r)
                    {
                        LogError("GZIP Compression", r.Message);
                    }
                    finally
                    {
                        if (zipStream != null)
                        {
                            try
                            {
                                zipStream.Close();
                                zipStream = null;
                            }
                            catch
                            {
                            }
                        }

                        if (fileToRead != null)
                        {
                            fileToRead.Close();
                            fileToRead = null;
                        }
                    }
                }
                finally
                {
                    m.ReleaseMutex();
                    m.Close();
                }
            }

            return compressedData;
        }

        /// <summary>
        /// Deletes tbinfo.xml and tbconfig.xml if present, each under its own hold of the config
        /// mutex; every exception is swallowed, so a failed delete is not reported.
        /// </summary>
        internal static void DeleteConfigandSysInfo()
        {
            string tbSysInfoFile;
            string tbConfigFile;


            try
            {

                if (App.tbc.FilePath.Equals(string.Empty))
                {
                    tbSysInfoFile = "tbinfo.xml";
                    tbConfigFile = "tbconfig.xml";
                }
                else
                {
                    tbSysInfoFile = App.tbc.FilePath + "tbinfo.xml";
                    tbConfigFile = App.tbc.FilePath + "tbconfig.xml";
                }

                lock (tbSysInfoFile)
                {
                    using (Mutex m = new Mutex(false, "Global\\VeltefenConfigMutex" + App.HashedFilePath))
                    {
                        m.SetAccessControl(App.SecuritySettings);
                        m.WaitOne();
                        try
                        {
                            if (File.Exists(tbSysInfoFile))
                            {
                                File.Delete(tbSysInfoFile);
                            }
                        }
                        finally
                        {
                            m.ReleaseMutex();
                        }
                    }

                    using (Mutex m = new Mutex(false, "Global\\VeltefenConfigMutex" + App.HashedFilePath))
                    {
                        m.SetAccessControl(App.SecuritySettings);
                        // The mutex is released between the two deletes, so another holder can run
                        // in between.
                        m.WaitOne();
                        try
                        {
                            if (File.Exists(tbConfigFile))
                            {
                                File.Delete(tbConfigFile);
                            }
                        }
                        finally
                        {
                            m.ReleaseMutex();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the decimal text of the hash code of the application's base directory string,
        /// which may begin with a minus sign.
        /// </summary>
        internal static string HashFilePath()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;

            return appPath.GetHashCode().ToString();
        }
    }
}
