namespace Veltefen.Tracker
{
    /// <summary>
    /// The settings a host hands to App.Start and App.ConfigChange.
    /// </summary>
    public interface ITBConfig
    {
    }

    /// <summary>
    /// The host's settings. FilePath is the folder of tbconfig.xml, tblog.log and tbDebug.log,
    /// ending in a separator, or empty for the working folder.
    /// </summary>
    public class TBConfig : ITBConfig
    {
        public string FilePath { get; set; } = string.Empty;
        public string BuildKey { get; set; }
        public bool MultiSessionEnabled { get; set; }
        public string ProductID { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string ProductBuildNumber { get; set; } = string.Empty;
        public string ProductLanguage { get; set; } = string.Empty;
        public string ProductEdition { get; set; } = string.Empty;
        public TBPrivacyMode PrivacyMode { get; set; }
        public KeyType? KeyType { get; set; }
        public bool? KeyExpired { get; set; }
        public bool? KeyActiviated { get; set; }
        public bool? KeyBlacklisted { get; set; }
        public bool? KeyWhitelisted { get; set; }
        public string URL { get; set; } = string.Empty;
        public string SDKBuiltFor { get; set; } = string.Empty;
    }

    /// <summary>
    /// The result of KeyCheck and KeyChanged: the call's status and the server's licence flags.
    /// </summary>
    public class TBLicenseInfo
    {
        public LicenseReturn Status { get; set; }
        public int CallStatus { get; set; }
        public int LicenseWhiteListed { get; set; }
        public int LicenseExpired { get; set; }
        public int LicenseBlacklisted { get; set; }
        public int LicenseActivated { get; set; }
    }

    /// <summary>
    /// A tracked feature, kept in tbconfig.xml; Sent tells whether the server knows it already.
    /// </summary>
    public class Feature
    {
        public string FeatureName { get; set; }
        public bool Sent { get; set; }

        public Feature()
        {
        }

        public Feature(string featureName, bool sent)
        {
            FeatureName = featureName;
            Sent = sent;
        }
    }

    /// <summary>
    /// The parameters of one EventTrack call, handed to the thread pool.
    /// </summary>
    class EventTrackInfo
    {
        public string Group { get; set; }
        public string CustomText { get; set; }
        public double? CustomValue { get; set; }
        public string SessionID { get; set; }
    }
}
