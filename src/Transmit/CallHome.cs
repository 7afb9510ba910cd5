/*
 * Talks to a remote server to register the client, sync, check license keys, check for new
 * versions and messages, and report an uninstall, and applies the server's replies to the shared
 * App.config. Each public call builds its request data (FormExtraData, FormExtraDataVerCheck or an
 * encrypted key). BuildParams then wraps that data as form fields with a signed mcode and pencode,
 * and an HttpPost overload sends them to CallHomeUrl plus /req1. Replies end with a signature line
 * that VerifyMac checks against the server key SPUK before any other line is parsed. A sync can go
 * on to a second, multipart request that uploads the compressed log, using the cookie from the
 * first reply and the URL on its first line. App.config, App.FTListLocker and the static waitCount
 * are shared with other threads, and the HTTP helpers wait briefly while App.config is null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Veltefen.Tracker.Config;
using Veltefen.Tracker.SystemInfo;
using Veltefen.Cryptography;
using Org.BouncyCastle.Utilities.Date;

namespace Veltefen.Tracker.Transmit
{
    /// <summary>
    /// Holds static members only, and every call reads or writes App.config, so App.config must be
    /// loaded before any call except in the HTTP helpers, which wait for it.
    /// </summary>
    class CallHome
    {
        /// <summary>
        /// Counts the 100 ms waits for App.config to appear, and is shared by both HttpPost
        /// overloads and HttpPostMultiPart. It goes back to zero only when a call reaches ten waits
        /// and gives up with null, so waits left over from earlier calls count toward the same
        /// limit.
        /// </summary>
        private static int waitCount = 0;

        /// <summary>
        /// Sends a sync request with config, log, licensing and system sections, then acts on the
        /// reply. A verified FLUSHALL reply resets and re-registers the client, and other replies
        /// apply config blocks and may lead to a log upload. Returns false for no reply, CONNERROR,
        /// a refused FLUSHALL or any exception, and true otherwise, including for a reply that
        /// failed verification.
        /// </summary>
        public static bool Sync(SysInfoObj obj, bool isClosing)
        {
            try
            {
                Cookie cookie = null;
                List<Feature> unsentFeatures;
                lock (App.FTListLocker)
                {
                    // Taken before FormExtraData marks features as sent. FindAll builds a new
                    // list, but it holds the same Feature objects, so clearing Sent on them below
                    // also clears it in App.config.FeatureList.
                    unsentFeatures = App.config.FeatureList.FindAll(ft => !ft.Sent);
                }
                // The cookie overload returns null rather than CONNERROR for most HTTP failures,
                // so both values are handled below.
                string resp1 = DoCallHome(App.config.CallHomeUrl, "sync", FormExtraData(obj, isClosing, true), out cookie);
                bool sendLogFile = false;
                bool authorizedSignature = false;


                // A null reply gives false here because VerifyMac catches its own exception, so
                // calling it before the null check does not throw.
                authorizedSignature = VerifyMac(resp1);
                // After 30 or more whole days since LastSync, the reply is processed even when
                // unverified. ParseSyncResponse then stops the upload, so in that case only the
                // section-change counters are reset. For example, 29 days and 23 hours gives Days
                // = 29, which does not qualify.
                if ((DateTime.Now - App.config.LastSync).Days >= 30)
                {
                    sendLogFile = true;
                }

                if (resp1 == null || resp1.Equals("CONNERROR"))
                {
                    // FormExtraData marked these features sent, but the request never reached the
                    // server: they go with the next sync.
                    foreach (Feature ft in unsentFeatures)
                    {
                        ft.Sent = false;
                    }
                    Configuration.SaveConfig(App.config);
                }
                if (resp1 == null)
                {
                    return false;
                }
                if (resp1.Equals("CONNERROR"))
                {
                    return false;
                }

                // An unverified reply is ignored unless the 30-day rule above applies.
                if (authorizedSignature || sendLogFile)
                {
                    // StartsWith tests the start of the reply, which is its first line.
                    if (resp1.StartsWith("FLUSHALL"))
                    {
                        // The reset runs only for a verified reply and never while the host is
                        // closing; in every other case the sync reports false.
                        if (!isClosing && authorizedSignature)
                        {
                            // Order matters: the old files are deleted first, then a fresh config
                            // is built from App.tbc. After that a key pair is created and saved
                            // before RegisterNew, whose newreg request carries
                            // App.config.CleanPUK.
                            FileHandler.DeleteLogFile();
                            FileHandler.DeleteConfigandSysInfo();
                            App.config = Configuration.CreateConfig(App.tbc);

                            // Collected after the new config exists and before registering, so the
                            // data goes into the SYSINFO section of the newreg request.
                            SysInfoObj sysinfo = SysInfo.GetSystemInformationForNewReg();

                            Configuration.CreateKeyPair();
                            Configuration.SaveConfig(App.config);

                            RegisterNew(sysinfo);

                            // RegisterNew sets App.config to null when registration fails, so the
                            // follow-up collection and sync is queued on the thread pool only
                            // while a config remains.
                            if (App.config != null)
                                ThreadPool.QueueUserWorkItem(new WaitCallback(Configuration.CollectSysInfoAndSyncAfterFlush));
                        }
                        else
                            return false;
                    }
                    else
                    {
                        // With these at zero, the next request leaves out the PRODINFO and
                        // LICENSING sections, which FormExtraData adds only while the counters are
                        // above zero.
                        App.config.LicenseInfoSectionChange = 0;
                        App.config.ProductInfoSectionChange = 0;

                        // Config blocks, reach-out prompts and log uploads are handled only in
                        // Full privacy mode; in other modes nothing more is done with the reply.
                        if (App.config.PrivacyMode == TBPrivacyMode.Full)
                        {
                            bool stopSecReq = false;
                            // resp receives the first line of the reply, and the upload below uses
                            // that line as its URL.
                            string resp = ParseSyncResponse(resp1, out stopSecReq, authorizedSignature);

                            if (!stopSecReq) //do second request for logs on sync
                            {
                                if (authorizedSignature)
                                {
                                    // The cookie from the sync reply is sent with the upload;
                                    // without a cookie no upload is attempted.
                                    if (cookie != null)
                                    {
                                        // The log stays locked from its upload until the new log
                                        // begins, so an event written in between is not lost.
                                        using (Mutex logMutex = new Mutex(false, "Global\\VeltefenLogMutex" + App.HashedFilePath))
                                        {
                                            // The name joins a fixed prefix with
                                            // App.HashedFilePath, so every process writing the
                                            // same log shares one mutex in the Global namespace.
                                            // App.SecuritySettings sets who may open the mutex.
                                            logMutex.SetAccessControl(App.SecuritySettings);
                                            // Waits with no timeout until any other holder
                                            // releases the log.
                                            logMutex.WaitOne();
                                            try
                                            {
                                                // HttpPostMultiPart returns null on failure, and the
                                                // Trim below then throws. The finally block still
                                                // releases the mutex, and the outer catch logs the
                                                // error and returns false.
                                                resp = DoSecondRequest(resp, cookie);
                                                string logFilePath;
                                                // An empty FilePath puts the log in the working
                                                // directory. Otherwise FilePath is used as a prefix
                                                // exactly as it stands, so it must end with its own
                                                // path separator.
                                                if (App.tbc.FilePath.Equals(String.Empty))
                                                {
                                                    logFilePath = "tblog.log";
                                                }
                                                else
                                                {
                                                    logFilePath = App.tbc.FilePath + "tblog.log";
                                                }

                                                // Only an accepted reply, compared without case or
                                                // surrounding spaces, starts a new log. Any other
                                                // answer leaves the current log in place for the
                                                // next upload.
                                                if (resp.Trim().ToLower().Equals("accepted"))
                                                {
                                                    FileHandler.CreateLogFile(logFilePath);
                                                }
                                            }
                                            finally
                                            {
                                                logMutex.ReleaseMutex();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception, such as one from a malformed reply or a failed upload, is logged
                // and the sync reports false.
                FileHandler.LogError("Sync", e.Message);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a newreg request and, on success, stores the settings from the reply with
        /// SaveConfigResponse. On any of the four error strings the whole local registration is
        /// dropped: App.config becomes null, its files are deleted and App.startStatus records the
        /// cause.
        /// </summary>
        public static void RegisterNew(SysInfoObj obj)
        {
            try
            {
                // Carries no cookie and no LOGINFO section. A null reply makes Equals throw, and
                // the catch below logs it without changing the start status.
                string response = DoCallHome(App.config.CallHomeUrl, "newreg", FormExtraData(obj, false, false));
                if (response.Equals("CONNERROR") || response.Equals("ServerError") || response.Equals("AuthFail") || response.Equals("ResponseError"))
                {
                    App.NewRegSucceeded = false;
                    // With App.config null, later HttpPost calls wait up to ten times 100 ms and
                    // then return null.
                    App.config = null;
                    App.isConfigLoaded = false;
                    FileHandler.DeleteConfigandSysInfo();
                    // Picks the start status from the error string; ResponseError covers every
                    // HTTP error status other than 407 and 500.
                    if (response.Equals("CONNERROR"))
                    {
                        App.startStatus = StartStatusEnum.ConnectionError;
                    }
                    else if (response.Equals("ServerError"))
                    {
                        App.startStatus = StartStatusEnum.ServerError;
                    }
                    else if (response.Equals("AuthFail"))
                    {
                        App.startStatus = StartStatusEnum.AuthenticationFailure;
                    }
                    else
                    {
                        App.startStatus = StartStatusEnum.ResponseError;
                    }
                }
                else
                {
                    // The reply is taken as a registration: the section counters are cleared and
                    // its key:value lines are applied. This path does not call VerifyMac.
                    App.config.LicenseInfoSectionChange = 0;
                    App.config.ProductInfoSectionChange = 0;
                    SaveConfigResponse(response);
                }
            }
            catch (Exception e)
            {
                FileHandler.LogError("RegisterNew", e.Message);
            }
        }

        /// <summary>
        /// Sends the license key, encrypted with SPUK, as a keychange request and returns a
        /// TBLicenseInfo whose CallStatus gives the outcome. The codes are 1 for OK, -2 for a
        /// connection error or no reply, -3 for a proxy authentication failure, -4 for a server
        /// error, -5 for any other HTTP error, and -1 for a bad signature or an unparsable reply.
        /// </summary>
        public static TBLicenseInfo KeyChange(string key)
        {
            String response = DoCallHome(App.config.CallHomeUrl, "keychange", EncryptKeyForReqData(key));
            // Returned as it is for the error cases, with only CallStatus and Status set.
            TBLicenseInfo licenseInfo = new TBLicenseInfo();


            // HttpPost answers null when the response could not be read.
            if (response == null || response.Equals("CONNERROR"))
            {
                licenseInfo.CallStatus = -2;
                licenseInfo.Status = LicenseReturn.ConnectionError;
                return licenseInfo;
            }
            else if (response.Equals("AuthFail"))
            {
                licenseInfo.CallStatus = -3;
                licenseInfo.Status = LicenseReturn.AuthenticationFailure;
                return licenseInfo;
            }
            else if (response.Equals("ServerError"))
            {
                licenseInfo.CallStatus = -4;
                licenseInfo.Status = LicenseReturn.ServerError;
                return licenseInfo;
            }
            else if (response.Equals("ResponseError"))
            {
                licenseInfo.CallStatus = -5;
                licenseInfo.Status = LicenseReturn.ResponseError;
                return licenseInfo;
            }

            else
            {
                // An empty reply, which HttpPost returns for an unexpected exception, has no
                // newline and so fails verification here.
                if (VerifyMac(response))
                {
                    try
                    {
                        // Replaces the local object, so Status and CallStatus must be set after
                        // this call.
                        licenseInfo = ParseKeyResponse(response);



                        licenseInfo.Status = LicenseReturn.OK;

                        licenseInfo.CallStatus = 1;
                        return licenseInfo;
                    }
                    catch (Exception e)
                    {
                        FileHandler.LogError("KeyChange", e.Message);
                        licenseInfo.CallStatus = -1;
                        return licenseInfo;
                    }
                }
                else
                {
                    // Status keeps its default value on this path.
                    licenseInfo.CallStatus = -1;
                    return licenseInfo;
                }
            }
        }

        /// <summary>
        /// Follows the same flow and uses the same codes as KeyChange, with rtype keycheck.
        /// </summary>
        public static TBLicenseInfo KeyCheck(string key)
        {
            TBLicenseInfo licenseInfo = new TBLicenseInfo();
            String response = DoCallHome(App.config.CallHomeUrl, "keycheck", EncryptKeyForReqData(key));
            if (response == null || response.Equals("CONNERROR"))
            {
                licenseInfo.CallStatus = -2;
                licenseInfo.Status = LicenseReturn.ConnectionError;
                return licenseInfo;
            }
            else if (response.Equals("AuthFail"))
            {
                licenseInfo.CallStatus = -3;
                licenseInfo.Status = LicenseReturn.AuthenticationFailure;
                return licenseInfo;
            }
            else if (response.Equals("ServerError"))
            {
                licenseInfo.CallStatus = -4;
                licenseInfo.Status = LicenseReturn.ServerError;
                return licenseInfo;
            }
            else if (response.Equals("ResponseError"))
            {
                licenseInfo.CallStatus = -5;
                licenseInfo.Status = LicenseReturn.ResponseError;
                return licenseInfo;
            }

            else
            {
                // A verified reply must hold at least four numeric lines before its signature, or
                // ParseKeyResponse throws and CallStatus becomes -1.
                if (VerifyMac(response))
                {
                    try
                    {
                        licenseInfo = ParseKeyResponse(response);

                        licenseInfo.CallStatus = 1;
                        licenseInfo.Status = LicenseReturn.OK;
                        return licenseInfo;
                    }
                    catch (Exception e)
                    {
                        FileHandler.LogError("KeyCheck", e.Message);
                        licenseInfo.CallStatus = -1;
                        return licenseInfo;
                    }
                }
                else
                {
                    licenseInfo.CallStatus = -1;
                    return licenseInfo;
                }
            }


        }

        /// <summary>
        /// Asks the server about newer builds, sending only the product fields built by
        /// FormExtraDataVerCheck. The four out strings stay empty unless the verified reply's
        /// status is NewerVersionAvailable. FunctionNotAvailable is returned for a failed signature
        /// and for any exception, including one caused by a null reply.
        /// </summary>
        public static VersionCheckReturn VersionCheck(out string internalNewVersion, out string userFriendlyNewVersion, out string downloadURL, out string changelogURL)
        {
            internalNewVersion = "";
            userFriendlyNewVersion = "";
            downloadURL = "";
            changelogURL = "";

            try
            {

                // A null reply makes the first Equals below throw, which ends in the catch.
                string response = DoCallHome(App.config.CallHomeUrl, "vercheck", FormExtraDataVerCheck());
                if (response.Equals("CONNERROR"))
                {
                    return VersionCheckReturn.ConnectionError;
                }
                else if (response.Equals("AuthFail"))
                {
                    return VersionCheckReturn.AuthenticationFailure;
                }
                else if (response.Equals("ServerError"))
                {
                    return VersionCheckReturn.ServerError;
                }
                else if (response.Equals("ResponseError"))
                {
                    return VersionCheckReturn.ResponseError;
                }
                else
                {
                    if (VerifyMac(response))
                    {
                        // The reply lists, in this order, the status code, the internal version,
                        // the display version, the download URL, the changelog URL and the
                        // signature line; each field is read by its position.
                        string[] response_msg = Regex.Split(response, "\n");
                        // The first line is parsed as a 16-bit number and cast to the enum, so a
                        // value the enum does not name is returned as it is.
                        VersionCheckReturn vStatus = (VersionCheckReturn)Convert.ToInt16(response_msg[0]);
                        // Only this status reads the next four lines. A shorter reply throws
                        // IndexOutOfRangeException and ends as FunctionNotAvailable.
                        if (vStatus.Equals(VersionCheckReturn.NewerVersionAvailable))
                        {
                            internalNewVersion = response_msg[1];
                            userFriendlyNewVersion = response_msg[2];
                            downloadURL = response_msg[3];
                            changelogURL = response_msg[4];
                        }
                        return vStatus;
                    }
                }

            }
            catch (Exception e)
            {
                FileHandler.LogError("App.Stop", e.Message);
            }

            return VersionCheckReturn.FunctionNotAvailable;
        }

        /// <summary>
        /// Asks whether a message is waiting, sending acceptOnlyType as its numeric value. Returns
        /// -2 to -5 for transport errors, with the same meanings as in KeyChange. A verified reply
        /// returns the server's count; a failed verification or any exception, including a null
        /// reply, returns 0 with success set to false.
        /// </summary>
        public static int MessageCheck(out string message, out MessageType returnedType, MessageType acceptOnlyType, out bool success)
        {
            success = true;
            message = "";
            returnedType = MessageType.AllMessageType;

            try
            {
                string response = DoCallHome(App.config.CallHomeUrl, "msgcheck", Convert.ToInt16(acceptOnlyType).ToString());
                if (response.Equals("CONNERROR"))
                {
                    success = false;
                    return -2;
                }
                else if (response.Equals("AuthFail"))
                {
                    success = false;
                    return -3;
                }
                else if (response.Equals("ServerError"))
                {
                    success = false;
                    return -4;
                }
                else if (response.Equals("ResponseError"))
                {
                    success = false;
                    return -5;
                }
                else
                {
                    if (VerifyMac(response))
                    {
                        // The text between the first and the last newline is the message, so a
                        // message may span several lines; the first line is the count and the last
                        // is the signature. For example, 1\n3:Hello\nSIG gives newline indices 1
                        // and 9, so the message is the 7 characters 3:Hello.
                        int firstNewline = response.IndexOf("\n");
                        int lastNewline = response.LastIndexOf("\n");
                        string[] kvp = { response.Substring(0, firstNewline), response.Substring(firstNewline + 1, (lastNewline - firstNewline - 1)) };

                        // A count that is not a number throws, and the catch handles it.
                        int hasMessage = Convert.ToInt32(kvp[0]);
                        if (hasMessage > 0)
                        {
                            message = kvp[1];
                            string[] msgType = new string[2];

                            // Splits at the first colon, so 3:Hello gives type 3 and text Hello.
                            // If there is no colon past position zero, msgType stays null:
                            // Convert.ToInt16 of null gives 0, and message becomes null.
                            int colonIndex = message.IndexOf(':');
                            if (colonIndex > 0)
                            {
                                msgType[0] = message.Substring(0, colonIndex);
                                msgType[1] = message.Substring(colonIndex + 1);
                            }
                            returnedType = (MessageType)Convert.ToInt16(msgType[0]);

                            message = msgType[1];

                            return hasMessage;



                        }

                        // A count of zero or less returns with message left empty.
                        return hasMessage;
                    }
                    else
                        success = false;
                }

            }
            catch (Exception e)
            {
                success = false;
                FileHandler.LogError("App.Stop", e.Message);
            }

            return 0;
        }

        /// <summary>
        /// Sends an uninst request with empty request data; the reply, including any failure
        /// string, is ignored.
        /// </summary>
        public static void Uninstall()
        {
            DoCallHome(App.config.CallHomeUrl, "uninst", "");
        }

        /// <summary>
        /// Splits the reply at its last newline into the signed text and the signature, then checks
        /// them against the server key SPUK. A null reply, a reply with no newline, or any
        /// exception from the check throws inside the try and gives false.
        /// </summary>
        private static bool VerifyMac(string response)
        {
            bool verified = false;
            try
            {
                int verIndex = response.LastIndexOf("\n");
                string msg = response.Substring(0, verIndex);
                string expected_signature = response.Substring((verIndex + 1));

                verified = Common.VerifySignature(expected_signature, msg, App.config.SPUK);
            }
            catch
            {
                verified = false;
            }

            return verified;
        }

        /// <summary>
        /// Reads a sync reply. The first line is returned, and Sync uses it as the upload URL. The
        /// rest is split into blocks separated by blank lines, each starting with a ****CONFIG or
        /// ****REACHOUT marker. stopSecondReq comes out true when the reply is unverified, asks for
        /// PURGELOG or NOLOG, or has null as its first line. Otherwise the last CONFIG block
        /// decides, giving true only if that block set logseq; with no CONFIG block the flag stays
        /// false.
        /// </summary>
        private static string ParseSyncResponse(string response, out bool stopSecondReq, bool verifiedMac)
        {
            bool hasConfig = false;
            // An unverified reply never leads to an upload: the flag starts true, and only the
            // verified branches below change it.
            stopSecondReq = !verifiedMac;
            // A reply without any newline throws here, and Sync's catch turns that into false.
            string responseType = response.Substring(0, response.IndexOf("\n"));
            // Remove keeps the newline that ended the first line, so blocks are found only when a
            // blank line follows that first line. For example, URL\n\n****CONFIG... becomes
            // \n\n****CONFIG..., which splits into an empty piece and the config block.
            if (!responseType.Equals("null"))
                response = response.Remove(0, response.IndexOf("\n"));
            else
                hasConfig = true;

            bool deleteLog = false;
            if (verifiedMac)
            {
                // Either marker asks for the log to be dropped: no upload is made, and a logseq
                // line in a config block then starts a new log file.
                if (responseType.StartsWith("PURGELOG") || responseType.StartsWith("NOLOG"))
                {
                    deleteLog = true;
                    stopSecondReq = true;
                }
            }

            // Runs the same reset as Sync: the old files are deleted, a new config and key pair
            // are saved, and RegisterNew runs before the follow-up sync is queued.
            if (verifiedMac && responseType.StartsWith("FLUSHALL"))
            {
                stopSecondReq = true;

                FileHandler.DeleteLogFile();
                FileHandler.DeleteConfigandSysInfo();
                App.config = Configuration.CreateConfig(App.tbc);

                SysInfoObj sysinfo = SysInfo.GetSystemInformationForNewReg();

                Configuration.CreateKeyPair();
                Configuration.SaveConfig(App.config);

                RegisterNew(sysinfo);

                if (App.config != null)
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Configuration.CollectSysInfoAndSyncAfterFlush));
            }

            if (verifiedMac)
            {
                // Blocks are separated by one blank line, and the lines within a block by single
                // newlines.
                string[] responses = Regex.Split(response, "\n\n");
                foreach (string config in responses)
                {
                    if (config.StartsWith("****CONFIG"))
                    {

                        // The out argument overwrites stopSecondReq, so each CONFIG block resets
                        // the flag, and a later block without logseq clears the true set by an
                        // earlier one.
                        ParseConfigResponse(config, out stopSecondReq, deleteLog);
                    }

                    else if (config.StartsWith("****REACHOUT"))
                        ParseReachOutResponse(config);

                }
                // A config block without logseq must not undo a NOLOG or PURGELOG.
                if (hasConfig || deleteLog)
                    stopSecondReq = true;

                return responseType;
            }

            return responseType;
        }

        /// <summary>
        /// Applies the key:value lines of one CONFIG block to App.config and saves the config once
        /// at the end. stopSecondReq is true only if the block has a logseq line, and when
        /// deleteLog is set that line also replaces the log file. A number that fails to parse
        /// throws, so the remaining lines are skipped and the block is not saved here, although the
        /// keys before it are already set in memory.
        /// </summary>
        private static void ParseConfigResponse(string configResponse, out bool stopSecondReq, bool deleteLog)
        {
            stopSecondReq = false;
            if (configResponse.Length > 0)
            {
                string[] lines = Regex.Split(configResponse, "\n");
                if (lines.Length > 0)
                {
                    foreach (string line in lines)
                    {
                        string[] kvp = new string[2];
                        int index = line.IndexOf(':');
                        // Splits at the first colon only, so a value keeps any later colons, as a
                        // URL does after its scheme. Lines whose colon is missing or comes first,
                        // such as the ****CONFIG marker line, are skipped.
                        if (index > 0)
                        {
                            kvp[0] = line.Substring(0, index);
                            kvp[1] = line.Substring(index + 1);

                            // Keys are matched without regard to case, and unknown keys are
                            // ignored.
                            switch (kvp[0].ToLower())
                            {
                                case "clientid":
                                    App.config.ClientID = kvp[1];
                                    break;

                                case "serverkey":
                                    // VerifyMac, EncryptKeyForReqData and GeneratePenCode all use
                                    // SPUK, so the new key applies from the next reply and the
                                    // next request.
                                    App.config.SPUK = kvp[1];
                                    break;

                                case "synctimethreshold":
                                    App.config.SyncTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "versiontimethreshold":
                                    App.config.VerCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "messagetimethreshold":
                                    App.config.MessageCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "systemtimethreshold":
                                    App.config.SystemInfoCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "keytimethreshold":
                                    App.config.KeyCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "debugenabled":
                                    App.config.DebugEnabled = Convert.ToInt32(kvp[1]);
                                    break;

                                case "ftflag":
                                    App.config.FTFlag = Convert.ToInt16(kvp[1]);
                                    break;

                                case "filesizethreshold":
                                    App.config.FileSizeThresholdKB = Convert.ToInt32(kvp[1]);
                                    break;

                                case "ftlist":
                                    // New feature names are added as already sent, and names
                                    // already in the list are kept.
                                    SaveFeatureList(kvp[1]);
                                    break;

                                case "ftwhitelist":
                                    // The whitelist is replaced, not merged. An empty value leaves
                                    // one empty entry, because Split on an empty string returns a
                                    // single empty item.
                                    App.config.FeatureWhitelist.Clear();
                                    string[] whitelist = kvp[1].Split(new char[] { ';' });
                                    foreach (string item in whitelist)
                                        App.config.FeatureWhitelist.Add(item);
                                    break;

                                case "logseq":
                                    // The server's sequence number replaces the local one;
                                    // FormExtraData still prefers the number read from the log
                                    // file when it finds one.
                                    App.config.SEQ = Convert.ToInt32(kvp[1]);
                                    stopSecondReq = true;
                                    // Under PURGELOG or NOLOG, a new log file is started at the
                                    // same path Sync uses.
                                    if (deleteLog)
                                    {
                                        String logFilePath;
                                        if (App.tbc.FilePath.Equals(String.Empty))
                                        {
                                            logFilePath = "tblog.log";
                                        }
                                        else
                                        {
                                            logFilePath = App.tbc.FilePath + "tblog.log";
                                        }
                                        FileHandler.CreateLogFile(logFilePath);
                                    }
                                    break;

                                case "callhomeurl":
                                    // Takes effect from the next request, because every public
                                    // call reads CallHomeUrl again.
                                    App.config.CallHomeUrl = kvp[1];
                                    break;

                                case "mute":
                                    long minToMute = 0;
                                    // Turns minutes into an absolute Unix time in milliseconds: 90
                                    // gives now plus 5,400,000. A value that does not parse is
                                    // ignored, unlike the numeric keys above, which throw.
                                    if (Int64.TryParse(kvp[1], out minToMute))
                                    {
                                        App.config.MTime = DateTimeUtilities.CurrentUnixMs() + (minToMute * 60 * 1000);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Saved once, after every line of the block has been applied.
                    Configuration.SaveConfig(App.config);
                }
            }
        }

        /// <summary>
        /// Applies the key:value lines of a newreg reply to App.config, using the same keys as
        /// ParseConfigResponse, and saves the config. The last line is treated as the signature and
        /// left out of the parsed lines.
        /// </summary>
        private static void SaveConfigResponse(string resp)
        {
            if (resp.Length > 0)
            {
                string signature = resp.Substring(resp.LastIndexOf("\n") + 1);
                signature = Common.DecodeBase64(signature);
                // A reply with no newline makes Substring throw, and RegisterNew's catch logs the
                // error.
                string[] lines = Regex.Split(resp.Substring(0, resp.LastIndexOf("\n")), "\n");

                if (lines.Length > 0)
                {

                    foreach (string line in lines)
                    {
                        string[] kvp = new string[2];
                        int index = line.IndexOf(':');
                        if (index > 0)
                        {
                            kvp[0] = line.Substring(0, index);
                            kvp[1] = line.Substring(index + 1);

                            switch (kvp[0].ToLower())
                            {
                                case "clientid":
                                    App.config.ClientID = kvp[1];
                                    break;

                                case "serverkey":
                                    App.config.SPUK = kvp[1];
                                    break;

                                case "synctimethreshold":
                                    App.config.SyncTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "versiontimethreshold":
                                    App.config.VerCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "messagetimethreshold":
                                    App.config.MessageCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "systemtimethreshold":
                                    App.config.SystemInfoCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "keytimethreshold":
                                    App.config.KeyCheckTimeThreshold = Convert.ToInt32(kvp[1]);
                                    break;

                                case "debugenabled":
                                    App.config.DebugEnabled = Convert.ToInt32(kvp[1]);
                                    break;

                                case "ftflag":
                                    App.config.FTFlag = Convert.ToInt16(kvp[1]);
                                    break;

                                case "filesizethreshold":
                                    App.config.FileSizeThresholdKB = Convert.ToInt32(kvp[1]);
                                    break;

                                case "ftlist":
                                    SaveFeatureList(kvp[1]);
                                    break;

                                case "ftwhitelist":
                                    App.config.FeatureWhitelist.Clear();
                                    string[] whitelist = kvp[1].Split(new char[] { ';' });
                                    foreach (string item in whitelist)
                                        App.config.FeatureWhitelist.Add(item);
                                    break;

                                case "logseq":
                                    // Here logseq only sets SEQ: it neither stops an upload nor
                                    // touches the log file.
                                    App.config.SEQ = Convert.ToInt32(kvp[1]);
                                    break;

                                case "callhomeurl":
                                    App.config.CallHomeUrl = kvp[1];
                                    break;

                                case "mute":
                                    long minToMute = 0;
                                    if (Int64.TryParse(kvp[1], out minToMute))
                                    {
                                        App.config.MTime = DateTimeUtilities.CurrentUnixMs() + (minToMute * 60 * 1000);
                                    }
                                    break;
                                default:
                                    break;
                            }

                        }
                    }
                    Configuration.SaveConfig(App.config);
                }
            }
        }

        /// <summary>
        /// Reads a REACHOUT block, whose second line holds fields separated by |. A first field of
        /// 2 opens the reach-out window on a new thread, with the split fields as its argument. A
        /// block with only one line throws IndexOutOfRangeException, which reaches Sync's catch.
        /// </summary>
        private static void ParseReachOutResponse(string configResponse)
        {
            string[] lines = Regex.Split(configResponse, "\n");
            string[] reachOut = lines[1].Split(new char[] { '|' });

            if (reachOut[0].Equals("2"))
            {
                // Only one window is open at a time; the same flag makes FormExtraData send
                // SendReachOut:0.
                if (!ReachOut.WindowOpened)
                {
                    Thread thread = new Thread(new ParameterizedThreadStart(ReachOut.LoadReachOutWindow));
                    // The window code needs a single-threaded apartment, so the apartment state is
                    // set before Start.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start(reachOut);
                }
            }
        }

        /// <summary>
        /// Merges feature names from the server, separated by semicolons, into
        /// App.config.FeatureList under the list lock. A name already present is skipped by an
        /// exact, case-sensitive match, and a name repeated in the input is added once. New entries
        /// are created with Sent set to true, so they are not sent back to the server.
        /// </summary>
        private static void SaveFeatureList(string features)
        {
            string[] responses;
            bool exists;
            lock (App.FTListLocker)
            {
                responses = features.Split(new char[] { ';' });
                foreach (string item in responses)
                {
                    exists = false;
                    foreach (Feature ft in App.config.FeatureList)
                    {
                        if (ft.FeatureName == item)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        App.config.FeatureList.Add(new Feature(item, true));
                    }
                }
            }
        }

        private static string FormatResponse(string resp)
        {
            string signature = resp.Substring(resp.LastIndexOf("\n") + 1);
            signature = Common.DecodeBase64(signature);
            string[] lines = Regex.Split(resp.Substring(0, resp.LastIndexOf("\n")), "\n");

            return "";
        }

        /// <summary>
        /// Builds the product fields for a vercheck request, one NAME:value pair per line, each
        /// line ending in a newline.
        /// </summary>
        private static string FormExtraDataVerCheck()
        {
            StringBuilder sB = new StringBuilder();

            sB.Append(String.Format("PRODVERSION:{0}\n", App.config.ProdVer));
            sB.Append(String.Format("PRODBUILDNUM:{0}\n", App.config.ProdBuildNum));
            sB.Append(String.Format("PRODEDITION:{0}\n", App.config.ProdEdition));
            sB.Append(String.Format("PRODUCTLANGUAGE:{0}\n", App.config.ProductLanguage));

            return sB.ToString();
        }

        /// <summary>
        /// Builds the request data for sync and newreg: an index line, a newline, then the
        /// sections. The index lists each section as *NAME#offset, where offset is the section's
        /// start within the section text, so CONFIG is always at 0. It also marks every unsent
        /// feature as sent and saves the config; Sync reverses the marking when the connection
        /// fails.
        /// </summary>
        private static string FormExtraData(SysInfoObj obj, bool isClosing, bool isSyncReq)
        {
            StringBuilder sections = new StringBuilder();
            StringBuilder sectionIndex = new StringBuilder();
            sectionIndex.Append("*CONFIG#0");

            sections.Append("****CONFIG\n");
            // A result of -1 from the log file falls back to the stored SEQ.
            long seq = FileHandler.GetLogSeqNum();
            if (seq == -1)
                seq = App.config.SEQ;

            // Index 0 is used as the session count and index 1 as the runtime in LOGINFO.
            long[] logInfo = FileHandler.GetLogSessionCountAndTime();

            sections.Append(String.Format("LOGSEQ:{0}\n", seq));
            sections.Append(String.Format("PRIVACYMODE:{0}\n", Convert.ToInt16(App.config.PrivacyMode)));

            if (App.config.ProductInfoSectionChange > 0)
            {
                // The offset is the length of the section text before this header. For example,
                // ****CONFIG\n (11 characters), LOGSEQ:5\n (9) and PRIVACYMODE:2\n (14) put
                // PRODINFO at 34.
                sectionIndex.AppendFormat("*PRODINFO#{0}", sections.ToString().Length);
                sections.Append("****PRODINFO\n");
                sections.Append(String.Format("PRODVERSION:{0}\n", App.config.ProdVer));
                sections.Append(String.Format("PRODBUILDNUM:{0}\n", App.config.ProdBuildNum));
                sections.Append(String.Format("PRODEDITION:{0}\n", App.config.ProdEdition));
                sections.Append(String.Format("PRODUCTLANGUAGE:{0}\n", App.config.ProductLanguage));
                sections.Append(String.Format("BUILDKEY:{0}\n", App.config.BuildKey));
            }



            // Only sync requests carry LOGINFO; newreg leaves it out.
            if (isSyncReq)
            {
                sectionIndex.AppendFormat("*LOGINFO#{0}", sections.ToString().Length);
                sections.Append("****LOGINFO\n");
                sections.Append(String.Format("SESSIONS:{0}\n", logInfo[0]));
                sections.Append(String.Format("RUNTIME:{0}\n", logInfo[1]));
            }

            // Sent while the counter is above zero; Sync and RegisterNew clear the counter after a
            // reply.
            if (App.config.LicenseInfoSectionChange > 0)
            {
                sectionIndex.AppendFormat("*LICENSING#{0}", sections.ToString().Length);
                sections.Append("****LICENSING\n");
                sections.Append(String.Format("KEYTYPE:{0}\n", Convert.ToInt16(App.config.TypeOfKey)));
                sections.Append(String.Format("KEYEXPIRED:{0}\n", Convert.ToInt16(App.config.KeyExpired)));
                sections.Append(String.Format("KEYACTIVATED:{0}\n", Convert.ToInt16(App.config.KeyActiviated)));
                sections.Append(String.Format("KEYBLACKLISTED:{0}\n", Convert.ToInt16(App.config.KeyBlacklisted)));
                sections.Append(String.Format("KEYWHITELISTED:{0}\n", Convert.ToInt16(App.config.KeyWhitelisted)));
            }

            // SYSINFO is included only when a SysInfoObj is passed in.
            if (obj != null)
            {
                sectionIndex.AppendFormat("*SYSINFO#{0}", sections.ToString().Length);
                sections.Append("****SYSINFO\n");
                sections.Append(String.Format("LIDPRESENT:{0}\n", obj.LidPresent));
                sections.Append(String.Format("CPU:{0}\n", Common.FormatListToString(obj.CPU)));
                sections.Append(String.Format("CPUARCHITECTURE:{0}\n", Convert.ToUInt16(obj.CPUArchitecture)));
                sections.Append(String.Format("CURRENTCULTURE:{0}\n", obj.CurrentCulture));
                sections.Append(String.Format("CURRENTUICULTURE:{0}\n", obj.CurrentUICulture));
                sections.Append(String.Format("GPU:{0}\n", Common.FormatListToString(obj.GPU)));
                sections.Append(String.Format("HASBATTERY:{0}\n", obj.HasBattery));
                sections.Append(String.Format("MACADDRESS:{0}\n", Common.FormatListToString(obj.MACAddress)));
                sections.Append(String.Format("OS:{0}\n", obj.OS));
                sections.Append(String.Format("OSWORDLENGTH :{0}\n", obj.OsWordLength));
                sections.Append(String.Format("PARTOFDOMAIN:{0}\n", obj.PartOfDomain));
                sections.Append(String.Format("PROCESSORCOUNT:{0}\n", obj.ProcessorCount));
                sections.Append(String.Format("CORECOUNT:{0}\n", obj.CoreCount));
                sections.Append(String.Format("RAM:{0}\n", obj.RAM));
                sections.Append(String.Format("SCREENCOUNT:{0}\n", obj.ScreenCount));
                sections.Append(String.Format("SCREENRESOLUTION:{0}\n", obj.ScreenRes));
                sections.Append(String.Format("CLRVERSION:{0}\n", Common.FormatListToString(obj.CLRVersion)));
                sections.Append(String.Format("UTCOFFSET:{0}\n", obj.UTCOffset));

            }


            int showNow;
            // SendReachOut is 0 when a reach-out window is already open or the host is closing,
            // and 1 otherwise.
            if (ReachOut.WindowOpened || isClosing)
            {
                showNow = 0;
            }
            else
            {
                showNow = 1;
            }


            // INSTRUCTIONS is the last indexed section. Its line has no trailing newline, so the
            // FTlist line below begins with one.
            sectionIndex.AppendFormat("*INSTRUCTIONS#{0}", sections.ToString().Length);
            sections.Append("****INSTRUCTIONS\n");
            sections.Append(String.Format("SendReachOut:{0}", showNow.ToString()));


            string extraData;
            // Under the same lock as Sync's snapshot and SaveFeatureList, the unsent names are
            // joined with semicolons and flagged as Sent.
            lock (App.FTListLocker)
            {
                extraData = string.Empty;
                for (int i = 0; i < App.config.FeatureList.Count; i++)
                {
                    if (!App.config.FeatureList[i].Sent)
                    {
                        extraData += (App.config.FeatureList[i].FeatureName + ";");
                        App.config.FeatureList[i].Sent = true;
                    }
                }
                if (extraData != String.Empty)
                {
                    // Drops the trailing semicolon, so names a and b give FTlist:a;b.
                    extraData = extraData.Remove(extraData.Length - 1);
                    sections.Append(String.Format("\nFTlist:{0}", extraData));


                }
            }

            // Saves the new Sent flags before the request is sent.
            Configuration.SaveConfig(App.config);

            // The index offsets count from the first character after this newline.
            return String.Format("{0}\n{1}", sectionIndex.ToString(), sections.ToString());
        }



        /// <summary>
        /// Reads the first four lines of a key reply as integers, in this order: whitelisted,
        /// expired, blacklisted, activated. A missing line or a non-number throws, and KeyChange
        /// and KeyCheck turn that into CallStatus -1.
        /// </summary>
        private static TBLicenseInfo ParseKeyResponse(string response)
        {
            TBLicenseInfo licenseInfo = new TBLicenseInfo();

            string[] msg = Regex.Split(response, "\n");

            licenseInfo.LicenseWhiteListed = Convert.ToInt32(msg[0]);
            licenseInfo.LicenseExpired = Convert.ToInt32(msg[1]);
            licenseInfo.LicenseBlacklisted = Convert.ToInt32(msg[2]);
            licenseInfo.LicenseActivated = Convert.ToInt32(msg[3]);

            return licenseInfo;
        }

        private static string ParseCheckResponse(string response)
        {

            string[] msg = Regex.Split(response, "\n");

            return msg[0];
        }



        /// <summary>
        /// Encrypts the key with the server key SPUK, so App.config and its SPUK must be present.
        /// </summary>
        public static string EncryptKeyForReqData(string key)
        {
            return Common.EncryptString(key, App.config.SPUK);
        }

        /// <summary>
        /// Every request goes to CallHomeUrl with /req1 appended, and the reply or a failure string
        /// comes back as text.
        /// </summary>
        private static string DoCallHome(string uri, string rType, string extraData)
        {
            return HttpPost(uri + "/req1", BuildParams(rType, extraData));
        }

        /// <summary>
        /// The cookie form used by Sync; its failures come back as null rather than as error
        /// strings.
        /// </summary>
        private static string DoCallHome(string uri, string rType, string extraData, out Cookie cookie)
        {
            return HttpPost(uri + "/req1", BuildParams(rType, extraData), out cookie);
        }

        /// <summary>
        /// Builds the multipart body for the log upload in memory. It holds an auth field with the
        /// signature of the compressed log, a logdata file part with the compressed bytes, and the
        /// closing boundary. The boundary must match the one HttpPostMultiPart puts in the
        /// Content-Type header.
        /// </summary>
        private static string DoSecondRequest(string url, Cookie cookie)
        {
            Stream stream = new MemoryStream();

            byte[] compressed = FileHandler.CompressFile();

            string boundary = "----------ThIs_Is_tHe_bouNdaRY_$";

            string sendData = String.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, "auth", Common.CreateSignature(compressed));
            // The count passed here is the string's length in characters, which equals its UTF-8
            // byte count only while the text is ASCII.
            stream.Write(Encoding.UTF8.GetBytes(sendData), 0, sendData.Length);

            string formData =
 "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n";
            sendData = string.Format(formData,
                    boundary,
                    "logdata",
                    "tblog.txt",
 "application/octet-stream");
            stream.Write(Encoding.UTF8.GetBytes(sendData), 0, sendData.Length);

            // The raw compressed bytes follow the part header directly, with no encoding.
            stream.Write(compressed, 0, compressed.Length);

            sendData = string.Format("\r\n--{0}--\r\n",
                 boundary);
            stream.Write(Encoding.UTF8.GetBytes(sendData), 0, sendData.Length);

            //prepare to send
            stream.Position = 0;
            // Rewinds the stream and copies the whole body into one array, so HttpPostMultiPart
            // can set ContentLength from its length.
            byte[] formItemBytes = new byte[stream.Length];
            stream.Read(formItemBytes, 0, formItemBytes.Length);
            stream.Close();

            return HttpPostMultiPart(url, formItemBytes, cookie);
        }

        /// <summary>
        /// Builds the urlencoded form: rtype, productid, clientid (except for newreg and testconn),
        /// pubkey (only for newreg), timestamp, fingerprint, sdkversion and reqdata. For other
        /// request types with a ClientID, mcode and pencode are added, signed over the raw,
        /// unescaped values. On an exception, the fields built so far are returned.
        /// </summary>
        private static string BuildParams(string rType, string extraData)
        {
            StringBuilder postData = new StringBuilder();


            try
            {
                // Seconds since the Unix epoch in UTC, rounded to three decimals. The same text
                // goes into the form and into the mcode, so both must use this one value.
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                double secondsSinceEpoch = Math.Round(t.TotalSeconds, 3);

                postData.Append(String.Format("rtype={0}&", rType));
                postData.Append(String.Format("productid={0}&", Uri.EscapeDataString(App.productID)));
                if (!(rType.Equals("newreg") || rType.Equals("testconn")))
                {
                    postData.Append(String.Format("clientid={0}&", Uri.EscapeDataString(App.config.ClientID)));
                }
                if (rType.Equals("newreg"))
                {
                    postData.Append(String.Format("pubkey={0}&", Uri.EscapeDataString(App.config.CleanPUK)));
                }
                postData.Append(String.Format("timestamp={0}&", Uri.EscapeDataString(secondsSinceEpoch.ToString())));
                // A missing fingerprint is sent as an empty field, and GenerateMCode appends
                // nothing for it, so the two stay consistent.
                if (App.config.FingerPrint != null)
                    postData.Append(String.Format("fingerprint={0}&", Uri.EscapeDataString(App.config.FingerPrint)));
                else
                    postData.Append(String.Format("fingerprint={0}&", ""));
                postData.Append(String.Format("sdkversion={0}&", Uri.EscapeDataString(App.config.SDKVersion)));
                postData.Append(String.Format("reqdata={0}", Uri.EscapeDataString(extraData)));
                // With an empty ClientID the request is sent without mcode and pencode.
                if (!(rType.Equals("newreg") || rType.Equals("testconn")) && !App.config.ClientID.Equals(String.Empty))
                {
                    byte[] hashedMessage;
                    // GenerateMCode fills hashedMessage, which GeneratePenCode needs, so the mcode
                    // must be built first.
                    postData.Append(String.Format("&mcode={0}&", Uri.EscapeDataString(GenerateMCode(out hashedMessage, rType, secondsSinceEpoch.ToString(), extraData))));
                    postData.Append(String.Format("pencode={0}", Uri.EscapeDataString(GeneratePenCode(hashedMessage))));
                }
            }
            catch (Exception e)
            {
                FileHandler.LogError("BuildParams", e.Message);
            }

            return postData.ToString();
        }

        /// <summary>
        /// Posts a urlencoded form and returns the trimmed reply text. Failures come back as
        /// strings: AuthFail for 407, ServerError for 500, ResponseError for any other HTTP error
        /// status, and CONNERROR for other request failures. An unexpected error while reading the
        /// reply gives an empty string, and an IOException, or App.config staying null, gives null.
        /// </summary>
        public static string HttpPost(string uri, string parameters)
        {

            if (App.config != null)
            {
                CookieContainer cookies = new CookieContainer();
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.CookieContainer = cookies;
                // The proxy choice, repeated in each sender: a configured proxy address uses
                // wProxy. Otherwise the system proxy is used with the user's default credentials,
                // replaced by appProxy's name and password when both are set.
                if (App.config.Proxy != null)
                {
                    if (!string.IsNullOrEmpty(App.config.Proxy.Address))
                    {
                        webRequest.Proxy = App.config.wProxy;
                    }
                    else
                    {
                        webRequest.Proxy = WebRequest.DefaultWebProxy;
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                        {
                            webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                        }
                    }
                }
                else
                {
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                    webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                    {
                        webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                    }

                }
                // Six seconds, applied both to getting the request stream and to waiting for the
                // response.
                webRequest.Timeout = 6000;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";

                // ASCII is enough because BuildParams escapes every value.
                byte[] bytes = Encoding.ASCII.GetBytes(parameters);
                Stream requestStream = null;
                try
                {
                    webRequest.ContentLength = bytes.Length;
                    requestStream = webRequest.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                    // Maps the HTTP status when the server answered with an error.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse resp = e.Response as HttpWebResponse;
                        if (resp != null)
                        {
                            if (resp.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                return "AuthFail";
                            }
                            else if (resp.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                return "ServerError";
                            }
                            // Any other status from the server, such as 404, becomes
                            // ResponseError.
                            return "ResponseError";
                        }
                        else
                        {
                            return "CONNERROR";
                        }
                    }
                    else
                    {
                        // Failures with no HTTP response, such as timeouts or refused connections,
                        // end here as CONNERROR.
                        return "CONNERROR";
                    }
                }
                catch (Exception e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                    return "CONNERROR";
                }
                finally
                {
                    // The request stream is closed before the response is read, which completes
                    // the body.
                    if (requestStream != null)
                        requestStream.Close();
                }
                //Response part
                try
                {
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                    if (webResponse == null)
                    {
                        return null;
                    }

                    Stream stream = webResponse.GetResponseStream();
                    // Closing the reader closes the response, so its connection goes back to the pool.
                    using (StreamReader streamReader = new StreamReader(stream))
                    return streamReader.ReadToEnd().Trim();

                }
                catch (IOException e)
                {
                    FileHandler.LogError("HTTPPost Response", e.Message);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse resp = e.Response as HttpWebResponse;
                        if (resp != null)
                        {
                            if (resp.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                return "AuthFail";
                            }
                            else if (resp.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                return "ServerError";
                            }
                            return "ResponseError";
                        }
                        else
                        {
                            return "CONNERROR";
                        }

                    }
                    else
                    {
                        return "CONNERROR";
                    }
                }
                catch (Exception e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                    // An unexpected error gives an empty string, which fails VerifyMac in the
                    // callers that check the signature.
                    return "";
                }
            }
            else
            {
                // Waits for another thread to load App.config, retrying through recursion up to
                // ten times 100 ms apart, then gives up with null.
                if (waitCount < 10)
                {
                    waitCount++;
                    Thread.Sleep(100);
                    return HttpPost(uri, parameters);
                }
                else
                    waitCount = 0;
            }

            return null;
        }

        /// <summary>
        /// The variant used by Sync: it also returns the reply's first cookie and sends HTTP/1.0
        /// without keep-alive. Errors are only logged, so every failure, HTTP error statuses
        /// included, ends in null, and a failed write still goes on to read a response.
        /// </summary>
        public static string HttpPost(string uri, string parameters, out Cookie cookie)
        {
            cookie = null;

            if (App.config != null)
            {
                CookieContainer cookies = new CookieContainer();
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.CookieContainer = cookies;
                if (App.config.Proxy != null)
                {
                    if (!string.IsNullOrEmpty(App.config.Proxy.Address))
                    {
                        webRequest.Proxy = App.config.wProxy;
                    }
                    else
                    {
                        webRequest.Proxy = WebRequest.DefaultWebProxy;
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                        {
                            webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                        }
                    }
                }
                else
                {
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                    webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                    {
                        webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                    }

                }
                webRequest.Timeout = 6000;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                // HTTP/1.0 with keep-alive off closes the connection after each sync request.
                webRequest.ProtocolVersion = HttpVersion.Version10;
                byte[] bytes = Encoding.ASCII.GetBytes(parameters);
                Stream requestStream = null;
                try
                {
                    webRequest.ContentLength = bytes.Length;
                    requestStream = webRequest.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                }
                finally
                {
                    if (requestStream != null)
                        requestStream.Close();
                }

                try
                {
                    //response part
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                    if (webResponse == null)
                    {
                        return null;
                    }

                    // Only the first cookie is kept; the log upload sends it back.
                    if (webResponse.Cookies.Count > 0)
                        cookie = webResponse.Cookies[0];

                    // Closing the reader closes the response, so its connection goes back to the pool.
                    using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                    return streamReader.ReadToEnd().Trim();

                }
                catch (IOException e)
                {
                    FileHandler.LogError("HTTPPost Response", e.Message);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Response", e.Message);
                }
            }
            else
            {
                if (waitCount < 10)
                {
                    waitCount++;
                    Thread.Sleep(100);
                    return HttpPost(uri, parameters, out cookie);
                }
                else
                    waitCount = 0;
            }

            return null;
        }

        //For second request
        public static string HttpPostMultiPart(string uri, byte[] dataToSend, Cookie cookie)
        {
            // Posts the prepared multipart body with the sync cookie and returns the trimmed
            // reply, or null on any request or response error or when App.config stays null. The
            // cookie must not be null, because adding it to a container throws; Sync checks this
            // before calling.
            if (App.config != null)
            {

                CookieContainer cookies = new CookieContainer();
                cookies.Add(cookie);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.KeepAlive = false;
                if (App.config.Proxy != null)
                {
                    if (!string.IsNullOrEmpty(App.config.Proxy.Address))
                    {
                        webRequest.Proxy = App.config.wProxy;
                    }
                    else
                    {
                        webRequest.Proxy = WebRequest.DefaultWebProxy;
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                        {
                            webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                        }
                    }
                }
                else
                {
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                    webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                    {
                        webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                    }

                }
                webRequest.Timeout = 6000;
                // Uses HTTP/1.1 without keep-alive, unlike the HTTP/1.0 sync request.
                webRequest.ProtocolVersion = HttpVersion.Version11;
                webRequest.CookieContainer = new CookieContainer();
                // The cookie is bound to the upload URI, so the session from the sync reply goes
                // along with the upload.
                webRequest.CookieContainer.Add(new Uri(uri), cookie);
                string boundary = "----------ThIs_Is_tHe_bouNdaRY_$";
                // The boundary must be the same string DoSecondRequest used to build the body.
                webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webRequest.Method = "POST";

                Stream requestStream = null;
                try
                {
                    webRequest.ContentLength = dataToSend.Length;
                    requestStream = webRequest.GetRequestStream();
                    requestStream.Write(dataToSend, 0, dataToSend.Length);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Request", e.Message);
                }
                finally
                {
                    if (requestStream != null)
                        requestStream.Close();
                }

                try
                {
                    //response part
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                    if (webResponse == null)
                    {
                        return null;
                    }

                    Stream stream = webResponse.GetResponseStream();
                    // Closing the reader closes the response, so its connection goes back to the pool.
                    using (StreamReader streamReader = new StreamReader(stream))
                    return streamReader.ReadToEnd().Trim();

                }
                catch (IOException e)
                {
                    FileHandler.LogError("HTTPPost Response", e.Message);
                }
                catch (WebException e)
                {
                    FileHandler.LogError("HTTPPost Response", e.Message);
                }
            }
            else
            {
                if (waitCount < 10)
                {
                    waitCount++;
                    Thread.Sleep(100);
                    return HttpPostMultiPart(uri, dataToSend, cookie);
                }
                else
                    waitCount = 0;
            }

            return null;
        }




        /// <summary>
        /// Signs the plain concatenation of rtype, product ID, ClientID, the public key (newreg
        /// only), timestamp, fingerprint, SDK version and request data, with no separators, so the
        /// server must rebuild the same string. Also returns the SHA-256 hash of that string for
        /// GeneratePenCode.
        /// </summary>
        private static string GenerateMCode(out byte[] hashedString, string rType, string timestamp, string reqData)
        {
            StringBuilder sBuilder = new StringBuilder();
            sBuilder.Append(rType);
            sBuilder.Append(App.productID);
            sBuilder.Append(App.config.ClientID);
            if (rType.Equals("newreg"))
            {
                sBuilder.Append(App.config.CleanPUK);
            }
            sBuilder.Append(timestamp);
            sBuilder.Append(App.config.FingerPrint);
            sBuilder.Append(App.config.SDKVersion);
            sBuilder.Append(reqData);
            hashedString = Common.HashSHA256ToByteArray(sBuilder.ToString());
            return Common.CreateSignature(sBuilder.ToString());
        }

        /// <summary>
        /// Encrypts BuildKey using the hash from GenerateMCode and the server key SPUK.
        /// </summary>
        private static string GeneratePenCode(byte[] hash)
        {
            return Common.EncryptString(App.config.BuildKey, hash, App.config.SPUK);
        }

        /// <summary>
        /// Checks whether a URI answers a plain GET request, using the same proxy rules; App.config
        /// may be null here. Returns ConnectionOK for any response, AuthenticationFailure for 407,
        /// ServerError for 500 and ConnectionError for other failures. Any other HTTP error status
        /// leaves the catch without a return, so it also gives ConnectionOK.
        /// </summary>
        public static ConnectionReturn HttpPostForTestConn(string uri)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Proxy = WebRequest.DefaultWebProxy;
                webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                if (App.appProxy != null && !string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                {
                    webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                }
                if (App.config != null)
                {
                    if (App.config.Proxy != null)
                    {
                        if (!string.IsNullOrEmpty(App.config.Proxy.Address))
                        {
                            webRequest.Proxy = App.config.wProxy;
                        }
                        else
                        {
                            webRequest.Proxy = WebRequest.DefaultWebProxy;
                            webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                            {
                                webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                            }
                        }
                    }
                    else
                    {
                        webRequest.Proxy = WebRequest.DefaultWebProxy;
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        if (!string.IsNullOrEmpty(App.appProxy.Username) && !string.IsNullOrEmpty(App.appProxy.Password))
                        {
                            webRequest.Proxy.Credentials = new NetworkCredential(App.appProxy.Username, App.appProxy.Password);
                        }
                    }
                }
                webRequest.Timeout = 6000;

                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                // Only reachability is checked, so the response body is never read.
                webResponse.Close();
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse resp = e.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        if (resp.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            return ConnectionReturn.AuthenticationFailure;
                        }
                        else if (resp.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            return ConnectionReturn.ServerError;
                        }
                    }
                    else
                    {
                        return ConnectionReturn.ConnectionError;
                    }
                }
                else
                    return ConnectionReturn.ConnectionError;
            }
            catch (Exception)
            {
                return ConnectionReturn.ConnectionError;
            }
            return ConnectionReturn.ConnectionOK;

        }

        private static void SetRequestStreamWriteTimeout(Stream requestStream, int timeout)
        {
            try
            {
                Type type = requestStream.GetType();
                System.Reflection.FieldInfo field = type.GetField("m_Chunked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                field.SetValue(requestStream, true);
            }
            catch (Exception)
            {

            }
        }


    }
}
