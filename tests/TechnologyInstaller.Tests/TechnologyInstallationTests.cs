using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TechnologyInstaller;
using Xunit;
using EventType = TechnologyInstaller.TechnologyInstallationEventArgs.TechnologyInstallationEventType;
using EventNature = TechnologyInstaller.TechnologyInstallationEventArgs.TechnologyInstallationEventNature;
using Dependency = TechnologyInstaller.TechnologyInstallation.Dependency;

namespace TechnologyInstaller.Tests
{
    // The tests share the update server and the simulator's registry key, so they run one at a time
    public class TechnologyInstallationTests : IDisposable
    {
        /// <summary>
        /// SimulatorDetection finds P3Dv4 through this key's SetupPath. Writing under LocalMachine
        /// needs administrator rights.
        /// </summary>
        private const string SimulatorKey = @"SOFTWARE\Lockheed Martin\Prepar3D v4";
        /// <summary>
        /// DependencySetup.exe writes its arguments here. The file is deleted before each test so a
        /// stale log cannot pass.
        /// </summary>
        private static readonly string SetupLog = Path.Combine(Path.GetTempPath(), "DependencySetup.log");

        // What the update server (App.config's UpdateServer) serves as TrueGlass.zip; null answers 404
        private static byte[] served;
        /// <summary>
        /// Started once for the class and kept running. Port 8731 must be free.
        /// </summary>
        private static readonly HttpListener server = StartServer();

        private readonly string simulatorFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly List<TechnologyInstallationEventArgs> events = new List<TechnologyInstallationEventArgs>();
        private readonly List<string> actions = new List<string>();

        public TechnologyInstallationTests()
        {
            // Each test starts with downloads answering 404 unless it sets served.
            served = null;
            File.Delete(SetupLog);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SimulatorKey))
                key.SetValue("SetupPath", simulatorFolder);
        }

        public void Dispose()
        {
            // Passing false tolerates a key that NoSimulatorStopsAtTheBeginning already removed.
            Registry.LocalMachine.DeleteSubKeyTree(SimulatorKey, false);
            Directory.Delete(simulatorFolder, true);
        }

        private static HttpListener StartServer()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8731/");
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Read once, so the check and the write use the same array.
                    byte[] body = served;
                    if (body == null || context.Request.Url.AbsolutePath != "/TrueGlass.zip")
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// Each entry's content is its own name, which lets assertions compare file text with the
        /// entry name. No names gives an empty but valid zip.
        /// </summary>
        private static byte[] Zip(params string[] names)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The archive must be disposed before ToArray so its central directory gets
                // written.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    foreach (string name in names)
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write(name);
                return stream.ToArray();
            }
        }

        // Runs an installation as MainWindow does: Yes to the local copy, "THROW" actions fail
        private void Install(byte[] localCopy, params Dependency[] dependencies)
        {
            // Set on any event that ends a run. BeginInstallationSucceeded and
            // InstallationRevertedToBackup are intermediate.
            ManualResetEventSlim ended = new ManualResetEventSlim();
            TechnologyInstallation install = null;
            install = new TechnologyInstallation(
                TechnologyInstallation.Technology.TrueGlass,
                (sender, e) =>
                {
                    events.Add(e);
                    if (e.EventType == EventType.InstallationRevertedToBackup)
                        install.FinishInstallation();
                    else if (e.EventType != EventType.BeginInstallationSucceeded)
                        ended.Set();
                },
                (sender, e) =>
                {
                    actions.Add(e.ActionName);
                    if (e.ActionName == "THROW")
                        throw new InvalidOperationException(e.ActionName);
                },
                localCopy,
                new List<SimulatorDetection.SimulatorType> { SimulatorDetection.SimulatorType.P3Dv4 },
                dependencies.ToList());

            install.BeginInstallation();
            // After 60 seconds the assertion fails instead of hanging.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public void DownloadsAndInstallsAfterTheDependencies()
        {
            served = Zip("Effects/glass.fx");
            byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DependencySetup.exe"));

            Install(Zip("local.txt"),
                new Dependency(Dependency.DepedencyType.File, null, setup, "/Q", "exe"),
                new Dependency(Dependency.DepedencyType.Action, "MAX_VC_TEXTURE_RESOLUTION", null, null, null));

            Assert.Equal(new[] { EventType.BeginInstallationSucceeded, EventType.InstallationSucceeded }, events.Select(e => e.EventType).ToArray());
            Assert.Equal("/Q", File.ReadAllText(SetupLog).Trim());
            Assert.Equal(new[] { "MAX_VC_TEXTURE_RESOLUTION" }, actions);
            Assert.Equal("Effects/glass.fx", File.ReadAllText(Path.Combine(simulatorFolder, "Effects", "glass.fx")));
            // The local copy is ignored when the download succeeds.
            Assert.False(File.Exists(Path.Combine(simulatorFolder, "local.txt")));
        }

        [Fact]
        public void FailedDownloadInstallsTheLocalCopy()
        {
            // Nothing is served, so the 404 forces the local-copy path.
            Install(Zip("local.txt"));

            Assert.Equal(new[] { EventType.BeginInstallationSucceeded, EventType.InstallationRevertedToBackup, EventType.InstallationSucceeded }, events.Select(e => e.EventType).ToArray());
            Assert.True(File.Exists(Path.Combine(simulatorFolder, "local.txt")));
        }

        [Fact]
        public void NoSimulatorStopsAtTheBeginning()
        {
            // With no simulator found, no download or install is attempted.
            Registry.LocalMachine.DeleteSubKeyTree(SimulatorKey);

            Install(Zip("local.txt"));

            Assert.Equal(EventType.InitializationFailed, events.Single().EventType);
            Assert.Equal(EventNature.NoSimulatorsDetected, events.Single().EventNature);
        }

        [Fact]
        public void FailingDependencyStopsTheInstallation()
        {
            Install(Zip("local.txt"),
                new Dependency(Dependency.DepedencyType.Action, "THROW", null, null, null),
                new Dependency(Dependency.DepedencyType.Action, "MAX_VC_TEXTURE_RESOLUTION", null, null, null));

            Assert.Equal(EventType.DependencyInstallationFailed, events.Last().EventType);
            Assert.Equal(EventNature.Exception, events.Last().EventNature);
            Assert.IsType<InvalidOperationException>(events.Last().exception);
            Assert.Equal(new[] { "THROW" }, actions);
            // The second action never runs, and nothing is extracted.
            Assert.Empty(Directory.GetFileSystemEntries(simulatorFolder));
        }

        [Fact]
        public void BadArchivesFailTheInstallation()
        {
            Install(Zip());
            Assert.Equal(EventType.InstallationFailed, events.Last().EventType);
            Assert.Equal(EventNature.Failed, events.Last().EventNature);

            events.Clear();
            // These bytes are not a zip, so the failure comes from an exception rather than the
            // empty-archive check.
            Install(new byte[] { 1, 2, 3 });
            Assert.Equal(EventType.InstallationFailed, events.Last().EventType);
            Assert.Equal(EventNature.Exception, events.Last().EventNature);
        }
    }
}
