/*
 * Drives the static App library end to end against the instance that TrackerFixture started, and
 * checks each call through the client's files (tbconfig.xml, tblog.log, tbDebug.log, tbinfo.xml)
 * and the call-home server's data files (clients.txt, requests.log, uploads.log). Every test
 * shares that one started library. A test that changes App.config, App.tbc, the call-home URL, the
 * start status or session settings puts them back in a finally block so the next test sees the
 * started state. Log checks poll through the fixture, because events are written on pool threads
 * and may already have been uploaded. Some tests start extra server processes with altered
 * settings, point the library at them and kill them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Veltefen.Tracker.Config;
using Veltefen.Tracker.SystemInfo;
using Veltefen.Tracker.Transmit;
using Xunit;

namespace Veltefen.Tracker.Tests
{
    /// <summary>
    /// The public calls, through the started library and the call-home stand-in.
    /// </summary>
    [Collection("Tracker")]
    public class AppTests
    {
        /// <summary>
        /// Shared by every class in the "Tracker" collection; xUnit builds it once and passes it to
        /// each test class's constructor.
        /// </summary>
        private readonly TrackerFixture tracker;

        public AppTests(TrackerFixture tracker)
        {
            this.tracker = tracker;
        }

        [Fact]
        public void StartRegistersWithTheServer()
        {
            // The fixture's constructor already ran Start and waited until the status left
            // Loading, so these checks only read what the start left behind.
            Assert.Equal(StartStatusEnum.OK, App.StartStatus);
            Assert.True(App.IsConfigLoaded);
            // The server records a registered client as its ClientID followed by a colon in
            // clients.txt.
            Assert.Contains(App.config.ClientID + ":", tracker.ServerFile("clients.txt"));
            Assert.Contains("<ClientID>" + App.config.ClientID + "</ClientID>", tracker.Read("tbconfig.xml"));
            Assert.DoesNotContain("PlatformNotSupported", tracker.Read("tbDebug.log"));
        }

        [Fact]
        public void StartOnAnInaccessiblePathReleasesItsLocks()
        {
            // The path is the existing tbconfig.xml file followed by a separator, so it names a
            // folder inside a file.
            TBConfig inaccessible = new TBConfig();
            // A folder below a file can't be opened.
            inaccessible.FilePath = tracker.Folder + "tbconfig.xml" + Path.DirectorySeparatorChar;
            // The names are built from the same prefixes and the started library's HashedFilePath,
            // so these handles refer to the library's own named mutexes.
            string configMutex = @"Global\VeltefenConfigMutex" + App.HashedFilePath;
            string debugMutex = @"Global\VeltefenDebugMutex" + App.HashedFilePath;
            // Open handles, as another process waiting on them would hold.
            using (new Mutex(false, configMutex))
            using (new Mutex(false, debugMutex))
            {
                try
                {
                    App.Start(inaccessible);
                    Assert.Equal(StartStatusEnum.PathInaccessible, App.StartStatus);
                }
                finally
                {
                    // A failed Start leaves the status at PathInaccessible; it is set back to OK
                    // so later tests still see a started library.
                    App.startStatus = StartStatusEnum.OK;
                }
                // Free waits up to two seconds from another thread; false would mean Start
                // returned on the failure path still holding the lock.
                Assert.True(TrackerFixture.Free(configMutex));
                Assert.True(TrackerFixture.Free(debugMutex));
            }
        }

        [Fact]
        public void ConfigLoadWithABadProxyAddressReleasesTheConfigLock()
        {
            string configMutex = @"Global\VeltefenConfigMutex" + App.HashedFilePath;
            // Loading replaces App.config, so the loaded object is kept to be put back afterwards.
            ConfigurationObj loaded = App.config;
            App.config.Proxy = new TBProxy();
            App.config.Proxy.Address = "not a proxy address";
            // Saved first, so LoadConfig reads the unusable proxy address from disk.
            Configuration.SaveConfig(App.config);
            using (new Mutex(false, configMutex))
            {
                try
                {
                    // As the timer reloads it after a failed registration.
                    Configuration.LoadConfig(tracker.Config);
                }
                finally
                {
                    // The earlier object goes back with no proxy and is saved again, so later
                    // syncs don't read the bad address.
                    App.config = loaded;
                    App.config.Proxy = null;
                    Configuration.SaveConfig(App.config);
                }
                Assert.True(TrackerFixture.Free(configMutex));
            }
        }

        [Fact]
        public void FirstSyncSendsSystemInformationAndUploadsTheLog()
        {
            // This first sync ran while the fixture was being built; the constructor waited for
            // uploads.log to appear.
            string requests = tracker.ServerFile("requests.log");
            Assert.Contains("****SYSINFO", requests);
            // The trailing newline ends the field, so for example 4 processors can't match a
            // logged 40.
            Assert.Contains("PROCESSORCOUNT:" + Environment.ProcessorCount + "\n", requests);
            // RAM must be a positive whole number with no leading zero, on a line of its own.
            Assert.Matches(new Regex("\nRAM:[1-9][0-9]*\n"), requests);
            Assert.Contains(":> 0001", tracker.ServerFile("uploads.log"));
        }

        [Fact]
        public void EventTrackLogsOnlyWhitelistedEvents()
        {
            // Only Tests|Whitelisted is in the server's ftwhitelist setting.
            App.EventTrack("Tests", "Whitelisted", 2.5);
            App.EventTrack("Tests", "Other", null);

            Assert.True(tracker.Logged("0014 :> Tests|Whitelisted :> 2.5"));
            // The other event still reaches FeatureList; waiting for that shows its tracking has
            // finished before its absence from the log is checked.
            Assert.True(TrackerFixture.WaitFor(() => App.config.FeatureList.Exists(f => f.FeatureName == "Tests|Other")));
            Assert.False(tracker.Logged("Tests|Other"));
        }

        [Fact]
        public void SessionsLogTheirEventsUnderTheirIds()
        {
            // The fixture started in single-session mode; Start makes this table only for
            // multi-session mode.
            App.sessionsInfoDic = new Dictionary<string, SessionInfo>();
            // Turned off again in the finally block so the remaining tests run in single-session
            // mode.
            tracker.Config.MultiSessionEnabled = true;
            try
            {
                App.SessionStart("session-a");
                App.SessionStart("session-b");
                // The trailing space makes the match end at the session id.
                Assert.True(tracker.Logged("0012 :> session-a "));
                Assert.True(tracker.Logged("0012 :> session-b "));

                App.EventTrack("Tests", "Whitelisted", 4, "session-a");
                Assert.True(LoggedUnder("session-a", "0014 :> Tests|Whitelisted :> 4 "));

                App.SessionStop("session-a");
                App.SessionStop("session-b");
                // Each stop line must be found under its own session's id.
                Assert.True(LoggedUnder("session-a", "0013"));
                Assert.True(LoggedUnder("session-b", "0013"));
            }
            finally
            {
                tracker.Config.MultiSessionEnabled = false;
            }
        }

        [Fact]
        public void SessionCallsBeforeStartReturnQuietly()
        {
            TBConfig started = App.tbc;
            // With no TBConfig set, the session calls must return without throwing; the test fails
            // only on an exception.
            App.tbc = null;
            try
            {
                App.SessionStart("early");
                App.SessionStop("early");
            }
            finally
            {
                App.tbc = started;
            }
        }

        /// <summary>
        /// Matches " :&gt; id :&gt; digits :&gt; event" in the local log and the uploads together,
        /// polling for up to 15 seconds. For example, session-a with "0013" matches " :&gt;
        /// session-a :&gt; 150 :&gt; 0013".
        /// </summary>
        private bool LoggedUnder(string sessionID, string evnt)
        {
            Regex line = new Regex(" :> " + sessionID + " :> [0-9]+ :> " + Regex.Escape(evnt));
            return TrackerFixture.WaitFor(() => line.IsMatch(tracker.Read("tblog.log") + tracker.ServerFile("uploads.log")));
        }

        [Fact]
        public void ExceptionTrackLogsTheException()
        {
            App.ExceptionTrack("TestClass", "TestMethod", new InvalidOperationException("broken"));

            // The line joins the class name, the method name and the exception's message with " :>
            // ".
            Assert.True(tracker.Logged("0008 :> TestClass :> TestMethod :> broken"));
        }

        [Fact]
        public void MessageCheckHandsOutTheServersMessagesInTurn()
        {
            string message;
            MessageType type;
            // The result counts the messages still waiting, including the one handed out: 2, then
            // 1, then 0. Type 1 comes from the "message:1:" settings.
            Assert.Equal(2, App.MessageCheck(out message, out type));
            Assert.Equal("First message", message);
            Assert.Equal(1, (int)type);

            // This overload takes a type filter instead of returning the type; AllMessageType
            // accepts any type.
            Assert.Equal(1, App.MessageCheck(out message, MessageType.AllMessageType));
            Assert.Equal("Second message", message);

            Assert.Equal(0, App.MessageCheck(out message, out type));
        }

        [Fact]
        public void VersionCheckReportsTheNewerVersion()
        {
            string version, friendly, download, changelog;
            Assert.Equal(VersionCheckReturn.NewerVersionAvailable, App.VersionCheck(out version, out friendly, out download, out changelog));
            Assert.Equal("2.0.0.0", version);
            Assert.Equal("2.0", friendly);
            // The server replaces {base} in its downloadurl setting with its own address.
            Assert.Equal(tracker.Url + "/download", download);
        }

        [Fact]
        public void KeyCheckAndKeyChangedSendTheKeyAndReadTheRefusal()
        {
            TBLicenseInfo check = App.KeyCheck("TEST-KEY-1");
            // Longer than one 100-byte block.
            string longKey = "TEST-KEY-2-" + new string('X', 120);
            // The key is 131 characters long, so it is sent in more than one block, yet the
            // request log must show it whole.
            TBLicenseInfo change = App.KeyChanged(longKey);

            foreach (TBLicenseInfo info in new[] { check, change })
            {
                // Both calls must read the same refusal flags from the server's answer.
                Assert.Equal(LicenseReturn.OK, info.Status);
                Assert.Equal(0, info.LicenseWhiteListed);
                Assert.Equal(1, info.LicenseExpired);
                Assert.Equal(0, info.LicenseActivated);
            }
            Assert.Contains("keycheck key\nTEST-KEY-1\n", tracker.ServerFile("requests.log"));
            Assert.Contains("keychange key\n" + longKey + "\n", tracker.ServerFile("requests.log"));
        }

        [Fact]
        public void KeyStatusChangeSavesAndLogsTheFlags()
        {
            App.KeyStatusChange(KeyType.Unknown, true, false, false, true);

            // The flags appear in the log line, and KeyExpired is saved to tbconfig.xml.
            Assert.True(tracker.Logged("0100 :> 0,1,1,0,0"));
            Assert.Contains("<KeyExpired>true</KeyExpired>", tracker.Read("tbconfig.xml"));
        }

        [Fact]
        public void SyncWaitsForTheThresholdThenSyncsAndUploads()
        {
            // The number of sync requests before the test, so only new ones are counted.
            int syncs = Regex.Matches(tracker.ServerFile("requests.log"), " sync\n").Count;
            App.Sync();
            Thread.Sleep(1500);
            // The last sync is within the 30-minute synctimethreshold, so Sync must send nothing
            // even after waiting 1.5 seconds.
            Assert.Equal(syncs, Regex.Matches(tracker.ServerFile("requests.log"), " sync\n").Count);

            App.EventTrack("Tests", "Whitelisted", 7);
            Assert.True(tracker.Logged("Tests|Whitelisted :> 7"));
            // 31 minutes ago is past the 30-minute threshold, so the next Sync goes through.
            App.config.LastSync = DateTime.Now.AddMinutes(-31);
            Configuration.SaveConfig(App.config);
            App.Sync();

            Assert.True(TrackerFixture.WaitFor(() => tracker.ServerFile("uploads.log").Contains("Tests|Whitelisted :> 7")));
            // Exactly one more sync request must reach the server.
            Assert.Equal(syncs + 1, Regex.Matches(tracker.ServerFile("requests.log"), " sync\n").Count);
        }

        [Fact]
        public void FailedSyncSendsItsFeaturesWithTheNextSync()
        {
            // Not whitelisted, so the feature is kept only in FeatureList and is not written to
            // the log.
            App.EventTrack("Tests", "Unsent", null);
            Assert.True(TrackerFixture.WaitFor(() => App.config.FeatureList.Exists(f => f.FeatureName == "Tests|Unsent")));

            string url = App.config.CallHomeUrl;
            // Nothing listens on loopback port 1, so this sync fails and returns false.
            App.config.CallHomeUrl = "http://127.0.0.1:1";
            try
            {
                Assert.False(CallHome.Sync(null, false));
            }
            finally
            {
                App.config.CallHomeUrl = url;
            }
            Assert.True(CallHome.Sync(null, false));
            // The next successful sync must still list the feature in FTlist, which shows the
            // failed sync kept it.
            Assert.Matches(new Regex("FTlist:[^\n]*Tests\\|Unsent"), tracker.ServerFile("requests.log"));
        }

        [Fact]
        public void NoLogAnswerWithAConfigBlockKeepsTheLog()
        {
            string noLogUrl;
            // A second server with uploadlog set to NOLOG; it shares ServerData, so it knows the
            // server key and the registered client.
            Process noLog = tracker.StartServer(out noLogUrl, TrackerFixture.Settings.Select(s => s == "uploadlog:1" ? "uploadlog:NOLOG" : s).ToArray());
            string url = App.config.CallHomeUrl;
            App.config.CallHomeUrl = noLogUrl;
            try
            {
                App.EventTrack("Tests", "Whitelisted", 13);
                Assert.True(tracker.Logged("Tests|Whitelisted :> 13 "));

                Assert.True(CallHome.Sync(null, false));
                // After this sync the event must still be in the local log.
                Assert.Contains("Tests|Whitelisted :> 13 ", tracker.Read("tblog.log"));
            }
            finally
            {
                App.config.CallHomeUrl = url;
                noLog.Kill();
            }
        }

        [Fact]
        public void EventTrackedDuringTheLogUploadIsKept()
        {
            // The sync answer sends the upload here, where an event is tracked before "accepted".
            string uploadUrl = "http://127.0.0.1:" + TrackerFixture.FreePort() + "/";
            // The test itself answers the upload, so it can control when the upload completes.
            HttpListener upload = new HttpListener();
            upload.Prefixes.Add(uploadUrl);
            upload.Start();
            string syncUrl;
            Process server = tracker.StartServer(out syncUrl, TrackerFixture.Settings.Select(s => s == "uploadlog:1" ? "uploadlog:" + uploadUrl : s).ToArray());
            string url = App.config.CallHomeUrl;
            App.config.CallHomeUrl = syncUrl;
            // Takes one upload request, tracks an event while that upload is still open, waits one
            // second, then answers "accepted".
            Thread answer = new Thread(() =>
            {
                HttpListenerContext context = upload.GetContext();
                App.EventTrack("Tests", "Whitelisted", 15);
                Thread.Sleep(1000);
                using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write("accepted");
                }
            });
            answer.Start();
            try
            {
                Assert.True(CallHome.Sync(null, false));
                answer.Join();
                // The event tracked during the upload must be found afterwards.
                Assert.True(tracker.Logged("Tests|Whitelisted :> 15 "));
            }
            finally
            {
                App.config.CallHomeUrl = url;
                upload.Close();
                server.Kill();
            }
        }

        [Fact]
        public void SessionCountSkipsTheSizeMarker()
        {
            string logPath = tracker.Folder + "tblog.log";
            string kept = tracker.Read("tblog.log");
            string session = App.config.SessionID;
            int threshold = App.config.FileSizeThresholdKB;
            try
            {
                // A session that ran 150 seconds, then a full log.
                File.WriteAllText(logPath, "2026-01-01T00:00:00 :> " + App.config.SEQ + "\n"
                    + "2026-01-01T00:00:00 :> " + session + " :> 0 :> 0012 :> " + session + " \n"
                    + "2026-01-01T00:02:30 :> " + session + " :> 150 :> 0014 :> Tests|Whitelisted :> 1 \n");
                // A zero-KB threshold lets the next tracked event mark the log as full.
                App.config.FileSizeThresholdKB = 0;
                App.config.LogFull = false;
                App.EventTrack("Tests", "Whitelisted", 14);
                Assert.True(TrackerFixture.WaitFor(() => tracker.Read("tblog.log").Contains(":> 9001")));

                // Expects one session and a time of 2 for the 150-second session; the ":> 9001"
                // line must not add a session.
                Assert.Equal(new long[] { 1, 2 }, FileHandler.GetLogSessionCountAndTime());
            }
            finally
            {
                App.config.FileSizeThresholdKB = threshold;
                App.config.LogFull = false;
                Configuration.SaveConfig(App.config);
                // Read returns "" for a missing file, so no log existed before the test and the
                // written one is deleted.
                if (kept == "")
                {
                    File.Delete(logPath);
                }
                else
                {
                    File.WriteAllText(logPath, kept);
                }
            }
        }

        [Fact]
        public void ConfigChangeStoresTheNewProductDetails()
        {
            // A fresh config with no BuildKey, carrying only the URL, the folder and the product
            // details.
            TBConfig config = new TBConfig();
            config.URL = tracker.Url;
            config.FilePath = tracker.Folder;
            config.ProductID = "tests";
            config.ProductVersion = "1.1.0.0";
            App.ConfigChange(config);

            Assert.Equal("1.1.0.0", App.config.ProdVer);
            Assert.Contains("<ProdVer>1.1.0.0</ProdVer>", tracker.Read("tbconfig.xml"));
            // The stored build key must still equal the fixture config's build key.
            Assert.Equal(tracker.Config.BuildKey, App.config.BuildKey);
        }

        [Fact]
        public void PrivacyModeHighDropsMachineDetails()
        {
            App.SetPrivacyMode(TBPrivacyMode.High);
            Assert.Equal(TBPrivacyMode.High, App.GetPrivacyMode());
            // In High mode, tbinfo.xml is rewritten with an empty MAC address list.
            Assert.Empty(StoredSysInfo().MACAddress);

            App.SetPrivacyMode(TBPrivacyMode.Off);
            // Setting Off reads back as Full.
            Assert.Equal(TBPrivacyMode.Full, App.GetPrivacyMode());
            Assert.Equal(Machine.GetMacAddresses(), StoredSysInfo().MACAddress);
        }

        private SysInfoObj StoredSysInfo()
        {
            // Reads the system information that the library stored in the client folder.
            return (SysInfoObj)Common.DeserializeObject(typeof(SysInfoObj), tracker.Folder + "tbinfo.xml");
        }

        [Fact]
        public void ConnectionCheckReachesOnlyALiveServer()
        {
            Assert.Equal(ConnectionReturn.ConnectionOK, App.ConnectionCheck(tracker.Url));
            // Nothing listens on loopback port 1, so the check must report an error.
            Assert.Equal(ConnectionReturn.ConnectionError, App.ConnectionCheck("http://127.0.0.1:1"));
        }

        [Fact]
        public void StopLogsTheStopAndUploads()
        {
            App.Stop(true);

            // The stop must reach the server's uploads as a ":> 0002" line.
            Assert.True(TrackerFixture.WaitFor(() => tracker.ServerFile("uploads.log").Contains(":> 0002")));
        }
    }
}
