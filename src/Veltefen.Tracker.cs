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
}
