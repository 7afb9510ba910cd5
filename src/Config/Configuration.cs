/*
 * Loads, creates, updates and saves the tracker configuration held in App.config. The
 * configuration is stored in an XML file named tbconfig.xml, either in App.tbc.FilePath or in the
 * working directory. LoadConfig runs once at start under a global start mutex. It reads the file
 * or builds a new configuration from the SDK's TBConfig, generates an RSA key pair and registers
 * when no client identity exists, then merges SDK settings through UpdateConfig and starts a sync.
 * Named global mutexes suffixed with App.HashedFilePath serialize file access (config mutex) and
 * call-home syncs (sync mutex) across every process that uses the same path. The Check...Exceeded
 * methods make a network call only after an elapsed-time threshold, and save the matching Last...
 * timestamp only for accepted results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Veltefen.Tracker.SystemInfo;
using Veltefen.Tracker.Transmit;
using System.Threading;
using System.Net;
using Veltefen.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Date;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Veltefen.Tracker.Config
{
    /// <summary>
    /// Has only static members; all shared state lives in App fields, mainly App.config, which most
    /// methods here require to be non-null.
    /// </summary>
    class Configuration
    {
        /// <summary>
        /// Loads the configuration for SDK and tb-config.xml
        /// Check for first time startup, updates the config if needed and generates new RSA keypair
        /// Manages registration for SDK with newly generated public key
        /// </summary>
        /// <param name="tbConfig">instance of SDK's TBConfig class</param>
        public static void LoadConfig(object tbConfig)
        {
            // A Global\ name is visible across sessions. Appending App.HashedFilePath gives each
            // config path its own mutex, so only startups that share the same file wait on each
            // other.
            Mutex startMutex = new Mutex(false, @"Global\VeltefenStartMutex" + App.HashedFilePath);
            
            startMutex.SetAccessControl(App.SecuritySettings);
            // Blocks until no other LoadConfig for the same path holds the mutex. The outer
            // finally releases it on every path, including failures.
            startMutex.WaitOne();

            string path;

            // An empty FilePath resolves the file against the current working directory. Otherwise
            // FilePath is concatenated directly with the file name, so it must already end with a
            // directory separator. SaveConfig and UpdateThresholdFromFile repeat this rule.
            if (App.tbc.FilePath.Equals(String.Empty))
            {
                path = @"tbconfig.xml";
            }
            else
            {
                path = App.tbc.FilePath + @"tbconfig.xml";
            }

            try
                {
                    // If tbConfig is not a TBConfig, the cast throws and the outer catch sets
                    // GenericError.
                    TBConfig configObj = (TBConfig)tbConfig;
                    if (File.Exists(path))
                    {
                        using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
                        {
                            configMutex.SetAccessControl(App.SecuritySettings);
                            // The lock order is start mutex, then config mutex. SaveConfig, called
                            // inside this block, takes the config mutex again, which works because
                            // a Windows mutex can be re-acquired by the thread that owns it.
                            configMutex.WaitOne();
                            try
                            {
                                App.config = (ConfigurationObj)Common.DeserializeObject(typeof(ConfigurationObj), path);
                                try
                                {
                                    // If deserialization returned null, this assignment throws and
                                    // the empty catch swallows the exception, so control reaches
                                    // the null branch below.
                                    App.config.SessionID = Guid.NewGuid().ToString();
                                }
                                catch
                                {
                                }
                                // doesnt exist
                                if (App.config == null)
                                {
                                    // A file that deserializes to null is treated as a new
                                    // install. The key pair is created before the save and before
                                    // RegisterNew, so the key fields are already filled in at both
                                    // steps.
                                    App.config = CreateConfig(configObj);

                                    SysInfoObj sysInfo = SysInfo.GetSystemInformationForNewReg();
                                    CreateKeyPair();
                                    SaveConfig(App.config);
                                    App.config.SessionID = Guid.NewGuid().ToString();
                                    CallHome.RegisterNew(sysInfo);
                                    if (App.config != null)
                                    {
                                        // Queued on a pool thread so LoadConfig does not wait for
                                        // the sync, and queued only while App.config is still
                                        // non-null after RegisterNew.
                                        ThreadPool.QueueUserWorkItem(CollectSysInfoAndSync);
                                    }
                                }

                                // create webproxy object if proxy was defined
                                if (App.config.Proxy != null && !String.IsNullOrEmpty(App.config.Proxy.Address))
                                {
                                    // Proxy credentials from the file become a WebProxy.
                                    // BypassOnLocal is false, so local addresses also go through
                                    // the proxy. A malformed Address makes the Uri constructor
                                    // throw into the outer catch.
                                    App.config.wProxy = new WebProxy(new Uri(App.config.Proxy.Address), false, null, new NetworkCredential(App.config.Proxy.Username, App.config.Proxy.Password));
                                }
                            }
                            finally
                            {
                                // Released in finally so a failed read does not leave other
                                // processes blocked on this path's config mutex.
                                configMutex.ReleaseMutex();
                            }
                        }
                        // Runs after the config mutex is released; UpdateConfig's own SaveConfig
                        // takes the mutex again when something has changed.
                        UpdateConfig(configObj);

                        // tb-config.xml exist and RegistrationID stored is not empty 
                        if (App.config.ClientID.Trim().Length > 1 || App.config.SPUK.Trim().Length > 1)
                        {
                            // An install that is registered but has no stored fingerprint computes
                            // one from the current system information and saves it before syncing.
                            if (App.config.FingerPrint == null || App.config.FingerPrint == "")
                            {
                                using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
                                {
                                    configMutex.SetAccessControl(App.SecuritySettings);
                                    configMutex.WaitOne();
                                    SysInfoObj sysInfo = SysInfo.GetSystemInformation();
                                    App.config.FingerPrint = GetFingerPrint(sysInfo);
                                    App.config.SessionID = Guid.NewGuid().ToString();
                                    SaveConfig(App.config);
                                    configMutex.ReleaseMutex();
                                }
                            }
                            // Runs synchronously here, unlike the pool-thread sync queued after a
                            // new registration.
                            CheckCallHomeThresholdExceeded(null);
                        }

                        // tb-config.xml exist and RegistrationID is empty / not found
                        else if (App.config.ClientID.Trim().Length < 1)
                        {
                            // ClientID is blank (and SPUK has at most one character), so the
                            // loaded values are discarded and the install registers again as new.
                            App.config = CreateConfig(configObj);

                            

                            SysInfoObj sysInfo = SysInfo.GetSystemInformationForNewReg();
                            CreateKeyPair();
                            SaveConfig(App.config);
                            CallHome.RegisterNew(sysInfo);
                            if (App.config != null)
                            {
                                ThreadPool.QueueUserWorkItem(CollectSysInfoAndSync);
                            }
                        }

                        //tb-config.xml found and exist but no FingerPrint
                        else if (App.config.FingerPrint == null || App.config.FingerPrint == "")
                        {
                            // Reached only when ClientID has exactly one non-blank character and
                            // SPUK has at most one. For example, ClientID "A" with an empty SPUK
                            // and no fingerprint ends up here.
                            using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
                            {
                                configMutex.SetAccessControl(App.SecuritySettings);
                                configMutex.WaitOne();
                                SysInfoObj sysInfo = SysInfo.GetSystemInformation();
                                App.config.FingerPrint = GetFingerPrint(sysInfo);
                                App.config.SessionID = Guid.NewGuid().ToString();
                                SaveConfig(App.config);
                                configMutex.ReleaseMutex();
                            }
                            CheckCallHomeThresholdExceeded(null);
                        }
                        
                        //tb-config found and exists but some problems(null)
                        else
                        {

                            // The same one-character ClientID case, but with a fingerprint
                            // present: the config is rebuilt and registered anew, as in the
                            // blank-ClientID branch.
                            App.config = CreateConfig(configObj);
                            SysInfoObj sysInfo = SysInfo.GetSystemInformationForNewReg();
                            CreateKeyPair();
                            SaveConfig(App.config);
                            CallHome.RegisterNew(sysInfo);
                            if (App.config != null)
                            {
                                ThreadPool.QueueUserWorkItem(CollectSysInfoAndSync);
                            }
                        }
                    }
                    // tb-config.xml doesnt exist
                    else
                    {
                        // With no file at all, a config is built and registered while the config
                        // mutex is held. This branch does not call SaveConfig itself.
                        using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
                        {
                            configMutex.SetAccessControl(App.SecuritySettings);
                            configMutex.WaitOne();
                            App.config = CreateConfig(configObj);
                            App.config.SessionID = Guid.NewGuid().ToString();
                            SysInfoObj sysInfo = SysInfo.GetSystemInformationForNewReg();
                            CreateKeyPair();
                            CallHome.RegisterNew(sysInfo);
                            configMutex.ReleaseMutex();
                        }

                        if (App.config != null)
                        {
                            ThreadPool.QueueUserWorkItem(CollectSysInfoAndSync);
                        }
                    }

                    // Session bookkeeping starts only for a non-null config. Single-session mode
                    // records the UTC start time with the config's SEQ; multi-session mode starts
                    // an empty per-session dictionary.
                    if (App.config != null)
                    {
                        if (!App.tbc.MultiSessionEnabled)
                        {
                            App.appSessionInfo = new SessionInfo(DateTime.UtcNow, App.config.SEQ);
                        }
                        else
                        {
                            App.sessionsInfoDic = new Dictionary<string, SessionInfo>();
                        }

                        // Logged synchronously, so the app-start event is written before the
                        // session-start event is queued.
                        FileHandler.LogEvent(new CustomEvent("App Start :> 0001"));

                        if (!App.tbc.MultiSessionEnabled)
                        {
                            ThreadPool.QueueUserWorkItem(FileHandler.LogEvent
                                , new CustomEvent(String.Format("Session Start :> 0012 :> {0} ", App.config.SessionID)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure marks the start as GenericError; only the exception message is
                    // logged.
                    App.startStatus = StartStatusEnum.GenericError;
                    FileHandler.LogError("LoadConfig", ex.Message);
                }
                finally
                {
                    // Released and closed even after a failure, so the next startup for this path
                    // is not blocked.
                    startMutex.ReleaseMutex();
                    startMutex.Close();
                }

            // isConfigLoaded and OK are set only when App.NewRegSucceeded is true; otherwise
            // startStatus keeps its earlier value, including GenericError from the catch.
            if (App.NewRegSucceeded)
            {
                App.isConfigLoaded = true;
                App.startStatus = StartStatusEnum.OK;
            }
        }

        /// <summary>
        /// Callback for callhome synchronization
        /// </summary>
        internal static void CollectSysInfoAndSync(object o)
        {
            // MTime is compared with the current Unix time in milliseconds. While MTime lies in
            // the future, the whole sync is skipped.
            if (App.config.MTime < DateTimeUtilities.CurrentUnixMs())
            {
                // The sync mutex keeps this method, CollectSysInfoAndSyncAfterFlush and
                // CheckCallHomeThresholdExceeded from syncing at the same time for one path.
                using (Mutex syncMutex = new Mutex(false, @"Global\VeltefenSyncMutex" + App.HashedFilePath))
                {
                    syncMutex.SetAccessControl(App.SecuritySettings);
                    syncMutex.WaitOne();

                    // LastSync is reloaded from the file first, so a sync saved by another process
                    // after this one started counts toward the threshold.
                    UpdateThresholdFromFile();

                    // The threshold is in minutes. For example, with SyncTimeThreshold 60 and
                    // LastSync 61 minutes ago, 61 > 60 and a sync runs; at exactly 60 minutes it
                    // does not.
                    if ((DateTime.Now - App.config.LastSync).TotalMinutes > App.config.SyncTimeThreshold)
                    {
                        SysInfoObj sysInfo = null;
                        SysInfo.CheckSystemInformation(ref sysInfo);
                        // LastSync is updated and saved only when Sync reports success, so a
                        // failed sync is retried on the next call.
                        if (CallHome.Sync(sysInfo, false))
                        {
                            UpdateLastCallHome();
                        }
                    }
                    syncMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Callback for callhome synchronization
        /// </summary>
        internal static void CollectSysInfoAndSyncAfterFlush(object o)
        {
            // Shares the MTime gate and sync mutex of CollectSysInfoAndSync, but does not reload
            // LastSync or check SyncTimeThreshold, so it syncs as soon as MTime has passed.
            if (App.config.MTime < DateTimeUtilities.CurrentUnixMs())
            {
                using (Mutex syncMutex = new Mutex(false, @"Global\VeltefenSyncMutex" + App.HashedFilePath))
                {
                    syncMutex.SetAccessControl(App.SecuritySettings);
                    syncMutex.WaitOne();
                    SysInfoObj sysInfo = null;
                        SysInfo.CheckSystemInformation(ref sysInfo);
                        if (CallHome.Sync(sysInfo, false))
                        {
                            UpdateLastCallHome();
                        }
                    syncMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Merges SDK-supplied TBConfig values into App.config, which must already be non-null; a
        /// null configObj changes nothing. Each change sets updateConfigInFile, so the file is
        /// written at most once, at the end. Product fields also set ProductInfoSectionChange to 1,
        /// and license fields set LicenseInfoSectionChange to 1.
        /// </summary>
        internal static void UpdateConfig(TBConfig configObj)
        {
            if (configObj != null)
            {
                bool updateConfigInFile = false;
                // Copied without marking the config as changed, so SDKBuiltFor reaches the file
                // only when some other field triggers a save.
                App.config.SDKBuiltFor = configObj.SDKBuiltFor;

                // App.productID is compared and set on App rather than App.config, yet a change
                // still forces a save.
                if (!App.productID.Equals(configObj.ProductID))
                {
                    App.productID = configObj.ProductID;
                    updateConfigInFile = true;
                }
                // A null BuildKey from the SDK is skipped, so the stored key is kept.
                if (configObj.BuildKey != null && !App.config.BuildKey.Equals(configObj.BuildKey))
                {
                    App.config.BuildKey = configObj.BuildKey;
                    App.config.ProductInfoSectionChange = 1;
                    updateConfigInFile = true;
                }
                if (!App.config.ProdVer.Equals(configObj.ProductVersion))
                {
                    App.config.ProdVer = configObj.ProductVersion;
                    App.config.ProductInfoSectionChange = 1;
                    updateConfigInFile = true;
                }
                if (!App.config.ProdBuildNum.Equals(configObj.ProductBuildNumber))
                {
                    App.config.ProdBuildNum = configObj.ProductBuildNumber;
                    App.config.ProductInfoSectionChange = 1;
                    updateConfigInFile = true;
                }
                if (!App.config.ProductLanguage.Equals(configObj.ProductLanguage))
                {
                    App.config.ProductLanguage = configObj.ProductLanguage;
                    App.config.ProductInfoSectionChange = 1;
                    updateConfigInFile = true;
                }
                if (!App.config.ProdEdition.Equals(configObj.ProductEdition))
                {
                    App.config.ProdEdition = configObj.ProductEdition;
                    App.config.ProductInfoSectionChange = 1;
                    updateConfigInFile = true;
                }
                // Side effects of a privacy-mode change: Full and Low pass true to
                // UpdateSysInfoOnPrivacyModeChange and High passes false; Low and High also delete
                // the log file first.
                if (!App.config.PrivacyMode.Equals(configObj.PrivacyMode))
                {
                    App.config.PrivacyMode = configObj.PrivacyMode;
                    if (App.config.PrivacyMode == TBPrivacyMode.Full)
                    {
                        SysInfo.UpdateSysInfoOnPrivacyModeChange(true);
                    }
                    else if (App.config.PrivacyMode == TBPrivacyMode.Low)
                    {
                        FileHandler.DeleteLogFile();
                        SysInfo.UpdateSysInfoOnPrivacyModeChange(true);
                    }
                    else if (App.config.PrivacyMode == TBPrivacyMode.High)
                    {
                        FileHandler.DeleteLogFile();
                        SysInfo.UpdateSysInfoOnPrivacyModeChange(false);
                    }
                    updateConfigInFile = true;
                }

                bool logKeyChanges = false;

                // For each nullable license field, null resets the stored value to its default
                // (Unknown or false) without counting as a change. A differing value updates the
                // field and flags both a save and a license-change log entry.
                if (!configObj.KeyType.HasValue)
                {
                    App.config.TypeOfKey = KeyType.Unknown;
                }
                else if (!App.config.TypeOfKey.Equals(configObj.KeyType))
                {
                    App.config.TypeOfKey = configObj.KeyType.Value;
                    logKeyChanges = true;
                    updateConfigInFile = true;
                }
                if (!configObj.KeyExpired.HasValue)
                {
                    App.config.KeyExpired = false;
                }
                else if (!App.config.KeyExpired.Equals(configObj.KeyExpired))
                {
                    App.config.KeyExpired = configObj.KeyExpired.Value;
                    logKeyChanges = true;
                    updateConfigInFile = true;
                }
                if (!configObj.KeyActiviated.HasValue)
                {
                    App.config.KeyActiviated = false;
                }
                else if (!App.config.KeyActiviated.Equals(configObj.KeyActiviated))
                {
                    App.config.KeyActiviated = configObj.KeyActiviated.Value;
                    logKeyChanges = true;
                    updateConfigInFile = true;
                }
                if (!configObj.KeyBlacklisted.HasValue)
                {
                    App.config.KeyBlacklisted = false;
                }
                else if (!App.config.KeyBlacklisted.Equals(configObj.KeyBlacklisted))
                {
                    App.config.KeyBlacklisted = configObj.KeyBlacklisted.Value;
                    logKeyChanges = true;
                    updateConfigInFile = true;
                }
                if (!configObj.KeyWhitelisted.HasValue)
                {
                    App.config.KeyWhitelisted = false;
                }
                else if (!App.config.KeyWhitelisted.Equals(configObj.KeyWhitelisted))
                {
                    App.config.KeyWhitelisted = configObj.KeyWhitelisted.Value;
                    logKeyChanges = true;
                    updateConfigInFile = true;
                }
                // The SDK URL only fills a null or empty stored URL; a URL already in the file is
                // never replaced here.
                if (App.config.CallHomeUrl == null || App.config.CallHomeUrl == String.Empty)
                {
                    if (!String.Equals(App.config.CallHomeUrl, configObj.URL))
                    {
                        App.config.CallHomeUrl = configObj.URL;
                        updateConfigInFile = true;
                    }
                }

                // The license section flag and the log event happen once, after all five license
                // fields have been compared.
                if (logKeyChanges)
                {
                    App.config.LicenseInfoSectionChange = 1;
                    LogKeyChange();
                }

                if (updateConfigInFile)
                {
                    SaveConfig(App.config);
                }
            }
        }

        /// <summary>
        /// Logs the five license fields as 16-bit integers in a fixed order: key type, whitelisted,
        /// expired, blacklisted, activated. Booleans become 0 or 1, so whitelisted true with the
        /// other flags false ends in ",1,0,0,0".
        /// </summary>
        private static void LogKeyChange()
        {
            FileHandler.LogEvent(new CustomEvent(String.Format("User LicChange :> 0100 :> {0},{1},{2},{3},{4}", Convert.ToInt16(App.config.TypeOfKey), Convert.ToInt16(App.config.KeyWhitelisted), Convert.ToInt16(App.config.KeyExpired), Convert.ToInt16(App.config.KeyBlacklisted), Convert.ToInt16(App.config.KeyActiviated))));
        }

        /// <summary>
        /// Recomputes the fingerprint from the given system information and saves it. SaveConfig
        /// re-enters the config mutex already held here on the same thread.
        /// </summary>
        public static void UpdateFingerPrint(SysInfoObj sysinfo)
        {
            using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
            {
                configMutex.SetAccessControl(App.SecuritySettings);
                configMutex.WaitOne();
                App.config.FingerPrint = GetFingerPrint(sysinfo);
                SaveConfig(App.config);
                configMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds its result from Common.HashSHA256 over the MAC addresses, the CPU entries and the
        /// config folder, concatenated in that order. If a step throws, the hash covers only what
        /// was appended before the failure, so a result is still returned.
        /// </summary>
        private static string GetFingerPrint(SysInfoObj sysInfo)
        {
            StringBuilder fingerPrintSource = new StringBuilder();
            try
            {
                fingerPrintSource.Append(Common.FormatListToString<string>(sysInfo.MACAddress));
                fingerPrintSource.Append(Common.FormatListToString<CPU>(sysInfo.CPU));
                string folder = String.Empty;
                if (App.tbc.FilePath == String.Empty)
                {
                    try
                    {
                        // Without a configured path, the executable's folder is used. If
                        // Application.ExecutablePath throws, the assembly's CodeBase is used
                        // instead, which is a file URI string.
                        folder = Path.GetDirectoryName(Application.ExecutablePath);
                    }
                    catch
                    {
                        folder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Configuration)).CodeBase);
                    }

                }
                else
                {
                    folder = App.tbc.FilePath;
                }
                // Including the folder gives two installs on the same hardware, in different
                // folders, different fingerprints.
                fingerPrintSource.Append(folder);
            }
            catch (Exception exc)
            {
                FileHandler.LogError("GetFingerPrint", exc.Message);

            }
            return Common.HashSHA256(fingerPrintSource.ToString());
        }

        /// <summary>
        /// Generates a 1024-bit RSA key with BouncyCastle. Each private CRT component is stored in
        /// App.config as Base64 of BigInteger.ToByteArray, which is big-endian two's complement and
        /// can start with an extra zero byte.
        /// </summary>
        internal static void CreateKeyPair()
        {
            try
            {
                RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
                AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();

                RsaPrivateCrtKeyParameters param = (RsaPrivateCrtKeyParameters)pair.Private;

                App.config.PRKExponent = Convert.ToBase64String(param.Exponent.ToByteArray());
                App.config.PRKModulus = Convert.ToBase64String(param.Modulus.ToByteArray());
                App.config.PRKp = Convert.ToBase64String(param.P.ToByteArray());
                App.config.PRKq = Convert.ToBase64String(param.Q.ToByteArray());
                App.config.PRKdP = Convert.ToBase64String(param.DP.ToByteArray());
                App.config.PRKdQ = Convert.ToBase64String(param.DQ.ToByteArray());
                App.config.PRKqInv = Convert.ToBase64String(param.QInv.ToByteArray());

                // PUK and CleanPUK both receive the modulus bytes only; the public exponent is not
                // stored.
                byte[] pukBytes = param.Modulus.ToByteArray();
                App.config.PUK = Convert.ToBase64String(pukBytes);
                App.config.CleanPUK = Convert.ToBase64String(pukBytes);
            }
            catch (Exception exc)
            {
                // On failure only the message is logged, and the key fields in App.config keep
                // their previous values.
                FileHandler.LogError("CreateKeyPair", exc.Message);
            }
        }

        /// <summary>
        /// Builds a new ConfigurationObj from the SDK settings and returns it even if a step fails,
        /// so the result is never null. Both section-change flags start at 1, so the product and
        /// license sections are marked as changed.
        /// </summary>
        public static ConfigurationObj CreateConfig(TBConfig configObj)
        {
            ConfigurationObj configObject = new ConfigurationObj();
            try
            {
                configObject.ProdEdition = configObj.ProductEdition;
                configObject.BuildKey = configObj.BuildKey;
                // Side effect: App.productID is set on App, not in the returned object.
                App.productID = configObj.ProductID;
                configObject.ProdBuildNum = configObj.ProductBuildNumber;
                // Set 30 days back so that any sync threshold below 43,200 minutes is already
                // exceeded at the first check.
                configObject.LastSync = DateTime.Now.AddDays(-30);
                configObject.PrivacyMode = configObj.PrivacyMode;
                configObject.CallHomeUrl = configObj.URL;
                configObject.ProdVer = configObj.ProductVersion;
                configObject.SDKBuiltFor = configObj.SDKBuiltFor;

                if (!configObj.KeyType.HasValue)
                {
                    configObject.TypeOfKey = KeyType.Unknown;
                }
                else
                {
                    configObject.TypeOfKey = configObj.KeyType.Value;
                }

                if (!configObj.KeyExpired.HasValue)
                {
                    configObject.KeyExpired = false;
                }
                else
                {
                    configObject.KeyExpired = configObj.KeyExpired.Value;
                }
                if (!configObj.KeyActiviated.HasValue)
                {
                    configObject.KeyActiviated = false;
                }
                else
                {
                    configObject.KeyActiviated = configObj.KeyActiviated.Value;
                }
                if (!configObj.KeyBlacklisted.HasValue)
                {
                    configObject.KeyBlacklisted = false;
                }
                else
                {
                    configObject.KeyBlacklisted = configObj.KeyBlacklisted.Value;
                }
                if (!configObj.KeyWhitelisted.HasValue)
                {
                    configObject.KeyWhitelisted = false;
                }
                else
                {
                    configObject.KeyWhitelisted = configObj.KeyWhitelisted.Value;
                }

                configObject.LicenseInfoSectionChange = 1;
                configObject.ProductInfoSectionChange = 1;
                // A null ProductLanguage leaves the field as ConfigurationObj initializes it.
                if (configObj.ProductLanguage != null)
                {
                    configObject.ProductLanguage = configObj.ProductLanguage;
                }
                // The proxy comes from App.appProxy rather than the SDK config; a malformed
                // Address throws into the catch, leaving Proxy and wProxy unset.
                if (App.appProxy != null && !String.IsNullOrEmpty(App.appProxy.Address))
                {
                    configObject.Proxy = App.appProxy;
                    configObject.wProxy = new WebProxy(new Uri(App.appProxy.Address), false, null, new NetworkCredential(App.appProxy.Username, App.appProxy.Password));
                }
            }
            catch (Exception exc)
            {
                FileHandler.LogError("CreateConfig", exc.Message);

            }
            return configObject;
        }
        /// <summary>
        /// Writes the given config using the same path rule as LoadConfig, under the config mutex.
        /// Exceptions are caught and logged, so callers never see a failed write.
        /// </summary>
        public static void SaveConfig(ConfigurationObj config)
        {
            try
            {
                using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
                {
                    configMutex.SetAccessControl(App.SecuritySettings);
                    configMutex.WaitOne();
                    string path;
                    if (App.tbc.FilePath.Equals(String.Empty))
                    {
                        path = @"tbconfig.xml";
                    }
                    else
                    {
                        path = App.tbc.FilePath + @"tbconfig.xml";
                    }

                    Common.SerializeObject(config, typeof(ConfigurationObj), path);
                    configMutex.ReleaseMutex();
                }
            }
            catch (Exception exc)
            {
                FileHandler.LogError("UpdateLastCallHome", exc.Message);
            }
        }

        /// <summary>
        /// Stamps LastSync with local time, matching the DateTime.Now comparisons in the sync
        /// methods.
        /// </summary>
        public static void UpdateLastCallHome()
        {
            try
            {
                App.config.LastSync = DateTime.Now;
                SaveConfig(App.config);
            }
            catch (Exception exc)
            {
                FileHandler.LogError("UpdateLastCallHome", exc.Message);
            }
        }

        /// <summary>
        /// Like the other UpdateLast... methods below, this stamps one timestamp in local time and
        /// saves the whole config.
        /// </summary>
        public static void UpdateLastSysInfoCheck()
        {
            App.config.LastSystemInfoCheck = DateTime.Now;
            SaveConfig(App.config);
        }

        public static void UpdateLastMessageCheck()
        {
            App.config.LastMessageCheck = DateTime.Now;
            SaveConfig(App.config);
        }

        public static void UpdateLastKeyCheck()
        {
            App.config.LastKeyCheck = DateTime.Now;
            SaveConfig(App.config);
        }

        public static void UpdateLastVersionCheck()
        {
            App.config.LastVerCheck = DateTime.Now;
            SaveConfig(App.config);
        }

        /// <summary>
        /// Returns 0, with an empty message and AllMessageType, when fewer than
        /// MessageCheckTimeThreshold minutes have passed since LastMessageCheck or when the call
        /// throws.
        /// </summary>
        public static int CheckMessageCheckExceeded(out string message, out MessageType returnedType, MessageType acceptOnlyType)
        {
            int messageCount = 0;
            returnedType = MessageType.AllMessageType;
            message = "";
            if ((DateTime.Now - App.config.LastMessageCheck).TotalMinutes > App.config.MessageCheckTimeThreshold)
            {
                try
                {
                    bool success = true;
                    messageCount = CallHome.MessageCheck(out message, out returnedType, acceptOnlyType, out success);
                    // The check time is saved only for fewer than two messages from a successful call,
                    // so larger batches are fetched again next time.
                    if (messageCount < 2)
                    {
                        if (success)
                        {
                            UpdateLastMessageCheck();
                        }

                    }
                }
                catch
                {
                    messageCount = 0;
                }
            }
            return messageCount;
        }

        public static TBLicenseInfo CheckKeyCheckExceeded(string key, bool newKey)
        {
            // The key threshold is in seconds, unlike the minute-based message and sync
            // thresholds. newKey skips the threshold and calls KeyChange instead of KeyCheck.
            if ((DateTime.Now - App.config.LastKeyCheck).TotalSeconds > App.config.KeyCheckTimeThreshold || newKey)
            {
                TBLicenseInfo info;
                if (newKey)
                {
                    info =CallHome.KeyChange(key);
                }
                else 
                {
                    info=CallHome.KeyCheck(key);
                }
                // Only OK and FunctionNotAvailable update LastKeyCheck, so any other status is
                // checked again on the next call.
                if(info.Status == LicenseReturn.OK || info.Status == LicenseReturn.FunctionNotAvailable)
                {
                    UpdateLastKeyCheck();
                }
                return info;
            }
            else
            {
                // CallStatus -1 marks a call that was skipped because the threshold had not
                // passed.
                return new TBLicenseInfo() { CallStatus = -1 };
            }
        }

        public static VersionCheckReturn CheckVersionCheckExceeded(out string internalNewVersion, out string userFriendlyNewVersion, out string downloadURL, out string changelogURL)
        {
            internalNewVersion = "";
            userFriendlyNewVersion = "";
            downloadURL = "";
            changelogURL = "";
            // The threshold is in seconds. A skipped check returns FunctionNotAvailable with every
            // out string empty, the same status a real call can return.
            if ((DateTime.Now - App.config.LastVerCheck).TotalSeconds > App.config.VerCheckTimeThreshold)
            {
                VersionCheckReturn ret = CallHome.VersionCheck(out internalNewVersion, out userFriendlyNewVersion, out downloadURL, out changelogURL);
                // LastVerCheck is updated for these three outcomes only; any other result allows
                // an immediate retry.
                if (ret == VersionCheckReturn.NewerVersionAvailable || ret == VersionCheckReturn.ThisIsTheNewestVersion || ret == VersionCheckReturn.FunctionNotAvailable)
                {
                    UpdateLastVersionCheck();
                }

                return ret;

            }
            else
            {
                return VersionCheckReturn.FunctionNotAvailable;
            }
        }

        /// <summary>
        /// Uses the same gate as CollectSysInfoAndSync, but catches and logs every exception. The
        /// object parameter fits the WaitCallback signature; LoadConfig passes null.
        /// </summary>
        public static void CheckCallHomeThresholdExceeded(object stateInfo)
        {
            try
            {
                // prevents calling 'Sync', while the flush not finished.
                using (Mutex syncMutex = new Mutex(false, @"Global\VeltefenSyncMutex" + App.HashedFilePath))
                {
                    // The MTime test comes before the wait, so a future MTime skips the sync
                    // without taking the mutex.
                    if (App.config.MTime < DateTimeUtilities.CurrentUnixMs())
                    {
                        syncMutex.SetAccessControl(App.SecuritySettings);
                        syncMutex.WaitOne();

                        UpdateThresholdFromFile();

                        if ((DateTime.Now - App.config.LastSync).TotalMinutes > App.config.SyncTimeThreshold)
                        {
                            SysInfoObj sysInfo = null;
                            SysInfo.CheckSystemInformation(ref sysInfo);
                            if (CallHome.Sync(sysInfo, false))
                            {
                                UpdateLastCallHome();
                            }
                        }
                        syncMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception exc)
            {
                FileHandler.LogError("CheckCallHomeThresholdExceeded", exc.Message);
            }
        }

        /// <summary>
        /// Update the new thresholds, might be changed inside Flush()
        /// </summary>
        private static void UpdateThresholdFromFile()
        {
            // for updating MTime values - File -> Memory
            ConfigurationObj cfgObj;
            // Reads the whole file, but copies only LastSync into App.config; every other value
            // read is discarded.
            string path;

            if (App.tbc.FilePath.Equals(String.Empty))
            {
                path = @"tbconfig.xml";
            }
            else
            {
                path = App.tbc.FilePath + @"tbconfig.xml";
            }

            // Callers already hold the sync mutex, so the lock order is sync mutex, then config
            // mutex.
            using (Mutex configMutex = new Mutex(false, @"Global\VeltefenConfigMutex" + App.HashedFilePath))
            {
                configMutex.SetAccessControl(App.SecuritySettings);
                configMutex.WaitOne();
                cfgObj = (ConfigurationObj)Common.DeserializeObject(typeof(ConfigurationObj), path);

                // If deserialization returns null, the in-memory LastSync stays unchanged.
                if (cfgObj != null)
                {
                    App.config.LastSync = cfgObj.LastSync;
                }
                configMutex.ReleaseMutex();

            }
        }
    }

}
