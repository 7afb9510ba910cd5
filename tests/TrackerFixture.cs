using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Veltefen.Tracker.Tests
{
    /// <summary>
    /// App is static, so one started library serves every test: the call-home stand-in runs on a
    /// free loopback port, and the library is started against it as a host would.
    /// </summary>
    public sealed class TrackerFixture : IDisposable
    {
        public readonly string Url;
        public readonly string ServerData;
        public readonly string Folder;
        public readonly TBConfig Config = new TBConfig();
        private readonly Process server;

        public TrackerFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "veltefen-tests-" + Guid.NewGuid().ToString("N"));
            ServerData = Path.Combine(root, "server");
            Folder = Path.Combine(root, "client") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(ServerData);
            Directory.CreateDirectory(Folder);
            server = StartServer(out Url, Settings);

            Config.URL = Url;
            Config.FilePath = Folder;
            Config.ProductID = "tests";
            Config.ProductVersion = "1.0.0.0";
            App.Start(Config);
            WaitFor(() => App.StartStatus != StartStatusEnum.Loading);
            // The first sync uploads the log that Start began.
            WaitFor(() => File.Exists(Path.Combine(ServerData, "uploads.log")));
        }

        /// <summary>
        /// The fixture's settings for the call-home stand-in.
        /// </summary>
        public static readonly string[] Settings = {
            "synctimethreshold:30", "versiontimethreshold:0", "messagetimethreshold:0", "systemtimethreshold:24",
            "keytimethreshold:0", "ftflag:1", "ftwhitelist:Tests|Whitelisted", "uploadlog:1",
            "message:1:First message", "message:1:Second message",
            "newestversion:2.0.0.0", "newestfriendly:2.0", "downloadurl:{base}/download", "changelogurl:{base}/changelog" };

        /// <summary>
        /// Starts a call-home stand-in on a free loopback port. It keeps its data in ServerData,
        /// so a second one knows the server key and the registered client too.
        /// </summary>
        public Process StartServer(out string url, string[] settings)
        {
            string file = Path.Combine(Path.GetDirectoryName(ServerData), "callhome-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(file, settings);

            int port = FreePort();
            url = "http://127.0.0.1:" + port;

            // tests/bin/<configuration>/net48 -> stubs/bin/<configuration>/net10.0
            DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string stub = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "stubs", "bin", output.Parent.Name, "net10.0", "CallHomeStub.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", String.Format("\"{0}\" {1} \"{2}\" \"{3}\"", stub, port, ServerData, file));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process started = Process.Start(start);
            started.StandardOutput.ReadLine();
            return started;
        }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Whether another thread gets the named mutex within two seconds.
        /// </summary>
        public static bool Free(string mutexName)
        {
            bool acquired = false;
            Thread other = new Thread(() =>
            {
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    acquired = mutex.WaitOne(2000);
                    if (acquired)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            });
            other.Start();
            other.Join();
            return acquired;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public string Read(string file)
        {
            string path = Path.IsPathRooted(file) ? file : Path.Combine(Folder, file);
            if (!File.Exists(path))
            {
                return "";
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public string ServerFile(string name)
        {
            return Read(Path.Combine(ServerData, name));
        }

        /// <summary>
        /// Events are written on pool threads and may have been uploaded already.
        /// </summary>
        public bool Logged(string text)
        {
            return WaitFor(() => Read("tblog.log").Contains(text) || ServerFile("uploads.log").Contains(text));
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
            }
        }
    }

    [CollectionDefinition("Tracker")]
    public class TrackerCollection : ICollectionFixture<TrackerFixture>
    {
    }
}
