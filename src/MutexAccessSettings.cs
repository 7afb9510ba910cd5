using System;
using System.Security.AccessControl;
using System.Threading;

namespace Veltefen.Tracker
{
    /// <summary>
    /// The access rules set on every named mutex (App.SecuritySettings). Windows keeps them, so
    /// processes under other accounts can open the same Global mutex; where the platform keeps no
    /// access control lists (Mono off Windows) nothing is set and the mutexes still serialise the
    /// work.
    /// </summary>
    class MutexAccessSettings
    {
        internal readonly MutexSecurity Security = new MutexSecurity();

        internal void AddAccessRule(MutexAccessRule rule)
        {
            Security.AddAccessRule(rule);
        }
    }

    static class MutexAccessExtensions
    {
        /// <summary>
        /// Taken by every mutex.SetAccessControl(App.SecuritySettings) call.
        /// </summary>
        internal static void SetAccessControl(this Mutex mutex, MutexAccessSettings settings)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                mutex.SetAccessControl(settings.Security);
            }
        }
    }
}
