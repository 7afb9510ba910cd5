/*
 * Runs the tracker the way a host would, using the call-home URL and data folder given on the
 * command line. It builds a TBConfig, starts the tracker and waits until loading ends. It then
 * makes one event, exception, message, version, key and sync call, printing each result, and stops
 * the tracker. The calls after Start are made only once StartStatus is OK. The exit code is 2 when
 * arguments are missing and 1 when starting fails.
 */
using System;
using System.IO;
using System.Threading;
using Veltefen.Tracker;

namespace Veltefen.Tracker.Example
{
    /// <summary>
    /// A host's part: start the tracker against a call-home server, use each call once, stop.
    /// Usage: mono Example.exe &lt;call-home URL&gt; &lt;data folder&gt;
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: mono Example.exe <call-home URL> <data folder>");
                return 2;
            }
            // FilePath gets file names appended to it directly, so the folder is made absolute and
            // given a trailing separator; without it, a folder "data" would yield "datatbinfo.xml"
            // beside the folder instead of inside it.
            string folder = Path.GetFullPath(args[1]) + Path.DirectorySeparatorChar;
            // The tracker writes its files into this folder; if the folder already exists, nothing
            // changes.
            Directory.CreateDirectory(folder);

            TBConfig config = new TBConfig();
            config.URL = args[0];
            config.FilePath = folder;
            config.ProductID = "example-host";
            config.ProductVersion = "1.0.0.0";
            config.ProductBuildNumber = "100";
            config.ProductLanguage = "en";
            config.ProductEdition = "Standard";

            App.Start(config);
            // StartStatus can still be Loading after Start returns, so this polls every 200 ms;
            // there is no time limit on the wait.
            while (App.StartStatus == StartStatusEnum.Loading)
            {
                Thread.Sleep(200);
            }
            Console.WriteLine("StartStatus: " + App.StartStatus);
            if (App.StartStatus != StartStatusEnum.OK)
            {
                return 1;
            }

            App.EventTrack("Example", "Report Printed", 3);
            Console.WriteLine("EventTrack: Example / Report Printed / 3");

            try
            {
                // Throwing and catching gives ExceptionTrack an exception that carries a real
                // stack trace.
                throw new InvalidOperationException("Example failure");
            }
            catch (Exception ex)
            {
                App.ExceptionTrack("Program", "Main", ex);
                Console.WriteLine("ExceptionTrack: " + ex.Message);
            }

            string message;
            MessageType messageType;
            int messages = App.MessageCheck(out message, out messageType);
            Console.WriteLine("MessageCheck: " + messages + " (" + messageType + ") " + message);

            string version, friendlyVersion, downloadURL, changelogURL;
            VersionCheckReturn versionCheck = App.VersionCheck(out version, out friendlyVersion, out downloadURL, out changelogURL);
            Console.WriteLine("VersionCheck: " + versionCheck + " " + friendlyVersion + " " + downloadURL);

            TBLicenseInfo license = App.KeyCheck("EXAMPLE-KEY-0001");
            Console.WriteLine("KeyCheck: " + license.Status + ", whitelisted " + license.LicenseWhiteListed + ", expired " + license.LicenseExpired
                + ", blacklisted " + license.LicenseBlacklisted + ", activated " + license.LicenseActivated);

            App.Sync();
            Console.WriteLine("Sync: requested");

            App.Stop(true);
            Console.WriteLine("Stop: done; see " + folder);
            // Also ends a reach-out window the server may have opened.
            Environment.Exit(0);
            return 0;
        }
    }
}
