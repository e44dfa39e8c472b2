using System;

namespace TechnologyInstaller
{
    /// <summary>
    /// EventNature defaults to Exception, its zero value, when none is given. Read EventType first.
    /// </summary>
    public class TechnologyInstallationEventArgs : EventArgs
    {
        public enum TechnologyInstallationEventType
        {
            BeginInstallationSucceeded,
            BeginInstallationFailed,
            InstallationRevertedToBackup,
            DependencyInstallationFailed,
            InstallationFailed,
            InstallationSucceeded,
            InitializationFailed
        };

        public enum TechnologyInstallationEventNature
        {
            Exception,
            Failed,
            NoSimulatorsDetected
        };

        public TechnologyInstallationEventType EventType { get; }
        public TechnologyInstallationEventNature EventNature { get; }
        /// <summary>
        /// Set only for events built from a caught exception; otherwise null.
        /// </summary>
        public Exception exception { get; }

        public TechnologyInstallationEventArgs(TechnologyInstallationEventType eventType, TechnologyInstallationEventNature eventNature = default(TechnologyInstallationEventNature), Exception exception = null)
        {
            EventType = eventType;
            EventNature = eventNature;
            this.exception = exception;
        }
    }
}
