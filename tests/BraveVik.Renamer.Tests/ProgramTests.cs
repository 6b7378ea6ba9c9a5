/*
 * Runs the built renamer as a child process against a private temp folder and checks its two ways
 * of choosing which process to close: by a file's name followed by a restart, and by a process id
 * with no restart. It also checks how bad input is handled. The constructor copies the dll and its
 * runtimeconfig into the folder and Dispose deletes it. Run starts dotnet on the copied dll and
 * returns the exit code and the whole standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace BraveVik.Renamer.Tests
{
    // Each test runs the built program as a child process from a fresh folder, since it looks
    // for its files beside its own dll. The scripts and sleep need a Unix system.
    [UnsupportedOSPlatform("windows")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temp folder and
        /// tests never see each other's files.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("renamer").FullName;

        public ProgramTests()
        {
            // The runtimeconfig is copied along with the dll because dotnet reads it from beside
            // the dll to start it.
            foreach (var file in new[] { "BraveVik.Renamer.dll", "BraveVik.Renamer.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), In(file));
            }
        }

        public void Dispose()
        {
            // The delete is recursive, so it removes the copied program and every file a test left
            // behind.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void NameModeClosesSwapsAndRestarts()
        {
            // Linux keeps 15 characters of a process name. The running app names itself without
            // its file's extension, in its command line too, as a process is named on Windows.
            var name = "rn" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var file = name + ".exe";
            var marker = In("marker");
            var newContent = "#!/bin/sh\ntouch '" + marker + "'\n";
            // The old script keeps running under that name until it is closed. The new script only
            // touches the marker, so the marker appears only if the swapped file was started
            // again.
            WriteScript(file, "#!/bin/bash\nexec -a " + name + " bash -c 'printf " + name + " > /proc/$$/comm; while :; do sleep 1; done'\n");
            WriteScript(file + ".new", newContent);
            var looping = Process.Start(In(file));
            try
            {
                // The arguments are the file to replace, its replacement and the restart flag.
                var (code, output) = Run(file, file + ".new", "restart");

                Assert.True(looping.WaitForExit(5000));
                Assert.Equal(newContent, File.ReadAllText(In(file)));
                Assert.False(File.Exists(In(file + ".new")));
                Assert.Contains("Restarting !", output);
                Assert.Contains("Finished !", output);
                Assert.Equal(0, code);
                // The restarted script may run after the app has exited, so the test polls up to
                // 50 times at 100 ms, about 5 seconds, for the marker.
                for (var i = 0; i < 50 && !File.Exists(marker); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(marker));
            }
            finally
            {
                looping.Kill();
            }
        }

        [Fact]
        public void ProcessIdModeClosesThatProcessAndSwaps()
        {
            File.WriteAllText(In("data.txt"), "old");
            File.WriteAllText(In("data.txt.new"), "new");
            var sleeping = Process.Start("sleep", "60");
            try
            {
                // Here the first argument is the sleep's process id, and there is no restart
                // argument, so the only expected effects are the close and the swap.
                var (code, output) = Run(sleeping.Id.ToString(), "data.txt", "data.txt.new");

                Assert.True(sleeping.WaitForExit(5000));
                Assert.Equal("new", File.ReadAllText(In("data.txt")));
                Assert.False(File.Exists(In("data.txt.new")));
                Assert.Contains("Finished !", output);
                Assert.DoesNotContain("Restarting !", output);
                Assert.Equal(0, code);
            }
            finally
            {
                sleeping.Kill();
            }
        }

        [Fact]
        public void MistakesAreReportedAndChangeNothing()
        {
            File.WriteAllText(In("data.txt"), "old");

            var (code, output) = Run("0", "missing", "missing.new");
            Assert.Contains("Files not found...", output);
            Assert.Equal(0, code);
            // The three files are the dll, its runtimeconfig and data.txt, so nothing was created
            // or removed.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
            Assert.Equal("old", File.ReadAllText(In("data.txt")));

            (code, output) = Run();
            // With no arguments, the exception's text goes to the output while the exit code stays
            // 0.
            Assert.Contains("IndexOutOfRangeException", output);
            Assert.Equal(0, code);
        }

        void WriteScript(string name, string content)
        {
            File.WriteAllText(In(name), content);
            // Owner-only read, write and execute permissions let Process.Start run the script
            // through its shebang line.
            File.SetUnixFileMode(In(name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        string In(string name) => Path.Combine(folder, name);

        (int, string) Run(params string[] args)
        {
            // Started from another working directory: the files are looked up beside the dll.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(In("BraveVik.Renamer.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info);
            // Closing stdin means any console read in the app gets end of input instead of waiting
            // forever.
            process.StandardInput.Close();
            // Output is read asynchronously before waiting, so a full pipe can't stall the child.
            var output = process.StandardOutput.ReadToEndAsync();
            // A run that hangs is ended, and fails on its exit code.
            if (!process.WaitForExit(30000))
            {
                // This kills the whole process tree; the second wait makes sure ExitCode can be
                // read afterwards.
                process.Kill(true);
                process.WaitForExit();
            }
            return (process.ExitCode, output.Result);
        }
    }
}
