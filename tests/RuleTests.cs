using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Veltefen.SmartWebBrowser;
using Veltefen.Tracker.SystemInfo;
using Xunit;

namespace Veltefen.Tracker.Tests
{
    /// <summary>
    /// The rules the jobs rest on: signatures and encryption with the started library's key pair,
    /// the system information check, and the reach-out window's size and place.
    /// </summary>
    [Collection("Tracker")]
    public class RuleTests
    {
        private readonly TrackerFixture tracker;

        public RuleTests(TrackerFixture tracker)
        {
            this.tracker = tracker;
        }

        private static BigInteger Key(string base64)
        {
            return new BigInteger(1, Convert.FromBase64String(base64));
        }

        [Fact]
        public void SignatureOfTheKeyPairVerifiesOnlyTheSignedText()
        {
            string signature = Common.CreateSignature("signed text");

            Assert.True(Common.VerifySignature(signature, "signed text", App.config.CleanPUK));
            Assert.False(Common.VerifySignature(signature, "signed texT", App.config.CleanPUK));

            // A key that can't be read gives no signature, as the log upload's auth field.
            string prime = App.config.PRKp;
            App.config.PRKp = "not base64";
            try
            {
                Assert.Equal("", Common.CreateSignature(Encoding.UTF8.GetBytes("signed text")));
            }
            finally
            {
                App.config.PRKp = prime;
            }
        }

        [Fact]
        public void EncryptedStringDecryptsWithThePrivateKey()
        {
            string encrypted = Common.EncryptString("licence key", App.config.CleanPUK);

            RsaPrivateCrtKeyParameters key = new RsaPrivateCrtKeyParameters(Key(App.config.PRKModulus), new BigInteger("65537"),
                Key(App.config.PRKExponent), Key(App.config.PRKp), Key(App.config.PRKq), Key(App.config.PRKdP), Key(App.config.PRKdQ), Key(App.config.PRKqInv));
            Pkcs1Encoding decryptor = new Pkcs1Encoding(new RsaEngine());
            decryptor.Init(false, key);
            Func<string, byte[]> decrypt = blocks => Enumerable.Range(0, blocks.Length / 172)
                .SelectMany(i => { byte[] data = Convert.FromBase64String(blocks.Substring(i * 172, 172)); return decryptor.ProcessBlock(data, 0, data.Length); })
                .ToArray();
            Assert.Equal("licence key", Encoding.UTF8.GetString(decrypt(encrypted)));

            // Text and hash longer than one 100-byte block: each block is encrypted and kept.
            string text = new string('k', 90);
            byte[] hash = Common.HashSHA256ToByteArray(text);
            Assert.Equal(Encoding.UTF8.GetBytes(text).Concat(hash), decrypt(Common.EncryptString(text, hash, App.config.CleanPUK)));
        }

        [Fact]
        public void DebugLogFailureReleasesItsLock()
        {
            string debugLog = tracker.Folder + "tbDebug.log";
            string debugMutex = @"Global\VeltefenDebugMutex" + App.HashedFilePath;
            File.Move(debugLog, debugLog + ".kept");
            // The debug log can't be written while a folder takes its name.
            Directory.CreateDirectory(debugLog);
            try
            {
                // An open handle, as another process waiting on it would hold.
                using (new Mutex(false, debugMutex))
                {
                    FileHandler.LogError("unwritten error");
                    Assert.True(TrackerFixture.Free(debugMutex));
                    FileHandler.LogError("Tests", "unwritten error");
                    Assert.True(TrackerFixture.Free(debugMutex));
                }
            }
            finally
            {
                Directory.Delete(debugLog);
                File.Move(debugLog + ".kept", debugLog);
            }
        }

        [Fact]
        public void SystemInformationIsSentOnlyWhenDueAndChanged()
        {
            SysInfoObj sysInfo = null;
            App.config.LastSystemInfoCheck = DateTime.Now;
            // Hands on what an earlier privacy mode change left for the next sync.
            SysInfo.CheckSystemInformation(ref sysInfo);
            sysInfo = null;
            SysInfo.CheckSystemInformation(ref sysInfo);
            Assert.Null(sysInfo);

            // Due, but the same as tbinfo.xml: nothing to send, and the check is recorded.
            App.config.LastSystemInfoCheck = DateTime.Now.AddHours(-App.config.SystemInfoCheckTimeThreshold - 1);
            SysInfo.CheckSystemInformation(ref sysInfo);
            Assert.Null(sysInfo);
            Assert.True(DateTime.Now - App.config.LastSystemInfoCheck < TimeSpan.FromMinutes(1));

            // Due and different from tbinfo.xml: sent.
            App.config.LastSystemInfoCheck = DateTime.MinValue;
            System.IO.File.Delete(tracker.Folder + "tbinfo.xml");
            SysInfo.CheckSystemInformation(ref sysInfo);
            Assert.NotNull(sysInfo);
            Assert.Equal(Environment.ProcessorCount, sysInfo.ProcessorCount);
        }

        [Fact]
        public void ReachOutWindowTakesTheSizeAndPlaceItIsGiven()
        {
            Thread window = new Thread(ReachOut.LoadReachOutWindow);
            window.SetApartmentState(ApartmentState.STA);
            window.Start(new[] { "2", "400x300", "9", tracker.Url + "/reachout" });
            Assert.True(TrackerFixture.WaitFor(() => Application.OpenForms.OfType<ReachOutForm>().Any(f => f.Visible)));

            ReachOutForm form = Application.OpenForms.OfType<ReachOutForm>().First();
            form.Invoke(new Action(() =>
            {
                Assert.Equal(new System.Drawing.Size(400, 300), form.ClientSize);
                // Position 9 is the bottom right corner of the working area.
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Width - form.Width, form.Left);
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Height - form.Height, form.Top);
                form.Close();
            }));
            Assert.True(window.Join(10000));
            ReachOut.CloseWindow();
        }
    }
}
