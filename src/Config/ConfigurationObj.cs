/*
 * Holds the tracker's persisted settings and state as one object that XmlSerializer turns into XML
 * and back: public read/write properties and public fields are written, and members marked
 * XmlIgnore are not. On load the serializer calls the parameterless constructor, so the field
 * initializers supply the defaults. It then calls the property setters, so the minimum checks on
 * the sync, message-check and key-check thresholds apply to stored values as well. FileHandler
 * reads and updates SEQ, LogFull, PrivacyMode, FileSizeThresholdKB and SessionID on App.config and
 * saves it through Config.Configuration.SaveConfig.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Win32;
using System.Net;

using System.Reflection;

namespace Veltefen.Tracker.Config
{
    [Serializable]
    [XmlRoot]
    public class ConfigurationObj
    {
        /// <summary>
        /// Kept out of the XML, so after a load it stays null until other code assigns it.
        /// </summary>
        [XmlIgnore]
        public WebProxy wProxy;
        private TBProxy proxy;

        /// <summary>
        /// Private fields reach the XML only through the matching public properties below; an
        /// element missing from a loaded file leaves the initializer value shown here in place.
        /// </summary>
        private string callHomeUrl = "http://callhome.example/kt.req";
        private TBPrivacyMode privacyMode;
        private int systemInfoCheckTimeThreshold = 24;
        private DateTime lastSystemInfoCheck;
        private int fileSizeThresholdKB = 1024;
        private bool logFull;
        private DateTime lastSync;
        private DateTime lastMessageCheck;
        private DateTime lastKeyCheck;
        private DateTime lastVerCheck;
        private long seq;
        private long mTime;
        private int productInfoSectionChange;
        private int licenseInfoSectionChange;
        private int ftFlag = 1;
        private int debugEnabled = 0;

        /// <summary>
        /// The sync, message-check and key-check thresholds start at the lowest values their
        /// setters accept; the version-check and system-info thresholds have no lower bound.
        /// </summary>
        private int syncTimeThreshold = 30;
        private int messageCheckTimeThreshold = 1;
        private int keyCheckTimeThreshold = 5;
        private int verCheckTimeThreshold = 30;

        private string fingerPrint = null;
        private string productID = string.Empty;
        private string clientID = string.Empty;
        private string buildKey = string.Empty;
        private string productLanguage = string.Empty;
        private string prodVer = string.Empty;
        private string prodBuildNum = string.Empty;
        private string prodEdition = string.Empty;
        private string sPUK = "";
        private string puk = null;
        private string cleanPUK = null;

        private string prkExponent = null;
        private string prkModulus = null;
        private string prkp = null;
        private string prkq = null;
        private string prkdP = null;
        private string prkdQ = null;
        private string prkqInv = null;

        /// <summary>
        /// Not saved, so every new or loaded object starts with "NA"; FileHandler writes it as the
        /// session column of log lines that have no user session id, and of debug-log entries.
        /// </summary>
        [XmlIgnore]
        public string SessionID = "NA";

        /// <summary>
        /// Both lists start empty rather than null, so a fresh object can be added to at once; the
        /// setters accept any list, including null.
        /// </summary>
        private List<Feature> featureList = new List<Feature>();
        private List<string> featureWhiteList = new List<string>();

        public TBProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        public string CallHomeUrl
        {
            get { return callHomeUrl; }
            set { callHomeUrl = value; }
        }

        public TBPrivacyMode PrivacyMode
        {
            get { return privacyMode; }
            set { privacyMode = value; }
        }

        public int FileSizeThresholdKB
        {
            get { return fileSizeThresholdKB; }
            set { fileSizeThresholdKB = value; }
        }

        public bool LogFull
        {
            get { return logFull; }
            set { logFull = value; }
        }

        public int SystemInfoCheckTimeThreshold
        {
            get { return systemInfoCheckTimeThreshold; }
            set { systemInfoCheckTimeThreshold = value; }
        }

        public DateTime LastSystemInfoCheck
        {
            get { return lastSystemInfoCheck; }
            set { lastSystemInfoCheck = value; }
        }

        public long MTime
        {
            get { return mTime; }
            set { mTime = value; }
        }

        public int ProductInfoSectionChange
        {
            get { return productInfoSectionChange; }
            set { productInfoSectionChange = value; }
        }

        public int LicenseInfoSectionChange
        {
            get { return licenseInfoSectionChange; }
            set { licenseInfoSectionChange = value; }
        }

        public int FTFlag
        {
            get { return ftFlag; }
            set { ftFlag = value; }
        }

        public long SEQ
        {
            get { return seq; }
            set { seq = value; }
        }

        public DateTime LastVerCheck
        {
            get { return lastVerCheck; }
            set { lastVerCheck = value; }
        }

        public int VerCheckTimeThreshold
        {
            get { return verCheckTimeThreshold; }
            set { verCheckTimeThreshold = value; }
        }

        public DateTime LastKeyCheck
        {
            get { return lastKeyCheck; }
            set { lastKeyCheck = value; }
        }

        /// <summary>
        /// Values below 5 are raised to 5: 2 becomes 5, and 12 stays 12. Because XmlSerializer
        /// assigns through this setter, a smaller number in a saved file is raised the same way on
        /// load.
        /// </summary>
        public int KeyCheckTimeThreshold
        {
            get { return keyCheckTimeThreshold; }
            set
            {
                if (value < 5)
                    keyCheckTimeThreshold = 5;
                else
                    keyCheckTimeThreshold = value;
            }
        }

        public DateTime LastMessageCheck
        {
            get { return lastMessageCheck; }
            set { lastMessageCheck = value; }
        }

        /// <summary>
        /// Zero and negative values become 1; anything from 1 up is stored unchanged.
        /// </summary>
        public int MessageCheckTimeThreshold
        {
            get { return messageCheckTimeThreshold; }
            set
            {
                if (value < 1)
                    messageCheckTimeThreshold = 1;
                else
                    messageCheckTimeThreshold = value;
            }
        }

        public DateTime LastSync
        {
            get { return lastSync; }
            set { lastSync = value; }
        }

        /// <summary>
        /// Values under 30 become 30, so 10 is stored as 30 and 45 as 45; the field's initial value
        /// is already this floor.
        /// </summary>
        public int SyncTimeThreshold
        {
            get { return syncTimeThreshold; }
            set
            {
                if (value < 30)
                    syncTimeThreshold = 30;
                else
                    syncTimeThreshold = value;
            }
        }

        public string ProdEdition
        {
            get { return prodEdition; }
            set { prodEdition = value; }
        }

        /// <summary>
        /// These five auto-properties have no explicit backing field; they start at their type
        /// defaults and are serialized like the others.
        /// </summary>
        public KeyType TypeOfKey
        {
            get;
            set;
        }

        public bool KeyExpired
        {
            get;
            set;
        }

        public bool KeyActiviated
        {
            get;
            set;
        }

        public bool KeyBlacklisted
        {
            get;
            set;
        }

        public bool KeyWhitelisted
        {
            get;
            set;
        }

        public string SPUK
        {
            get { return sPUK; }
            set { sPUK = value; }
        }

        public string CleanPUK
        {
            get { return cleanPUK; }
            set { cleanPUK = value; }
        }

        public string PUK
        {
            get { return puk; }
            set { puk = value; }
        }

        public string FingerPrint
        {
            get { return fingerPrint; }
            set { fingerPrint = value; }
        }

        /// <summary>
        /// Excluded from the XML, so a loaded object keeps the empty initial value until code sets
        /// it.
        /// </summary>
        [XmlIgnore]
        public string BuildKey
        {
            get { return buildKey; }
            set { buildKey = value; }
        }

        public string ProdBuildNum
        {
            get { return prodBuildNum; }
            set { prodBuildNum = value; }
        }

        public string ProdVer 
        {
            get { return prodVer; }
            set { prodVer = value; }
        }

        public int DebugEnabled
        {
            get { return debugEnabled; }
            set { debugEnabled = value;  }
        }

        public string ProductLanguage
        {
            get { return productLanguage; }
            set { productLanguage = value; }
        }

        public string ClientID
        {
            get { return clientID; }
            set { clientID = value; }
        }

        /// <summary>
        /// Supplies the last part of SDKVersion; a null or empty value falls back to "net" there.
        /// </summary>
        public string SDKBuiltFor
        {
            get;
            set;
        }

        public string SDKVersion
        {
            get
            {
                string sdkBuiltFor = SDKBuiltFor;

                if (String.IsNullOrEmpty(sdkBuiltFor))
                    sdkBuiltFor = "net";

                string sdkVer = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." 
                    + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "."
                    + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + "." + sdkBuiltFor;

                return sdkVer;
            }

            // The empty setter makes the property read/write, which XmlSerializer requires before
            // it writes a property; on load the stored text is dropped and the getter recomputes
            // the value.
            set { }
        }
        /// <summary>
        /// Seven string properties, PRKExponent through PRKqInv, each null until set; XmlSerializer
        /// writes no element for a null string, so unset ones do not appear in the file.
        /// </summary>
        public string PRKExponent
        {
            get { return prkExponent; }
            set { prkExponent = value; }
        }

        public string PRKModulus
        {
            get { return prkModulus; }
            set { prkModulus = value; }
        }

        public string PRKp
        {
            get { return prkp; }
            set { prkp = value; }
        }

        public string PRKq
        {
            get { return prkq; }
            set { prkq = value; }
        }

        public string PRKdP
        {
            get { return prkdP; }
            set { prkdP = value; }
        }

        public string PRKdQ
        {
            get { return prkdQ; }
            set { prkdQ = value; }
        }

        public string PRKqInv
        {
            get { return prkqInv; }
            set { prkqInv = value; }
        }

        public List<Feature> FeatureList
        {
            get { return featureList; }
            set { featureList = value; }
        }

        public List<string> FeatureWhitelist
        {
            get { return featureWhiteList; }
            set { featureWhiteList = value; }
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create the object before
        /// filling it.
        /// </summary>
        public ConfigurationObj()
        {
        }
    }
}
