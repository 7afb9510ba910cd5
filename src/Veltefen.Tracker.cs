#region usings

using System.Windows.Forms;
using Microsoft.VisualBasic;

#endregion

namespace Veltefen.Tracker {
    #region MessageCheckReturn enum

    /// <summary>
    /// Negative values are failures and non-negative values mean the check itself succeeded.
    /// </summary>
    public enum MessageCheckReturn {
        ServerError = -4,
        AuthenticationFailure = -3,
        ConnectionError = -2,
        FunctionNotAvailable = -1,
        MessageAvailable = 0,
        NoMessages = 1
    }

    #endregion

    #region StartStatusEnum enum

    /// <summary>
    /// What App.Start has reached; read through App.StartStatus.
    /// </summary>
    public enum StartStatusEnum {
        StartNotCalled,
        Loading,
        OK,
        PathInaccessible,
        GenericError,
        ConnectionError,
        ServerError,
        AuthenticationFailure,
        ResponseError
    }

    #endregion

    #region TBPrivacyMode enum

    /// <summary>
    /// Off and Full name the same mode, the default: full system details and the local event log.
    /// </summary>
    public enum TBPrivacyMode {
        Off = 0,
        Full = 0,
        Low,
        High
    }

    #endregion

    #region MessageType enum

    /// <summary>
    /// The server sends the type of a message as its number.
    /// </summary>
    public enum MessageType {
        AllMessageType = 0
    }

    #endregion

    #region KeyType enum

    /// <summary>
    /// Sent to the server as its number.
    /// </summary>
    public enum KeyType {
        Unknown = 0
    }

    #endregion

    #region LicenseReturn enum

    public enum LicenseReturn {
        ResponseError = -5,
        ServerError = -4,
        AuthenticationFailure = -3,
        ConnectionError = -2,
        FunctionNotAvailable = -1,
        OK = 0
    }

    #endregion

    #region ConnectionReturn enum

    public enum ConnectionReturn {
        ServerError = -4,
        AuthenticationFailure = -3,
        ConnectionError = -2,
        ConnectionOK = 0
    }

    #endregion

    #region VersionCheckReturn enum

    /// <summary>
    /// The server's first line of a vercheck answer is cast to this.
    /// </summary>
    public enum VersionCheckReturn {
        ResponseError = -5,
        ServerError = -4,
        AuthenticationFailure = -3,
        ConnectionError = -2,
        FunctionNotAvailable = -1,
        NewerVersionAvailable = 0,
        ThisIsTheNewestVersion = 1
    }

    #endregion

    #region FileLocation enum

    public enum FileLocation {
        Default,
        StringPath,
        RegistryKey
    }

    #endregion
}
