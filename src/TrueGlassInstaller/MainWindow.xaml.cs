/*
 * A WPF installer window for TrueGlass that reads the /silent and /passive switches, builds one
 * TechnologyInstallation aimed at Prepar3D v4, and turns that installation's callbacks into page
 * changes and message boxes. Control starts in one of three places: the constructor (silent,
 * window hidden), the Loaded handler after a 1.2 second delay (passive, or the welcome page
 * otherwise), or the Install button. OnTechStatusChange moves the window between pages through
 * SetPage, which tracks the visible grid in CurrentGrid. OnTechDependenyAction carries out the one
 * named action by patching Prepar3D.cfg, and the Closing handler refuses to close while the
 * installation reports itself busy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TechnologyInstaller;

namespace TrueGlassInstaller
{
    public partial class MainWindow : SharpWindow
    {
        /// <summary>
        /// Created once in the constructor and used by every handler; all installation progress
        /// comes back through the two callbacks passed to it.
        /// </summary>
        private TechnologyInstallation tech_install = null;
        /// <summary>
        /// Silent hides the window and starts installing from the constructor; in this mode,
        /// reaching the Completed or Failed page closes the window.
        /// </summary>
        private bool silent = false;
        /// <summary>
        /// Passive keeps the window visible but skips the welcome page and starts installing after
        /// the load delay; like silent, it closes the window on Completed or Failed.
        /// </summary>
        private bool passive = false;

        /// <summary>
        /// Null until the first SetPage call, which is how SetPage chooses an intro animation
        /// rather than a switch from an existing grid.
        /// </summary>
        private Grid CurrentGrid = null;

        private enum Pages
        {
            Welcome = 0,
            Installing,
            Completed,
            Failed
        };

        public MainWindow()
        {
            InitializeComponent();

            string[] arguments = Environment.GetCommandLineArgs();

            // Index 0 of GetCommandLineArgs is the program itself, so scanning starts at 1. Every
            // slash is removed and the text lower-cased, so "/Silent" and "SILENT" both match, but
            // "-silent" does not.
            for (int i = 1; i < arguments.Length; i++)
            {
                string arg = arguments[i].Replace("/", "").ToLower();

                if (arg == "silent")
                    silent = true;
                if (arg == "passive")
                    passive = true;
            }

            // The two File dependencies carry embedded executables with their command-line
            // switches. The Action dependency carries only a name, and that name has to equal the
            // case label in OnTechDependenyAction for the cfg patch to run.
            tech_install = new TechnologyInstallation(
                TechnologyInstallation.Technology.TrueGlass,
                OnTechStatusChange,
                OnTechDependenyAction,
                Properties.Resources.TrueGlass,
                new List<SimulatorDetection.SimulatorType>
                {
                    SimulatorDetection.SimulatorType.P3Dv4
                },
                new List<TechnologyInstallation.Dependency>
                {
                    new TechnologyInstallation.Dependency(TechnologyInstallation.Dependency.DepedencyType.File, null, Properties.Resources.dxwebsetup, "/Q", "exe"),
                    new TechnologyInstallation.Dependency(TechnologyInstallation.Dependency.DepedencyType.File, null, Properties.Resources.vcredist_2015_x64, "/install /passive /norestart", "exe"),
                    new TechnologyInstallation.Dependency(TechnologyInstallation.Dependency.DepedencyType.Action, "MAX_VC_TEXTURE_RESOLUTION", null, null, null)
                }
            );

            // Status callbacks still call SetPage on the hidden window, so the Completed or Failed
            // page is what closes it.
            if (silent)
            {
                // Hide main window
                this.Hide();

                // Start installation
                tech_install.BeginInstallation();
            }
        }

        private void SharpWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ContinueWith runs on a thread-pool thread, so Dispatcher.Invoke hands the page
            // change or installation start back to the UI thread that owns the grids.
            Task.Delay(1200).ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!passive)
                    {
                        // Show welcome screen
                        SetPage(Pages.Welcome);
                    }
                    else
                    {
                        // Start installation
                        tech_install.BeginInstallation();
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            });
        }

        /// <summary>
        /// Each case follows the same pattern: it switches from CurrentGrid if one is shown,
        /// otherwise plays the intro, then records the new grid. Delay and Duration pass straight
        /// through to the animation calls, and the 10 is passed only to GridIntro.
        /// </summary>
        private void SetPage(Pages page, double Delay = 0, double Duration = 0.5)
        {
            switch (page)
            {
                case Pages.Completed:
                    {
                        if (CurrentGrid != null)
                        {
                            Animations.GridSwitch(RootGrid, CurrentGrid, CompletedGrid, Duration, Delay);
                        }
                        else
                        {
                            Animations.GridIntro(RootGrid, CompletedGrid, Duration, 10, Delay);
                        }

                        CurrentGrid = CompletedGrid;

                        // Close the window if installation is being done silently
                        if (silent || passive) this.Close();
                    }
                    break;

                case Pages.Failed:
                    {
                        if (CurrentGrid != null)
                        {
                            Animations.GridSwitch(RootGrid, CurrentGrid, FailedGrid, Duration, Delay);
                        }
                        else
                        {
                            Animations.GridIntro(RootGrid, FailedGrid, Duration, 10, Delay);
                        }

                        CurrentGrid = FailedGrid;

                        // Close the window if installation is being done silently
                        if (silent || passive) this.Close();
                    }
                    break;

                case Pages.Welcome:
                    {
                        if (CurrentGrid != null)
                        {
                            Animations.GridSwitch(RootGrid, CurrentGrid, WelcomeGrid, Duration, Delay);
                        }
                        else
                        {
                            Animations.GridIntro(RootGrid, WelcomeGrid, Duration, 10, Delay);
                        }

                        CurrentGrid = WelcomeGrid;
                    }
                    break;

                case Pages.Installing:
                    {
                        if (CurrentGrid != null)
                        {
                            Animations.GridSwitch(RootGrid, CurrentGrid, InstallingGrid, Duration, Delay);
                        }
                        else
                        {
                            Animations.GridIntro(RootGrid, InstallingGrid, Duration, 10, Delay);
                        }

                        CurrentGrid = InstallingGrid;
                    }
                    break;
            }
        }

        /// <summary>
        /// Any result of this call reaches the window only through OnTechStatusChange.
        /// </summary>
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Start the installation
            tech_install.BeginInstallation();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Event called whenever Technology installation status is changed
        void OnTechStatusChange(object sender, TechnologyInstallationEventArgs e)
        {
            // Each event type maps to a page or a dialog. In the nested switches, only the listed
            // natures get a response; for example, DependencyInstallationFailed with any nature
            // other than Exception changes nothing on screen.
            switch (e.EventType)
            {
                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.BeginInstallationSucceeded:
                    {
                        SetPage(Pages.Installing);
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.BeginInstallationFailed:
                    {
                        MessageBox.Show(
                            $"An unexpected error occurred while beginning installation.\r\n\r\n{e.exception}",
                            $"{tech_install.GetTechnologyName()} Installation Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        SetPage(Pages.Failed);
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.InstallationRevertedToBackup:
                    {
                        // This question is shown even in silent or passive mode, because nothing
                        // here checks those flags. Yes continues with FinishInstallation, and No
                        // goes to the Failed page.
                        if (MessageBox.Show(
                            $"The system was unable to download the latest version of {tech_install.GetTechnologyName()}. Would you like to install from a local copy?\r\n\r\nNote: The local copy may not be the latest version.",
                            $"{tech_install.GetTechnologyName()} Download Failed",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // User chose to proceed with the local file
                            tech_install.FinishInstallation();
                        }
                        else
                        {
                            // User chose to cancel
                            SetPage(Pages.Failed);
                        }
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.DependencyInstallationFailed:
                    // Only the Exception nature is handled for dependency failures.
                    switch (e.EventNature)
                    {
                        case TechnologyInstallationEventArgs.TechnologyInstallationEventNature.Exception:
                            {
                                MessageBox.Show(
                                    $"An unexpected error occurred during installation of one of the dependencies.\r\n\r\n{e.exception}",
                                    $"{tech_install.GetTechnologyName()} Dependency Installation Error",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                                SetPage(Pages.Failed);
                            }
                            break;
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.InstallationFailed:
                    // Failed and Exception show the same text, except that Exception also prints
                    // the exception.
                    switch (e.EventNature)
                    {
                        case TechnologyInstallationEventArgs.TechnologyInstallationEventNature.Failed:
                            {
                                MessageBox.Show(
                                    "An unexpected error occurred during installation.",
                                    $"{tech_install.GetTechnologyName()} Installation Error",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                                SetPage(Pages.Failed);
                            }
                            break;
                            
                        case TechnologyInstallationEventArgs.TechnologyInstallationEventNature.Exception:
                            {
                                MessageBox.Show(
                                $"An unexpected error occurred during installation.\r\n\r\n{e.exception}",
                                $"{tech_install.GetTechnologyName()} Installation Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                                SetPage(Pages.Failed);
                            }
                            break;
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.InstallationSucceeded:
                    {
                        SetPage(Pages.Completed);
                    }
                    break;

                case TechnologyInstallationEventArgs.TechnologyInstallationEventType.InitializationFailed:
                    switch (e.EventNature)
                    {
                        case TechnologyInstallationEventArgs.TechnologyInstallationEventNature.NoSimulatorsDetected:
                            {
                                MessageBox.Show(
                                    $"No simulators compatible with {tech_install.GetTechnologyName()} were found.",
                                    $"No {tech_install.GetTechnologyName()} Compatible Simulators Detected",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);

                                // The window closes directly without showing the Failed page, so
                                // in this case silent and passive runs end the same way
                                // interactive ones do.
                                this.Close();
                            }
                            break;
                    }
                    break;
            }
        }

        // Event called whenever a dependent core action is invoked
        void OnTechDependenyAction(object sender, DependencyActionEventArgs e)
        {
            // A dependency wants to perform a core action on the installer
            // Ex: we want to edit a file that isn't being downloaded/installed from elsewhere

            switch (e.ActionName)
            {
                // The cfg is only patched if both the Prepar3D v4 folder under roaming AppData and
                // its Prepar3D.cfg already exist; otherwise the action silently does nothing.
                case "MAX_VC_TEXTURE_RESOLUTION":
                    {
                        string appdata_Path = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Lockheed Martin\\Prepar3D v4");

                        if (Directory.Exists(appdata_Path))
                        {
                            string cfgLocation = appdata_Path + "\\Prepar3D.cfg";

                            // Only work on the file if it's already there.. no need to generate one if P3D hasn't been booted yet
                            if (File.Exists(cfgLocation))
                            {
                                // Load up the CFG
                                List<string> cfgContents = new List<string>(File.ReadAllLines(cfgLocation));
                                // Stays -1 if no [Panels] header is found. If there are several
                                // headers, the last one wins, because the loop keeps overwriting
                                // this value.
                                int panelIndex = -1;
                                // Set when a matching key is found under [Panels], even if its
                                // value was already 4096, so the file is rewritten and backed up
                                // on every run where the key exists there.
                                bool changed = false;
                                // Holds the most recent header line, lower-cased and trimmed, so a
                                // key line can be matched to the section it sits in.
                                string currentSection = "";
                                string increaseTexResolution = "MAX_VC_TEXTURE_RESOLUTION=4096";

                                // A matching key outside [Panels] is rewritten in the list but
                                // does not set changed. That edit reaches disk only if a [Panels]
                                // header also exists, which leads to an insertion. With the key
                                // only under [Display] and no [Panels] header, nothing is written.
                                for (int i = 0; i < cfgContents.Count; i++)
                                {
                                    // Only spaces are trimmed, not tabs. The lower-cased copy is
                                    // used for matching while the original line is kept unless it
                                    // is replaced. Because the match uses Contains, a line such as
                                    // "OLD_MAX_VC_TEXTURE_RESOLUTION=1024" also counts as the key.
                                    string line = cfgContents[i].ToLower().Trim(' ');

                                    // detect a section header
                                    if (line.StartsWith("["))
                                        currentSection = cfgContents[i].Trim(' ').ToLower();

                                    // Keep track of where [Panels] is
                                    if (line == "[panels]")
                                    {
                                        // A header line takes this branch and so is never treated
                                        // as a key line, even if it contains the key text.
                                        panelIndex = i;
                                    }
                                    // Check if the intended line is already there.. 
                                    else if (line.Contains("max_vc_texture_resolution="))
                                    {
                                        // Set the value to what we are trying to achieve in this patch
                                       cfgContents[i] = increaseTexResolution;

                                        // if the existing line is in the [Panels] section, we don't have to add our own
                                        if (currentSection == "[panels]")
                                            changed = true;
                                    }
                                }

                                // If the line doesn't already exist..
                                if (!changed && panelIndex != -1)
                                {
                                    // With 10 lines and [Panels] at index 2, the new line becomes
                                    // index 3 and the old index 3 moves to 4. With 5 lines and
                                    // [Panels] at index 4, it becomes index 5, the new last line.
                                    if (panelIndex == cfgContents.Count - 1)  // if [Panels] is the last line in the doc
                                        cfgContents.Add(increaseTexResolution);
                                    else                                    // insert after
                                        cfgContents.Insert(panelIndex + 1, increaseTexResolution);

                                    changed = true;
                                }

                                // If we made changes, write the file
                                if (changed)
                                {
                                    // The backup is overwritten each time, so it holds the file as
                                    // it was just before this run's write, not the first original.
                                    File.Copy(cfgLocation, appdata_Path + "\\Prepar3D_TrueGlass_Backup.cfg", true);
                                    File.WriteAllLines(cfgLocation, cfgContents);
                                }
                            }
                        }
                    }
                    break;
            }

        }

        private void SharpWindow_Closing(object sender, CancelEventArgs e)
        {
            // The null-conditional comparison to true treats a missing installation as not busy.
            // The cancel also blocks the Close calls made from SetPage and the no-simulator case
            // while an installation is running.
            if (tech_install?.IsBusy() == true)
            {
                MessageBox.Show(
                        "An installation is in progress. Please wait.",
                        $"{tech_install.GetTechnologyName()} Installer Busy",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

    }
}
