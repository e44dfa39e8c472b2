using System;

namespace TechnologyInstaller
{
    /// <summary>
    /// Raised for each Action dependency; a handler that throws stops the installation before
    /// anything is extracted.
    /// </summary>
    public class DependencyActionEventArgs : EventArgs
    {
        public string ActionName { get; }

        public DependencyActionEventArgs(string actionName)
        {
            ActionName = actionName;
        }
    }
}
