/*
 * Runs the built LauncherWindowsUtils.exe under Mono as a child process and checks its help text,
 * URL opening, shortcut creation and shortcut removal. Each test goes through Run or
 * RunWithRegistry, which set HOME to a fresh temp folder and point Mono's registry at a folder of
 * stub files. The tests then assert on captured standard output and on files under HOME/Desktop.
 * Dispose deletes that temp folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace LauncherWindowsUtils.Tests
{
    /// <summary>
    /// Starts the built program the way a launcher does, with a HOME (and so a Desktop) of its own,
    /// and reads what it prints and what it leaves on that Desktop. Main always exits 0.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Computed once per test run and shared by every test; stub paths and the child's working
        /// directory are resolved against it.
        /// </summary>
        private static readonly string Root = FindRoot();
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets its own empty random
        /// folder and Desktop starts out absent.
        /// </summary>
        private readonly string _home = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private string Desktop
        {
            get { return Path.Combine(_home, "Desktop"); }
        }

        public void Dispose()
        {
            Directory.Delete(_home, true);
        }

        // xunit shadow-copies this assembly under Mono, so the build folder is the place to start.
        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one parent folder at a time until one holds a "stubs" folder. TrimEnd drops
            // a trailing separator so that GetDirectoryName goes up a level rather than just
            // removing the slash.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private string Run(params string[] args)
        {
            return RunWithRegistry(Path.Combine(Root, "stubs", "registry"), args);
        }

        private string RunWithRegistry(string registryPath, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherWindowsUtils.exe");
            // Each argument is wrapped in double quotes so that a value with spaces reaches the
            // program as one argument.
            var start = new ProcessStartInfo("mono",
                string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Root
            };
            start.EnvironmentVariables["HOME"] = _home;
            // MONO_IOMAP=all lets Mono match paths case-insensitively and accept backslashes.
            // MONO_REGISTRY_PATH makes Mono's registry emulation read the given folder.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            using (var process = Process.Start(start))
            {
                // A program that hangs is stopped, so that its test fails rather than waits forever.
                if (!process.WaitForExit(30000))
                    process.Kill();
                // Only standard output is captured, because standard error is not redirected.
                return process.StandardOutput.ReadToEnd();
            }
        }

        // Help

        [Fact]
        public void NoArgumentPrintsEveryActionWithItsArgument()
        {
            var output = Run();
            Assert.Contains("Available actions", output);
            Assert.Contains("+ deleteNewShortcut=(shortcutName): ", output);
            Assert.Contains("+ updaterPath=<path>: ", output);
            Assert.Contains("+ createShortcut=(target): ", output);
            Assert.Contains("+ openUrl=<url>: ", output);
        }

        [Fact]
        public void UnknownArgumentIsListedBeforeHelpWhileKnownOneRuns()
        {
            // The known action still runs even though an unknown argument comes before it.
            var output = Run("--bogus", "--openUrl=https://example.com/");
            Assert.Contains("Opening URL https://example.com/" + Environment.NewLine, output);
            var ignored = output.IndexOf("One or multiple arguments have been ignored:" + Environment.NewLine +
                                         "  - \"--bogus\"", StringComparison.Ordinal);
            // The lower bound 0 proves the notice was found. The upper bound proves it comes
            // before the help text.
            Assert.InRange(ignored, 0, output.IndexOf("Available actions", StringComparison.Ordinal));
        }

        // openUrl

        [Fact]
        public void OpenUrlFillsMachineIdWithHashOfMachineGuid()
        {
            // The expected id is derived the same way the program is expected to derive it.
            // MachineGuid is read from the stub registry, SHA-256 hashed over its UTF-8 bytes, and
            // written as lowercase hex. That gives two characters per byte, 64 in all.
            var values = XDocument.Load(Path.Combine(Root,
                "stubs/registry/LocalMachine/software/microsoft/cryptography/values.xml"));
            var guid = values.Descendants("value").Single(v => (string)v.Attribute("name") == "MachineGuid").Value;
            string hash;
            using (var sha256 = SHA256.Create())
                hash = string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(guid)).Select(b => b.ToString("x2")));

            var output = Run("--openUrl=https://example.com/?id=${machineId}");
            Assert.Contains("Opening URL https://example.com/?id=" + hash + Environment.NewLine, output);
        }

        [Fact]
        public void OpenUrlFillsUnknownWithoutMachineGuid()
        {
            // An empty folder as the registry means there is no MachineGuid, so ${machineId}
            // becomes "unknown".
            var emptyRegistry = Directory.CreateDirectory(Path.Combine(_home, "registry")).FullName;
            var output = RunWithRegistry(emptyRegistry, "--openUrl=https://example.com/?id=${machineId}");
            Assert.Contains("Opening URL https://example.com/?id=unknown" + Environment.NewLine, output);
        }

        [Fact]
        public void OpenUrlWithoutValueIsIgnored()
        {
            // Without "=value", openUrl is reported as ignored instead of run.
            var output = Run("--openUrl");
            Assert.DoesNotContain("Opening URL", output);
            Assert.Contains("  - \"--openUrl\"", output);
        }

        // createShortcut

        [Fact]
        public void CreateShortcutMakesDefaultTargetsShortcutWhateverTheArgumentOrder()
        {
            // createShortcut comes before updaterPath, yet the shortcut is still made. This shows
            // that argument order does not matter.
            Run("--createShortcut", "--updaterPath=stubs/Update.sh");
            Assert.True(File.Exists(Path.Combine(Desktop, "PeldeLorLauncher.lnk")));
        }

        [Fact]
        public void CreateShortcutFinishesWhenUpdaterWritesMoreThanAPipeHolds()
        {
            // If the program blocked on the updater's output, the 30-second kill would stop it
            // before the shortcut existed, and the test would fail.
            Run("--updaterPath=tests/LauncherWindowsUtils.Tests/LoudUpdate.sh", "--createShortcut");
            Assert.True(File.Exists(Path.Combine(Desktop, "PeldeLorLauncher.lnk")));
        }

        [Fact]
        public void CreateShortcutWithoutUpdaterPathFails()
        {
            var output = Run("--createShortcut");
            Assert.Contains("Error while executing command createShortcut: UpdaterPath has not been set", output);
            // The failure happens before anything is written, so no Desktop folder is created.
            Assert.False(Directory.Exists(Desktop));
        }

        // deleteNewShortcut

        [Fact]
        public void DeleteNewShortcutRemovesShortcutThatWasNotThereBefore()
        {
            // The Fresh shortcut did not exist before the run. It is created from Fresh.exe and
            // then removed.
            var output = Run("--deleteNewShortcut=Fresh", "--updaterPath=stubs/Update.sh", "--createShortcut=Fresh.exe");
            Assert.Contains("Removing unwanted shortcut...", output);
            Assert.False(File.Exists(Path.Combine(Desktop, "Fresh.lnk")));
        }

        [Fact]
        public void DeleteNewShortcutKeepsShortcutThatWasThereBefore()
        {
            // An empty placeholder file stands in for an existing shortcut. It must survive
            // because it was there before the run.
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(Path.Combine(Desktop, "PeldeLorLauncher.lnk"), "");
            Run("--deleteNewShortcut=PeldeLorLauncher", "--updaterPath=stubs/Update.sh", "--createShortcut");
            Assert.True(File.Exists(Path.Combine(Desktop, "PeldeLorLauncher.lnk")));
        }
    }
}
