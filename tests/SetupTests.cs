using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace TraxInstaller.Tests
{
    /// <summary>
    /// Each test starts the built installer as a user does, `mono TraxInstaller.exe`, with a fresh
    /// HOME and working folder, on the display that xvfb-run gives. The tests share the display and
    /// the pointer, so they stay in this one class and run one at a time.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string SourceBuildDir = "Trax-win32-x64";
        /// <summary>
        /// AppContext.BaseDirectory ends with a separator, and trimming it makes GetDirectoryName
        /// return the parent of net48. For example, .../tests/bin/Debug/net48/ becomes
        /// .../tests/bin/Debug.
        /// </summary>
        private static readonly string BinDir = AppContext.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// The configuration folder name, such as Debug, is reused to find the other projects'
        /// output.
        /// </summary>
        private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(BinDir));
        /// <summary>
        /// Four steps up from .../tests/bin/Debug/net48 pass net48, Debug, bin and tests, which
        /// lands on the folder that holds src, stubs and tests.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", ".."));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pair of folders.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("trax-home-").FullName;
        private readonly string work = Directory.CreateTempSubdirectory("trax-work-").FullName;
        private string InstallDir => Path.Combine(home, ".local", "share", "Programs", "Trax");
        private string StartedLog => Path.Combine(InstallDir, "trax-started.log");

        public void Dispose()
        {
            Directory.Delete(home, true);
            Directory.Delete(work, true);
        }

        private static void CopyOutput(string project, string folder)
        {
            // File.Copy without overwrite throws if a file is already there, so each folder may
            // receive a given project's output only once.
            foreach (string file in Directory.GetFiles(Path.Combine(Root, project, "bin", Configuration, "net48")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Lays the stand-in's build output where sourceBuildDir points, beside the installer, as
        /// the start does.
        /// </summary>
        private string LayBuild()
        {
            string build = Path.Combine(work, SourceBuildDir);
            Directory.CreateDirectory(Path.Combine(build, "resources"));
            CopyOutput("stubs", build);
            // Later tests compare this exact text to tell a copied file from one that was kept.
            File.WriteAllText(Path.Combine(build, "resources", "app.txt"), "Stand-in resources.");
            return build;
        }

        /// <summary>
        /// Starts a copy of the installer in the work folder from another folder, HOME, so that
        /// only the installer's own folder leads it to the build.
        /// </summary>
        private Process StartInstaller()
        {
            CopyOutput("src", work);
            var info = new ProcessStartInfo("mono", Path.Combine(work, "TraxInstaller.exe"))
            {
                WorkingDirectory = home,
                UseShellExecute = false,
            };
            // HOME points at the temporary folder, so the install folder and Mono's registry files
            // both land where the tests look.
            info.Environment["HOME"] = home;
            // The child would otherwise inherit the test runner's value.
            info.Environment.Remove("XDG_DATA_HOME");
            return Process.Start(info);
        }

        private static void AssertExitsBy(Process process, int seconds)
        {
            bool exited = process.WaitForExit(seconds * 1000);
            // Killing before the assertion stops a hung installer from outliving the failed test.
            if (!exited) process.Kill();
            Assert.True(exited, "The installer did not exit within " + seconds + " s.");
        }

        private static string XDoTool(string arguments)
        {
            var info = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                // Reading all output before waiting keeps a full pipe from blocking xdotool.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000), "xdotool " + arguments + " hung.");
                return output;
            }
        }

        /// <summary>
        /// Waits for the setup window and gives its position on the screen and its size.
        /// </summary>
        private static (int X, int Y, int Width, int Height) WindowGeometry()
        {
            // With --sync the search blocks until a visible window with exactly this name exists,
            // and --limit 1 returns the first window id.
            string window = XDoTool("search --sync --onlyvisible --limit 1 --name \"^Trax Browser Setup$\"").Trim();
            // getwindowgeometry prints the Position line and then the Geometry line, so the
            // pattern crosses one newline. If nothing matches, int.Parse fails on an empty group.
            Match geometry = Regex.Match(XDoTool("getwindowgeometry " + window), @"Position: (\d+),(\d+).*\n.*Geometry: (\d+)x(\d+)");
            int[] n = Enumerable.Range(1, 4).Select(i => int.Parse(geometry.Groups[i].Value)).ToArray();
            return (n[0], n[1], n[2], n[3]);
        }

        /// <summary>
        /// Reads one value from Mono's file for a HKEY_CURRENT_USER key, or null when it is absent.
        /// </summary>
        private string RegistryValue(string key, string name)
        {
            // Mono keeps each key as lowercase folders. For example, Software\Classes\trax maps to
            // home/.mono/registry/CurrentUser/software/classes/trax/values.xml.
            string file = Path.Combine(new[] { home, ".mono", "registry", "CurrentUser" }.Concat(key.ToLowerInvariant().Split('\\')).Append("values.xml").ToArray());
            // The default value has the name "". If the file exists but lacks the name, the result
            // is null.
            return XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;
        }

        [Fact]
        public void ShowsTheWindowCentred()
        {
            using (Process installer = StartInstaller())
            {
                (int x, int y, int width, int height) = WindowGeometry();
                // The output is "width height".
                int[] screen = XDoTool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
                Assert.Equal((580, 400), (width, height));
                // Integer division centres the window. On a 1024x768 screen that gives (222, 184).
                Assert.Equal(((screen[0] - 580) / 2, (screen[1] - 400) / 2), (x, y));
                AssertExitsBy(installer, 60);
            }
        }

        [Fact]
        public void InstallsRegistersAndLaunchesTheBuild()
        {
            LayBuild();
            using (Process installer = StartInstaller())
            {
                AssertExitsBy(installer, 60);
                // Exit code 0 with files and keys in place shows the full install succeeded.
                Assert.Equal(0, installer.ExitCode);
            }
            string traxExe = Path.Combine(InstallDir, "Trax.exe");
            Assert.True(File.Exists(traxExe));
            Assert.Equal("Stand-in resources.", File.ReadAllText(Path.Combine(InstallDir, "resources", "app.txt")));

            Assert.Equal("URL:Trax Protocol", RegistryValue(@"Software\Classes\trax", ""));
            Assert.Equal("", RegistryValue(@"Software\Classes\trax", "URL Protocol"));
            // Both the executable path and the %1 argument are quoted, so paths with spaces
            // survive.
            Assert.Equal("\"" + traxExe + "\" \"%1\"", RegistryValue(@"Software\Classes\trax\shell\open\command", ""));
            string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Trax";
            Assert.Equal("Trax Browser", RegistryValue(uninstall, "DisplayName"));
            Assert.Equal(InstallDir, RegistryValue(uninstall, "InstallLocation"));

            // The browser runs on its own after the installer has gone, so its line may come later.
            for (int i = 0; i < 100 && !File.Exists(StartedLog); i++) Thread.Sleep(100);
            // Single requires exactly one start. The first tab-separated field is the browser's
            // working directory, which must be the install folder.
            Assert.Equal(InstallDir, File.ReadAllLines(StartedLog).Single().Split('\t')[0]);
        }

        [Fact]
        public void LeavesAnExistingInstallAsItIs()
        {
            LayBuild();
            Directory.CreateDirectory(InstallDir);
            // A Trax.exe already present is what the test expects to stop the copy.
            File.WriteAllText(Path.Combine(InstallDir, "Trax.exe"), "installed before");
            using (Process installer = StartInstaller())
            {
                AssertExitsBy(installer, 60);
            }
            Assert.Equal("installed before", File.ReadAllText(Path.Combine(InstallDir, "Trax.exe")));
            // No resources folder and no other entries may appear beside the existing file.
            Assert.Equal(new[] { "Trax.exe" }, Directory.GetFileSystemEntries(InstallDir).Select(Path.GetFileName));
        }

        [Fact]
        public void WithoutABuildMakesTheFolderAndWritesNoKey()
        {
            using (Process installer = StartInstaller())
            {
                AssertExitsBy(installer, 60);
                Assert.Equal(0, installer.ExitCode);
            }
            // The folder must exist, since GetFileSystemEntries throws otherwise, yet stay empty.
            Assert.Empty(Directory.GetFileSystemEntries(InstallDir));
            string registry = Path.Combine(home, ".mono", "registry");
            // Not a single values.xml anywhere under the registry folder means not a single key
            // was written.
            Assert.False(Directory.Exists(registry) && Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories).Any());
        }

        [Fact]
        public void CopiesOnlyFilesOfAnotherSize()
        {
            string build = LayBuild();
            Directory.CreateDirectory(Path.Combine(InstallDir, "resources"));
            string config = Path.Combine(InstallDir, "Trax.exe.config");
            // The content differs from the build's config but the length matches, so keeping it
            // shows that only size is compared. The app.txt written next has a different length
            // and must be replaced.
            string sameSize = new string('x', (int)new FileInfo(Path.Combine(build, "Trax.exe.config")).Length);
            File.WriteAllText(config, sameSize);
            File.WriteAllText(Path.Combine(InstallDir, "resources", "app.txt"), "Older resources of another size.");
            using (Process installer = StartInstaller())
            {
                AssertExitsBy(installer, 60);
            }
            Assert.Equal(sameSize, File.ReadAllText(config));
            Assert.Equal("Stand-in resources.", File.ReadAllText(Path.Combine(InstallDir, "resources", "app.txt")));
            Assert.True(File.Exists(Path.Combine(InstallDir, "Trax.exe")));
        }

        [Fact]
        public void TheCloseDotEndsTheProgramAtOnce()
        {
            LayBuild();
            using (Process installer = StartInstaller())
            {
                (int x, int y, _, _) = WindowGeometry();
                // The close dot sits 22 px left of the right edge of the 580-wide window and 20 px
                // down from its top.
                XDoTool($"mousemove {x + 558} {y + 20} click 1");
                // The whole sequence takes more than four seconds; the click ends it well before.
                AssertExitsBy(installer, 3);
            }
            // The pause gives a wrongly started browser time to write its log line before the
            // check.
            Thread.Sleep(1000);
            Assert.False(File.Exists(StartedLog));
        }

        [Fact]
        public void DraggingMovesTheWindowWithThePointer()
        {
            LayBuild();
            using (Process installer = StartInstaller())
            {
                (int x, int y, _, _) = WindowGeometry();
                // The drag moves the pointer 30,15 twice, for 60,30 in all, while button 1 is
                // held.
                XDoTool($"mousemove {x + 100} {y + 100} mousedown 1 mousemove {x + 130} {y + 115} mousemove {x + 160} {y + 130} mouseup 1");
                // The pause gives the window time to reach its new place before it is measured.
                Thread.Sleep(300);
                // The origin moves by the drag and the size stays 580x400.
                Assert.Equal((x + 60, y + 30, 580, 400), WindowGeometry());
                AssertExitsBy(installer, 60);
            }
        }
    }
}
