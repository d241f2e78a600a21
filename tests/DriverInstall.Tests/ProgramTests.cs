/*
 * Runs the built DriverInstall program as a child process against small INF files and checks its
 * exit code and printed messages for each outcome: 0, 2, 3, 4 and 5. Each test gets a fresh
 * temporary folder: the constructor copies the program into its bin folder, and Dispose deletes
 * the whole tree. Inf writes the input files. Run starts the program either directly or through
 * setpriv as user 65534, always pointing it at the test's own store folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FensaZa.DriverInstall.Tests
{
    /// <summary>
    /// Starts a copy of the built program, with the DIFxAPI stand-in beside it, in a folder of its
    /// own that nobody may read too, and reads its exit code and output.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the Guid gives every test a separate
        /// folder and store, and no test sees another's staged files.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// The constructor does not create this folder; each test that needs it creates it, and the
        /// test expecting error 00000003 leaves it missing.
        /// </summary>
        string Store => Path.Combine(dir, "store");
        string Bin => Path.Combine(dir, "bin");

        public ProgramTests()
        {
            Directory.CreateDirectory(Bin);
            foreach (var name in new[] { "DriverInstall.dll", "DriverInstall.runtimeconfig.json", "libDIFxAPI.dll.so" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Bin, name));
        }

        public void Dispose() => Directory.Delete(dir, true);

        string Inf(string name)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "[Version]\nSignature=\"$Windows NT$\"\n; " + name + "\n");
            return path;
        }

        (int Code, string Output) Run(bool asNobody, params string[] args)
        {
            // Only stdout is captured, so all checked messages must go there.
            var info = new ProcessStartInfo(asNobody ? "setpriv" : "dotnet") { RedirectStandardOutput = true };
            // Running as user and group 65534 with no supplementary groups lets the program hit
            // access denied in the store.
            if (asNobody)
                foreach (var argument in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "dotnet" })
                    info.ArgumentList.Add(argument);
            info.ArgumentList.Add(Path.Combine(Bin, "DriverInstall.dll"));
            foreach (var argument in args)
                info.ArgumentList.Add(argument);
            info.Environment["DRIVER_STORE"] = Store;
            using var process = Process.Start(info)!;
            // Reading to the end before waiting keeps a full pipe buffer from blocking the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void NoArgumentExits2()
        {
            var (code, output) = Run(false);
            Assert.Contains("At least one argument needed", output);
            Assert.Equal(2, code);
        }

        [Fact]
        public void MissingFileStopsAtOnceWithExit3()
        {
            Directory.CreateDirectory(Store);
            var missing = Path.Combine(dir, "missing.inf");
            var (code, output) = Run(false, missing, Inf("a.inf"));
            Assert.Contains($"File {missing} does not exist", output);
            Assert.Equal(3, code);
            // a.inf comes after the missing file, and the empty store shows it was not staged.
            Assert.Empty(Directory.GetFiles(Store));
        }

        [Fact]
        public void StagesFilesThenSaysAlreadyInstalled()
        {
            Directory.CreateDirectory(Store);
            // The non-ASCII name checks that file names pass through unchanged.
            string a = Inf("a.inf"), b = Inf("stö.inf");
            var (code, output) = Run(false, a, b);
            Assert.Equal(0, code);
            Assert.Equal(File.ReadAllText(b), File.ReadAllText(Path.Combine(Store, "stö.inf")));
            Assert.True(File.Exists(Path.Combine(Store, "a.inf")));
            (code, output) = Run(false, a, b);
            Assert.Contains("Device driver already installed", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void AccessDeniedIsTheWorstResultWithExit4()
        {
            Directory.CreateDirectory(Store);
            var staged = Inf("staged.inf");
            // Staging first as the normal user means the later run meets one denied file and one
            // already installed, so exit 4 shows the denial outranks the other result.
            Assert.Equal(0, Run(false, staged).Code);
            var (code, output) = Run(true, Inf("denied.inf"), staged);
            Assert.Contains("Access denied, administrator rights needed", output);
            Assert.Contains("Device driver already installed", output);
            Assert.Equal(4, code);
        }

        [Fact]
        public void OtherDIFxAPIErrorExits5()
        {
            var (code, output) = Run(false, Inf("a.inf"));
            Assert.Contains("DriverPackagePreinstall error 00000003", output);
            Assert.Equal(5, code);
        }

        [Fact]
        public void DIFxAPIThatCannotBeLoadedExits5()
        {
            File.Delete(Path.Combine(Bin, "libDIFxAPI.dll.so"));
            var (code, output) = Run(false, Inf("a.inf"));
            Assert.Contains("Exception during device driver installation", output);
            Assert.Equal(5, code);
        }
    }
}
