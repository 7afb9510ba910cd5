using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Veltefen.Tracker
{
    /// <summary>
    /// Every public method picks the 32- or 64-bit import from IntPtr.Size, which is 8 only in a
    /// 64-bit process. Each DllImport is resolved on its first call, so only the native build that
    /// matches the process is ever loaded, and the other file does not have to be present.
    /// </summary>
    public static class TBApp
    {
        #region _DLLIMPORT
        /// <summary>
        /// A native file name here must match the process bitness that the IntPtr.Size checks pair
        /// it with. A 64-bit process cannot load the 32-bit build, and the reverse is also true.
        /// </summary>
        internal const string TB32 = "Veltefen.x86.dll";
        internal const string TB64 = "Veltefen.x64.dll";

        /// <summary>
        /// Each import is declared twice, once per native build, with the same entry point, charset
        /// and Cdecl convention. Both declarations of a pair must be changed together, or one
        /// bitness will call the wrong signature.
        /// </summary>
        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbStart", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StartX86(int doSync);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbStart", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StartX64(int doSync);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SyncX86(int getReachout);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SyncX64(int getReachout);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbStop", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StopX86(int doSync);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbStop", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StopX64(int doSync);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbStartStatus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _StartStatusX86();

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbStartStatus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _StartStatusX64();


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbSessionStart", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SessionStartX86(string sessionID);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbSessionStart", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SessionStartX64(string sessionID);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbSessionStop", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SessionStopX86(string sessionID);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbSessionStop", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _SessionStopX64(string sessionID);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbStartAutoSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StartAutoSyncX86(int getReachout);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbStartAutoSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StartAutoSyncX64(int getReachout);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbStopAutoSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StopAutoSyncX86();

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbStopAutoSync", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _StopAutoSyncX64();


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbExceptionTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ExceptionTrackX86(string className, string methodName, string exceptionMessage, string stackTrace);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbExceptionTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ExceptionTrackX64(string className, string methodName, string exceptionMessage, string stackTrace);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbConnectionCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ConnectionCheckX86(string url, string productId);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbConnectionCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ConnectionCheckX64(string url, string productId);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbConfigCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ConfigCheckX86();

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbConfigCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ConfigCheckX64();


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbVersionCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _VersionCheckX86(StringBuilder internalNewVersion, StringBuilder userFriendlyNewVersion, StringBuilder downloadURL, StringBuilder changelogURL);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbVersionCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _VersionCheckX64(StringBuilder internalNewVersion, StringBuilder userFriendlyNewVersion, StringBuilder downloadURL, StringBuilder changelogURL);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbKeyChanged", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _KeyChangedX86(String licKey, [Out] int[] licenseArray);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbKeyChanged", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _KeyChangedX64(String licKey, [Out] int[] licenseArray);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbKeyCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _KeyCheckX86(String licKey, [Out] int[] licenseArray);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbKeyCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _KeyCheckX64(String licKey, [Out] int[] licenseArray);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbSetLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SetLicenseX86(int keyType, int keyExpired, int keyActivated, int keyBlacklisted, int keyWhitelisted);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbSetLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SetLicenseX64(int keyType, int keyExpired, int keyActivated, int keyBlacklisted, int keyWhitelisted);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbMessageCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _MessageCheckX86(StringBuilder message, out int messageType);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbMessageCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _MessageCheckX64(StringBuilder message, out int messageType);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbMessageCheckWithMessageType", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _MessageCheckWithMessageTypeX86(StringBuilder message, int messageType);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbMessageCheckWithMessageType", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _MessageCheckWithMessageTypeX64(StringBuilder message, int messageType);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackX86(String category, String eventName, String sessionID, bool allowExtendedNames);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackX64(String category, String eventName, String sessionID, bool allowExtendedNames);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrackNum", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackNumX86(String category, String eventName, double customValue, String sessionID, bool allowExtendedNames);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrackNum", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackNumX64(String category, String eventName, double customValue, String sessionID, bool allowExtendedNames);

        
        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrackTxt", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackTxtX86(String category, String eventName, String customValue, String sessionID, bool allowExtendedNames);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbEventTrackTxt", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _EventTrackTxtX64(String category, String eventName, String customValue, String sessionID, bool allowExtendedNames);


        [DllImport(TB32, CharSet = CharSet.Unicode, EntryPoint = "tbIapTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _IapTrackX86(String iapCategory, String iapName, double iapValue, String sessionID, bool allowExtendedNames);

        [DllImport(TB64, CharSet = CharSet.Unicode, EntryPoint = "tbIapTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern GenericReturn _IapTrackX64(String iapCategory, String iapName, double iapValue, String sessionID, bool allowExtendedNames);
        #endregion


        #region Public Functions
        /// This function initializes Veltefen SDK and it has to be the very first method of Veltefen to be called before anything else!
        /// It is recommended that you call this initialization function near the start of your application.
        /// Sample usage:
        /// TBApp.Start();
        /// TBApp.Stop();
        /// 
        /// Takes the following arguments:
        /// doSync (optional): Whether the first Sync should be done on start or later on manually
        /// getReachout (optional): Whether the call would fetch reachout instructions (relevant only if doSync=true)
        public static GenericReturn Start(bool doSync = true, bool getReachout = true)
        {
            // One int carries both flags. 0 means sync and fetch reachout, -1 means sync without
            // reachout, and -2 means no sync. When doSync is false, getReachout is ignored,
            // because -2 wins over -1.
            int paramStatus = 0;
            if (!doSync)
            {
                // With no first sync there is nothing to fetch reachout for, so getReachout has no
                // effect on this branch.
                paramStatus = -2;
            }
            else if (!getReachout)
            {
                paramStatus = -1;
            }

            if (IntPtr.Size == 8)
            {
                return _StartX64(paramStatus);
            }
            else
            {
                return _StartX86(paramStatus);
            }
        }

        /// This method forces a sync of the collected data.
        /// Sample usage: Sync(true);
        /// Takes the following argument: 
        /// getReachout (required): Whether the call would fetch reachout instructions 
        public static GenericReturn Sync(bool getReachout)
        {
            // Convert.ToInt32 turns the flag into 1 or 0, the only values passed to tbSync here.
            if (IntPtr.Size == 8)
            {
                return _SyncX64(Convert.ToInt32(getReachout));
            }
            else
            {
                return _SyncX86(Convert.ToInt32(getReachout));
            }
        }

        /// This function halts Veltefen SDK.
        /// Sample usage: TBApp.Stop();
        /// Takes the following argument: 
        /// doSync (optional): Whether the last Sync should be done when the Stop function is called or it just halts the SDK without it.
        public static GenericReturn Stop(bool doSync = true)
        {
            // tbStop takes a single int. 0 asks for a final sync and -1 skips it. Stop(int) sends
            // positive values through the same parameter as a timeout, so these two codes must
            // stay at or below zero.
            int paramStatus;
            if (!doSync)
            {
                paramStatus = -1;
            }
            else
            {
                paramStatus = 0;
            }

            if (IntPtr.Size == 8)
            {
                return _StopX64(paramStatus);
            }
            else
            {
                return _StopX86(paramStatus);
            }
        }

        /// This function halts Veltefen SDK after a final sync limited by the given timeout.
        /// Sample usage: Stop(10); 
        /// Takes the following argument:
        /// syncTimeout (required): Timeout of the final sync in seconds; values below 1 are rejected as an invalid parameter.
        public static GenericReturn Stop(int syncTimeout)
        {
            // Values below 1 are turned away here. A 0 or -1 would otherwise reach tbStop as the
            // sync or no-sync code from Stop(bool) and would not be read as a timeout. For
            // example, Stop(10) sends 10, but Stop(0) returns InvalidParameter without calling
            // native code.
            if (syncTimeout < 1)
            {
                return GenericReturn.InvalidParameter;
            }
            if (IntPtr.Size == 8)
            {
                return _StopX64(syncTimeout);
            }
            else
            {
                return _StopX86(syncTimeout);
            }
        }

        /// This function returns the current start status of the SDK.
        public static StartStatusEnum StartStatus()
        {
            // StartStatus returns the native int cast to the enum. A code the enum does not name
            // still comes back as its number.
            int retval = 0;

            if (IntPtr.Size == 8)
            {
                retval = _StartStatusX64();
            }
            else
            {
                retval = _StartStatusX86();
            }

            return (StartStatusEnum)retval;
        }


        /// This function starts a session with the given ID. Sample usage: SessionStart(_sessionID);
        /// Takes the following argument: 
        /// sessionID (required): ID of the session
        public static GenericReturn SessionStart(String sessionID)
        {
            if (IntPtr.Size == 8)
            {
                return _SessionStartX64(sessionID);
            }
            else
            {
                return _SessionStartX86(sessionID);
            }
        }


        /// This function stops the session with the given ID. Sample usage: SessionStop(_sessionID);
        /// Takes the following argument: 
        /// sessionID (required): ID of the session
        public static GenericReturn SessionStop(String sessionID)
        {
            if (IntPtr.Size == 8)
            {
                return _SessionStopX64(sessionID);
            }
            else
            {
                return _SessionStopX86(sessionID);
            }
        }


        /// This function starts the AutoSync mode.
        /// Takes the following argument: 
        /// getReachout (required): Whether the syncs would fetch reachout instructions
        public static GenericReturn StartAutoSync(bool getReachout)
        {
            // AutoSync uses the same 1 or 0 reachout encoding as Sync.
            if (IntPtr.Size == 8)
            {
                return _StartAutoSyncX64(Convert.ToInt32(getReachout));
            }
            else
            {
                return _StartAutoSyncX86(Convert.ToInt32(getReachout));
            }

        }


        /// This function stops the AutoSync mode.
        public static GenericReturn StopAutoSync()
        {
            if (IntPtr.Size == 8)
            {
                return _StopAutoSyncX64();
            }
            else
            {
                return _StopAutoSyncX86();
            }
        }

        /// This function sends name of the class, name of the method that throws the exception, the exception message, and stack trace to the server under one event. Sample usage: ExceptionTrack(MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, exception);
        /// Takes the following arguments: 
        /// className (required): Name of the class
        /// methodName (required): Name of the method
        /// exception (required): Exception that occurred
        public static GenericReturn ExceptionTrack(String className, String methodName, Exception ex)
        {
            // An Exception that was created but never thrown has a null StackTrace. It is replaced
            // with an empty string, so the native side always receives a string for that argument.
            // A null ex is not guarded, and reading ex.StackTrace then throws
            // NullReferenceException.
            String stackTrace = "";

            if (ex.StackTrace != null)
                stackTrace = ex.StackTrace;

            if (IntPtr.Size == 8)
            {
                // The native call returns a plain int. It is cast to GenericReturn, so the
                // numbering of that enum has to follow the native codes.
                return (GenericReturn)_ExceptionTrackX64(className, methodName, ex.Message, stackTrace);
            }
            else
            {
                return (GenericReturn)_ExceptionTrackX86(className, methodName, ex.Message, stackTrace);
            }
        }


        /// This function checks the connection.
        /// Takes the following arguments: 
        /// url (required): URL to test the connection against (for example: http://server.example.com/)
        /// productId (optional): Product ID of your app
        public static ConnectionReturn ConnectionCheck(String url, String productId = null)
        {
            // A null productId is allowed and is marshalled as a null pointer.
            int returnStatus;
            if (IntPtr.Size == 8)
            {
                returnStatus = _ConnectionCheckX64(url, productId);
            }
            else
            {
                returnStatus = _ConnectionCheckX86(url, productId);
            }
            // Native codes with no ConnectionReturn member pass through as numeric values.
            return (ConnectionReturn)returnStatus;
        }


        /// This function checks whether the app's Veltefen configuration is valid.
        /// Should be called anywhere after TBApp.Start().
        public static ConfigCheckReturn ConfigCheck()
        {
            int retval;
            if (IntPtr.Size == 8)
            {
                retval = _ConfigCheckX64();
            }
            else
            {
                retval = _ConfigCheckX86();
            }

            // As with the other checks, the enum numbering must follow the native return codes.
            return (ConfigCheckReturn)retval;
        }


        /// This function checks whether a new version is available, allowing for an update suggestion.
        /// Takes the following arguments: 
        /// internalNewVersion (required): Internal version of the new version (pass by ref.)
        /// userFriendlyNewVersion (required): User friendly version of the new version (pass by ref.)
        /// downloadURL (required): URL for the download location of the new version if it exists (pass by ref.)
        /// changelogURL (required): URL for the changelog of the new version if it exists (pass by ref.)
        public static VersionCheckReturn VersionCheck(out String internalNewVersion, out String userFriendlyNewVersion, out String downloadURL, out String changelogURL)
        {
            int returnStatus = 0;

            // The native call writes into these caller-allocated buffers, and their capacity
            // bounds the text it can return. All four must keep the same size that the native side
            // expects.
            StringBuilder _internalNewVersion = new StringBuilder(514);
            StringBuilder _userFriendlyNewVersion = new StringBuilder(514);
            StringBuilder _downloadURL = new StringBuilder(514);
            StringBuilder _changelogURL = new StringBuilder(514);

            if (IntPtr.Size == 8)
            {
                returnStatus = _VersionCheckX64(_internalNewVersion, _userFriendlyNewVersion, _downloadURL, _changelogURL);
            }
            else
            {
                returnStatus = _VersionCheckX86(_internalNewVersion, _userFriendlyNewVersion, _downloadURL, _changelogURL);
            }

            // The out strings are set whatever status comes back. A buffer the native side did not
            // fill yields an empty string, so check the returned status before using them.
            internalNewVersion = _internalNewVersion.ToString();
            userFriendlyNewVersion = _userFriendlyNewVersion.ToString();
            downloadURL = _downloadURL.ToString();
            changelogURL = _changelogURL.ToString();

            return (VersionCheckReturn)returnStatus;
        }


        /// This function reports a changed license key and returns its license info.
        /// Takes the following argument: 
        /// newKey (required): Value of the new key.
        /// Return value: Returns license info as a single TBLicenseInfo object.
        public static TBLicenseInfo KeyChanged(String newKey)
        {
            // The native side fills this array because it is marked [Out], so its length of 5 must
            // match what tbKeyChanged writes. The slots are 0 activated, 1 blacklisted, 2 expired,
            // 3 whitelisted and 4 key type. The order in the initializer below is not the slot
            // order.
            int[] licenses = new int[5];
            int returnStatus;
            if (IntPtr.Size == 8)
            {
                returnStatus = _KeyChangedX64(newKey, licenses);
            }
            else
            {
                returnStatus = _KeyChangedX86(newKey, licenses);
            }

            // The fields are read from the array whatever the return status is. A failed call
            // leaves them at their initial value of 0.
            return new TBLicenseInfo()
            {
                keyType = (KeyType)licenses[4],
                LicenseExpired = licenses[2],
                LicenseActivated = licenses[0],
                LicenseBlacklisted = licenses[1],
                LicenseWhiteListed = licenses[3],
                ReturnStatus = (GenericReturn)returnStatus,
            };
        }


        /// This function checks a license key and returns its license info.
        /// Takes the following argument: 
        /// licKey (required): Value of the key.
        /// Return value: Returns license info as a single TBLicenseInfo object.
        public static TBLicenseInfo KeyCheck(String licKey)
        {
            // Same five-slot layout as KeyChanged: 0 activated, 1 blacklisted, 2 expired, 3
            // whitelisted and 4 key type.
            int[] licenses = new int[5];
            int returnStatus;
            if (IntPtr.Size == 8)
            {
                returnStatus = _KeyCheckX64(licKey, licenses);
            }
            else
            {
                returnStatus = _KeyCheckX86(licKey, licenses);
            }
            // The slot-to-field mapping must stay identical to KeyChanged, because both native
            // calls fill the array the same way.
            return new TBLicenseInfo()
            {
                keyType = (KeyType)licenses[4],
                LicenseExpired = licenses[2],
                LicenseActivated = licenses[0],
                LicenseBlacklisted = licenses[1],
                LicenseWhiteListed = licenses[3],
                ReturnStatus = (GenericReturn)returnStatus,
            };
        }


        /// This function sets license type of the current client/customer.
        /// Takes the following argument: 
        /// keyType (required): License type to set the client to
        /// keyExpired (required): Expiration status of the license to set the client to
        /// keyActivated (required): Activation status of the license to set the client to
        /// keyBlacklisted (required): Blacklist status of the license to set the client to
        /// keyWhitelisted (required): Whitelist status of the license to set the client to
        /// A null value is passed on as -1.
        public static GenericReturn SetLicense(KeyType? keyType, bool? keyExpired, bool? keyActivated, bool? keyBlacklisted, bool? keyWhitelisted)
        {
            // -1 marks "not given" for every argument. Convert.ToInt32 on a bool gives 1 or 0, so
            // real values never collide with -1. For example, SetLicense(null, true, null, false,
            // null) sends -1, 1, -1, 0, -1.
            int _keyType = -1;
            int _keyExpired = -1;
            int _keyActivated = -1;
            int _keyBlacklisted = -1;
            int _keyWhitelisted = -1;
            if (keyType != null)
            {
                // The enum's underlying number is passed as it is, so KeyType values must match
                // the native codes.
                _keyType = (int)keyType;
            }
            if (keyExpired != null)
            {
                _keyExpired = Convert.ToInt32(keyExpired);
            }
            if (keyActivated != null)
            {
                _keyActivated = Convert.ToInt32(keyActivated);
            }
            if (keyBlacklisted != null)
            {
                _keyBlacklisted = Convert.ToInt32(keyBlacklisted);
            }
            if (keyWhitelisted != null)
            {
                _keyWhitelisted = Convert.ToInt32(keyWhitelisted);
            }

            if (IntPtr.Size == 8)
            {
                return (GenericReturn)_SetLicenseX64(_keyType, _keyExpired, _keyActivated, _keyBlacklisted, _keyWhitelisted);
            }
            else
            {
                return (GenericReturn)_SetLicenseX86(_keyType, _keyExpired, _keyActivated, _keyBlacklisted, _keyWhitelisted);
            }
        }

        [Obsolete("MessageCheck is deprecated. Please use MessageCheckAnyType instead.")]
        public static int MessageCheck(out String message, out MessageType messageType)
        {
            // This is the same body as MessageCheckAnyType. It is kept under the old name so
            // existing callers still build, with a warning.
            int retval = 0;
            int _messageType = 0;
            // The capacity of 514 bounds the message the native call can write. The same size is
            // used in every message check.
            StringBuilder _message = new StringBuilder(514);

            if (IntPtr.Size == 8)
            {
                retval = _MessageCheckX64(_message, out _messageType);
            }
            else
            {
                retval = _MessageCheckX86(_message, out _messageType);
            }

            // A native type number with no matching member is kept as a plain numeric MessageType,
            // without an exception.
            messageType = (MessageType)_messageType;
            message = _message.ToString();
            return retval;
        }


        /// <summary>
        /// This checks for a message of any type. The type found is returned through messageType,
        /// and the int result comes straight from the native call.
        /// </summary>
        public static int MessageCheckAnyType(out String message, out MessageType messageType)
        {
            int retval = 0;
            int _messageType = 0;
            StringBuilder _message = new StringBuilder(514);

            if (IntPtr.Size == 8)
            {
                retval = _MessageCheckX64(_message, out _messageType);
            }
            else
            {
                retval = _MessageCheckX86(_message, out _messageType);
            }
            messageType = (MessageType)_messageType;
            message = _message.ToString();
            return retval;
        }

        /// <summary>
        /// This is the same body as MessageCheckSpecificType, kept under the old name for existing
        /// callers.
        /// </summary>
        [Obsolete("MessageCheck is deprecated. Please use MessageCheckSpecificType instead.")]
        public static int MessageCheck(out String message, MessageType messageTypeExpected)
        {
            int retval = 0;
            StringBuilder _message = new StringBuilder(514);

            if (IntPtr.Size == 8)
            {
                retval = _MessageCheckWithMessageTypeX64(_message, (int)messageTypeExpected);
            }
            else
            {
                retval = _MessageCheckWithMessageTypeX86(_message, (int)messageTypeExpected);
            }
            message = _message.ToString();
            return retval;
        }

        /// <summary>
        /// This asks only for a message of the given type. The enum is sent as its underlying int,
        /// so MessageType values must match the native codes.
        /// </summary>
        public static int MessageCheckSpecificType(out String message, MessageType messageTypeExpected)
        {
            int retval = 0;
            StringBuilder _message = new StringBuilder(514);

            if (IntPtr.Size == 8)
            {
                retval = _MessageCheckWithMessageTypeX64(_message, (int)messageTypeExpected);
            }
            else
            {
                retval = _MessageCheckWithMessageTypeX86(_message, (int)messageTypeExpected);
            }
            // message is always assigned. If nothing was written, it is an empty string.
            message = _message.ToString();

            return retval;
        }


        /// This function records an event belonging to a specific category and name.
        public static GenericReturn EventTrack(String category, String eventName, String sessionID, bool allowExtendedNames = false)
        {
            // allowExtendedNames is marshalled with the default bool rule, as a 4-byte value of 1
            // or 0. The event, number, text and IAP calls all share this rule.
            if (IntPtr.Size == 8)
            {
                return _EventTrackX64(category, eventName, sessionID, allowExtendedNames);
            }
            else
            {
                return _EventTrackX86(category, eventName, sessionID, allowExtendedNames);
            }
        }


        /// This function records an event belonging to a specific category and name, with a numeric value.
        public static GenericReturn EventTrackNum(String category, String eventName, double customValue, String sessionID, bool allowExtendedNames = false)
        {
            // customValue is passed as a native double without conversion.
            if (IntPtr.Size == 8)
            {
                return _EventTrackNumX64(category, eventName, customValue, sessionID, allowExtendedNames);
            }
            else
            {
                return _EventTrackNumX86(category, eventName, customValue, sessionID, allowExtendedNames);
            }
        }


        /// This function records an event belonging to a specific category and name, with a text value.
        public static GenericReturn EventTrackTxt(String category, String eventName, String customValue, String sessionID, bool allowExtendedNames = false)
        {
            if (IntPtr.Size == 8)
            {
                return _EventTrackTxtX64(category, eventName, customValue, sessionID, allowExtendedNames);
            }
            else
            {
                return _EventTrackTxtX86(category, eventName, customValue, sessionID, allowExtendedNames);
            }
        }


        /// This function sends a custom event with iap information to the server.
        public static GenericReturn IapTrack(String iapCategory, String iapName, double iapValue, String sessionID, bool allowExtendedNames = false)
        {
            // The IAP value is sent as a double, like the numeric event value.
            if (IntPtr.Size == 8)
            {
                return _IapTrackX64(iapCategory, iapName, iapValue, sessionID, allowExtendedNames);
            }
            else
            {
                return _IapTrackX86(iapCategory, iapName, iapValue, sessionID, allowExtendedNames);
            }
        }
        #endregion
    }
}
