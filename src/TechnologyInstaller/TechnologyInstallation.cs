using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using EventType = TechnologyInstaller.TechnologyInstallationEventArgs.TechnologyInstallationEventType;
using EventNature = TechnologyInstaller.TechnologyInstallationEventArgs.TechnologyInstallationEventNature;

namespace TechnologyInstaller
{
    /// <summary>
    /// One installation run. Start events are reported on the caller's thread, and later events
    /// come from RunWorkerCompleted.
    /// </summary>
    public class TechnologyInstallation
    {
        public enum Technology
        {
            TrueGlass
        };

        public class Dependency
        {
            public enum DepedencyType
            {
                File,
                Action
            };

            public DepedencyType Type { get; }
            public string ActionName { get; }
            public byte[] File { get; }
            public string Arguments { get; }
            public string Extension { get; }

            public Dependency(DepedencyType type, string actionName, byte[] file, string arguments, string extension)
            {
                Type = type;
                ActionName = actionName;
                File = file;
                Arguments = arguments;
                Extension = extension;
            }
        }

        private readonly Technology technology;
        private readonly EventHandler<TechnologyInstallationEventArgs> statusChanged;
        private readonly EventHandler<DependencyActionEventArgs> dependencyAction;
        private readonly byte[] localCopy;
        private readonly List<SimulatorDetection.SimulatorType> simulatorTypes;
        private readonly List<Dependency> dependencies;

        /// <summary>
        /// Filled by BeginInstallation and read by Install, so FinishInstallation must follow a
        /// BeginInstallation that found simulators.
        /// </summary>
        private Dictionary<SimulatorDetection.SimulatorType, string> simulators = null;
        /// <summary>
        /// Holds the downloaded archive, or localCopy after a failed download.
        /// </summary>
        private byte[] package = null;

        // Runs the download, then the install; its RunWorkerCompleted comes back on the thread that started it
        private BackgroundWorker worker = null;

        public TechnologyInstallation(
            Technology technology,
            EventHandler<TechnologyInstallationEventArgs> statusChanged,
            EventHandler<DependencyActionEventArgs> dependencyAction,
            byte[] localCopy,
            List<SimulatorDetection.SimulatorType> simulatorTypes,
            List<Dependency> dependencies)
        {
            this.technology = technology;
            this.statusChanged = statusChanged;
            this.dependencyAction = dependencyAction;
            this.localCopy = localCopy;
            this.simulatorTypes = simulatorTypes;
            this.dependencies = dependencies;
        }

        public string GetTechnologyName()
        {
            return technology.ToString();
        }

        public bool IsBusy()
        {
            // False before any worker has been started.
            return worker?.IsBusy == true;
        }

        /// <summary>
        /// Detects the simulators, then downloads the latest package in the background. A failed
        /// download falls back to the local copy and waits for FinishInstallation.
        /// </summary>
        public void BeginInstallation()
        {
            try
            {
                simulators = SimulatorDetection.DetectSimulators(simulatorTypes);

                if (simulators.Count == 0)
                {
                    OnStatusChange(new TechnologyInstallationEventArgs(EventType.InitializationFailed, EventNature.NoSimulatorsDetected));
                    return;
                }

                string url = ConfigurationManager.AppSettings["UpdateServer"] + GetTechnologyName() + ".zip";

                // Sent before the download, so every start that gets this far reports this event
                // first.
                OnStatusChange(new TechnologyInstallationEventArgs(EventType.BeginInstallationSucceeded));

                RunWorker(() =>
                {
                    using (WebClient client = new WebClient())
                        package = client.DownloadData(url);
                },
                error =>
                {
                    // A successful download installs at once. A failed one installs nothing until
                    // the caller calls FinishInstallation.
                    if (error == null)
                    {
                        FinishInstallation();
                    }
                    else
                    {
                        package = localCopy;
                        // The local copy is in place before the event fires, so the handler may
                        // call FinishInstallation from inside it.
                        OnStatusChange(new TechnologyInstallationEventArgs(EventType.InstallationRevertedToBackup, EventNature.Exception, error));
                    }
                });
            }
            catch (Exception ex)
            {
                // This only covers detection and building the URL. Download errors arrive through
                // the completed callback instead.
                OnStatusChange(new TechnologyInstallationEventArgs(EventType.BeginInstallationFailed, EventNature.Exception, ex));
            }
        }

        /// <summary>
        /// Installs the dependencies in order, then extracts the package into each detected simulator.
        /// </summary>
        public void FinishInstallation()
        {
            // Assigned on the worker thread and read only after DoWork has returned.
            TechnologyInstallationEventArgs result = null;

            // Install reports its own failures, so the worker itself never fails
            RunWorker(() => result = Install(), error => OnStatusChange(result));
        }

        private void RunWorker(Action work, Action<Exception> completed)
        {
            // Each call replaces the worker, so IsBusy reflects only the latest run.
            worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => work();
            // An exception thrown by work is caught by BackgroundWorker and passed here as
            // e.Error.
            worker.RunWorkerCompleted += (sender, e) => completed(e.Error);
            worker.RunWorkerAsync();
        }

        private TechnologyInstallationEventArgs Install()
        {
            try
            {
                // Dependencies run in list order. The first exception skips the rest and the
                // extraction, so no simulator folder is touched.
                foreach (Dependency dependency in dependencies)
                    InstallDependency(dependency);
            }
            catch (Exception ex)
            {
                return new TechnologyInstallationEventArgs(EventType.DependencyInstallationFailed, EventNature.Exception, ex);
            }

            try
            {
                using (ZipArchive archive = new ZipArchive(new MemoryStream(package)))
                {
                    // An empty archive counts as a failure. Bytes that are not a zip throw in the
                    // constructor and are reported as an Exception.
                    if (archive.Entries.Count == 0)
                        return new TechnologyInstallationEventArgs(EventType.InstallationFailed, EventNature.Failed);

                    // Every entry goes into every detected simulator folder, overwriting existing
                    // files.
                    foreach (string folder in simulators.Values)
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string path = Path.Combine(folder, entry.FullName);

                            // Creates parent folders for nested entries such as
                            // "Effects/glass.fx". For a folder entry such as "Effects/", this
                            // creates the folder itself.
                            Directory.CreateDirectory(Path.GetDirectoryName(path));

                            // Entries without a name are folders
                            if (entry.Name != "")
                                entry.ExtractToFile(path, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new TechnologyInstallationEventArgs(EventType.InstallationFailed, EventNature.Exception, ex);
            }

            return new TechnologyInstallationEventArgs(EventType.InstallationSucceeded);
        }

        private void InstallDependency(Dependency dependency)
        {
            switch (dependency.Type)
            {
                case Dependency.DepedencyType.File:
                    {
                        // The GUID name keeps runs from colliding in the temp folder. The
                        // extension, e.g. "exe", decides how the file is started.
                        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + dependency.Extension);
                        File.WriteAllBytes(path, dependency.File);

                        // Waiting for exit keeps the dependencies sequential and runs extraction
                        // only after setup has finished.
                        using (Process process = Process.Start(path, dependency.Arguments))
                            process.WaitForExit();
                    }
                    break;

                case Dependency.DepedencyType.Action:
                    // Runs on the worker thread. An exception from the handler fails the
                    // dependency step.
                    dependencyAction(this, new DependencyActionEventArgs(dependency.ActionName));
                    break;
            }
        }

        private void OnStatusChange(TechnologyInstallationEventArgs e)
        {
            // Called on whichever thread raised the status, so the handler must not assume the UI
            // thread.
            statusChanged(this, e);
        }
    }
}
