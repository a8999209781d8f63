using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace DependencyCheck.Checkers
{
    /// <summary>
    /// Checker for opportunity to start the exe file.
    /// </summary>
    public class TestLaunchChecker : CheckerBase
    {
        /// <summary>
        /// Dependency dll file missing.
        /// </summary>
        private const int STATUS_DLL_NOT_FOUND = unchecked((int)0xC0000135);
        /// <summary>
        /// Start of the wrong file.
        /// </summary>
        private const int STATUS_INVALID_IMAGE_NOT_MZ = unchecked((int)0xC000012F);
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorMessage">Text of the message.</param>
        /// <param name="errorCaption">Caption of the error message dialog box.</param>
        /// <param name="testFileName">Name of the file for testing.</param>
        /// <param name="hyperlink">Hyperlink to the download page.</param>
        public TestLaunchChecker(string errorMessage, string errorCaption, string testFileName, string hyperlink = "")
            : base(errorMessage, errorCaption, hyperlink)
        {
            TestFileName = testFileName;
        }
        /// <summary>
        /// Name of the file for testing.
        /// </summary>
        public string TestFileName { get; private set; }
        /// <summary>
        /// Perform the file start attempt to check its errors.
        /// </summary>
        /// <returns>True for success result.</returns>
        public override bool Check()
        {
            Process process = null;
            try
            {
                // With UseShellExecute false, the name is resolved by the process loader rather
                // than by the shell.
                ProcessStartInfo startInfo = new ProcessStartInfo(TestFileName);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.ErrorDialog = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                process = new Process();
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = false;
                process.Start();
                // WaitForExit has no timeout, so a test program that never exits blocks the check.
                process.WaitForExit();
                return CheckExitCode(process.ExitCode);
            }
            catch (Win32Exception)
            {
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
            // Only a start failure reaches here, and it counts as success without an exit code.
            return true;
        }
        /// <summary>
        /// Check the process start result code.
        /// </summary>
        /// <param name="exitCode">Process code.</param>
        /// <returns>True for success result.</returns>
        private bool CheckExitCode(int exitCode)
        {
            // A loader failure shows up as the exit code, for example 0xC0000135 becomes
            // -1073741515 after the unchecked int cast.
            switch (exitCode)
            {
                case STATUS_INVALID_IMAGE_NOT_MZ:
                    return false;
                case STATUS_DLL_NOT_FOUND:
                    return false;
                case 0:
                    return true;
                default:
                    // Other codes are only reported, in the same modes that Program uses for its
                    // success message, and never fail the check.
                    if (!Program.IsSilent || Program.IsDeveloper)
                    {
                        System.Windows.Forms.MessageBox.Show(TestFileName + " exit code = " + exitCode.ToString(), "Dependency check",
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    return true;
            }
        }
    }
}
