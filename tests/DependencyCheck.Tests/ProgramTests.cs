/*
 * End-to-end tests that copy DependencyCheck.exe into a new temp folder and run it under mono.
 * They answer each message box it opens and compare the exit code and the list of box titles with
 * what each switch should give. MakeFolder decides whether a RedistChecker.exe sits beside the
 * program and what it does. RunProgram polls xdotool until the process ends and collects the box
 * titles in the order they appeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DependencyCheck.Tests
{
    /// <summary>
    /// Runs DependencyCheck.exe as a process in a folder of its own under the X display that the
    /// test command provides, and presses OK on each message box it shows, in order.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// These are the only window titles RunProgram looks for; its xdotool regex matches exactly
        /// these two.
        /// </summary>
        private const string Caption = "Dependency check";
        private const string ChecksumCaption = "Dependencies checking";

        private static string Run(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so the child can't block on a full
                // stdout pipe while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Makes a program folder holding DependencyCheck.exe and, when given, the test program.
        /// </summary>
        private static string MakeFolder(string testProgram)
        {
            string folder = Path.Combine(Path.GetTempPath(), "depcheck_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // This is the test's own output folder, which holds DependencyCheck.exe and
            // RedistChecker.exe.
            string programFolder = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(programFolder, "DependencyCheck.exe"), Path.Combine(folder, "DependencyCheck.exe"));
            if (testProgram != null)
            {
                string target = Path.Combine(folder, "RedistChecker.exe");
                // The marker value copies the built RedistChecker.exe, which exits with 0. Any
                // other text becomes the file's content, for example a #!/bin/sh script. A null
                // testProgram leaves no RedistChecker.exe at all.
                if (testProgram == "stand-in")
                {
                    File.Copy(Path.Combine(programFolder, "RedistChecker.exe"), target);
                }
                else
                {
                    File.WriteAllText(target, testProgram);
                }
                // The path is quoted for the shell's argument splitting. The execute bit lets the
                // file be started as a program.
                Run("chmod", "+x \"" + target + "\"");
            }
            return folder;
        }

        private static int RunProgram(string folder, string arguments, List<string> boxes)
        {
            // The working directory is the new folder, so the relative DependencyCheck.exe
            // resolves there and RedistChecker.exe sits beside it.
            var startInfo = new ProcessStartInfo("mono", "DependencyCheck.exe " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            };
            // Holds the ids of windows already answered. A box that is still visible after Return
            // was sent is then neither pressed nor recorded a second time.
            var handled = new HashSet<string>();
            using (var process = Process.Start(startInfo))
            {
                var deadline = DateTime.Now.AddSeconds(60);
                while (!process.WaitForExit(100))
                {
                    // Fails the test instead of hanging when a box never shows up or the program
                    // never exits. The loop polls every 100 ms for up to 60 s.
                    Assert.True(DateTime.Now < deadline, "the program did not end");
                    // Only the first matching window id is taken. When nothing matches, Trim
                    // leaves an empty string, and the next check skips to another poll.
                    string window = Run("xdotool", "search --onlyvisible --pid " + process.Id + " --name \"^Dependenc(y check|ies checking)$\"").Trim().Split('\n')[0];
                    if (window == "" || !handled.Add(window))
                    {
                        continue;
                    }
                    // The title is recorded before Return is sent, so boxes holds the titles in
                    // the order the boxes were shown.
                    boxes.Add(Run("xdotool", "getwindowname " + window).Trim());
                    Run("xdotool", "key --window " + window + " Return");
                }
                // The loop only ends once WaitForExit returns true, so ExitCode is available here.
                return process.ExitCode;
            }
        }

        [Fact]
        public void NoSwitchShowsSuccessAndExitsWithZero()
        {
            var boxes = new List<string>();
            Assert.Equal(0, RunProgram(MakeFolder("stand-in"), "", boxes));
            // With no switch, the only box is the success box with the "Dependency check" title.
            Assert.Equal(new[] { Caption }, boxes);
        }

        [Fact]
        public void SilentOneCheckShowsNothingAndExitsWithZero()
        {
            var boxes = new List<string>();
            Assert.Equal(0, RunProgram(MakeFolder("stand-in"), "-silent -one_check", boxes));
            Assert.Empty(boxes);
        }

        [Fact]
        public void DeveloperShowsChecksumsFirstAndSuccessEvenWhenSilent()
        {
            var boxes = new List<string>();
            // -developer shows the checksum box first and then the success box, even though
            // -silent is also given.
            Assert.Equal(0, RunProgram(MakeFolder("stand-in"), "-silent -developer", boxes));
            Assert.Equal(new[] { ChecksumCaption, Caption }, boxes);
        }

        [Fact]
        public void MissingTestProgramPassesTheCheck()
        {
            var boxes = new List<string>();
            // With no RedistChecker.exe in the folder, the check still passes: one success box and
            // exit code 0.
            Assert.Equal(0, RunProgram(MakeFolder(null), "-one_check", boxes));
            Assert.Equal(new[] { Caption }, boxes);
        }

        [Fact]
        public void OtherExitCodeIsReportedAndPasses()
        {
            // The script leaves a "started" file in its working directory, which proves it was
            // run, and then exits with 3.
            string folder = MakeFolder("#!/bin/sh\ntouch started\nexit 3\n");
            var boxes = new List<string>();
            Assert.Equal(0, RunProgram(folder, "", boxes));
            Assert.True(File.Exists(Path.Combine(folder, "started")));
            // The exit code box, then the success box.
            Assert.Equal(new[] { Caption, Caption }, boxes);
        }
    }
}
