/*
 * Unit tests that call DependencyCheck's TestLaunchChecker and ChecksummChecker directly on
 * throwaway files. TempFile gives each test its own file in the temp folder. The private
 * CheckExitCode method is reached through reflection, which lets the tests feed it exit codes that
 * a real Linux process can't produce.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DependencyCheck.Checkers;
using Xunit;

namespace DependencyCheck.Tests
{
    public class CheckerTests
    {
        private static string TempFile(string content)
        {
            // Format "N" gives 32 hex digits with no dashes, so files made by tests running in
            // parallel get different names.
            string name = Path.Combine(Path.GetTempPath(), "depcheck_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(name, content);
            return name;
        }

        [Fact]
        public void TestLaunchCheckerExitCodeRules()
        {
            string script = TempFile("#!/bin/sh\nexit 0\n");
            // The file needs the execute bit before TestLaunchChecker can launch it. WaitForExit
            // makes sure chmod has finished before Check runs.
            Process.Start("chmod", "+x " + script).WaitForExit();
            Assert.True(new TestLaunchChecker("", "", script).Check());
            // A program that can't be started counts as success.
            Assert.True(new TestLaunchChecker("", "", script + "_missing").Check());
            // Loader statuses fail the check; no Linux process can exit with them.
            var checkExitCode = typeof(TestLaunchChecker).GetMethod("CheckExitCode", BindingFlags.NonPublic | BindingFlags.Instance);
            // CheckExitCode is an instance method, so Invoke needs a checker to call it on. Which
            // script path it holds doesn't matter here.
            var checker = new TestLaunchChecker("", "", script);
            // Both codes are above int.MaxValue, so the unchecked cast turns them into the
            // negative ints that CheckExitCode takes.
            Assert.False((bool)checkExitCode.Invoke(checker, new object[] { unchecked((int)0xC0000135) }));
            Assert.False((bool)checkExitCode.Invoke(checker, new object[] { unchecked((int)0xC000012F) }));
        }

        [Fact]
        public void ChecksummCheckerAcceptsAnyRegisteredSum()
        {
            string file = TempFile("abc");
            var checker = new ChecksummChecker("", "");
            // A sum that doesn't match "abc" is registered first, so this Check fails.
            checker.AddFile(file, "00000000000000000000000000000000");
            Assert.False(checker.Check());
            checker.AddFile(file, "900150983cd24fb0d6963f7d28e17f72");
            // Registering the same file a second time keeps a single entry in FilesCheckSumms. The
            // mismatching sum is still registered, yet Check passes, so matching any one of a
            // file's sums is enough.
            Assert.Single(checker.FilesCheckSumms);
            Assert.True(checker.Check());
        }

        [Fact]
        public void ChecksummCheckerStopsAtFirstMismatch()
        {
            var checker = new ChecksummChecker("", "");
            checker.AddFile(TempFile("abc"), "wrong");
            // Looking this one up would search the machine PATH, which Mono leaves unset.
            checker.AddFile("depcheck_missing_" + Guid.NewGuid().ToString("N"), "");
            // The first file already mismatches, so Check returns false before the second name
            // would be looked up.
            Assert.False(checker.Check());
        }

        [Fact]
        public void GetFileHashGivesLowercaseMd5OrEmpty()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ChecksummChecker.GetFileHash(TempFile("abc")));
            // A file that doesn't exist gives an empty string rather than an exception.
            Assert.Equal("", ChecksummChecker.GetFileHash(TempFile("abc") + "_missing"));
        }

        [Fact]
        public void GetFullPathLooksInCurrentThenProgramFolder()
        {
            string name = "depcheck_" + Guid.NewGuid().ToString("N");
            File.WriteAllText(name, "");
            // A file found in the current directory comes back as the bare name that was passed
            // in, not as a full path.
            Assert.Equal(name, ChecksummChecker.GetFullPath(name));
            File.Delete(name);
            // The program folder is the folder of the assembly that defines CheckerBase.
            string programFolder = Path.GetDirectoryName(typeof(CheckerBase).Assembly.Location);
            string inProgramFolder = Path.Combine(programFolder, name);
            File.WriteAllText(inProgramFolder, "");
            // When the tests run with the program folder as the current directory, the two lookups
            // can't be told apart, so the second assertion is skipped.
            if (Path.GetFullPath(Directory.GetCurrentDirectory()) != Path.GetFullPath(programFolder))
            {
                Assert.Equal(inProgramFolder, ChecksummChecker.GetFullPath(name));
            }
            File.Delete(inProgramFolder);
        }
    }
}
