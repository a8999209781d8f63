using System.Windows.Forms;
using DependencyCheck.Checkers;

namespace DependencyCheck
{
    /// <summary>
    /// Class containing entry point.
    /// </summary>
    public class Program
    {
        static int Main(string[] args)
        {
            IsDeveloper = false;
            IsSilent = false;
            var isOneCheck = false;
            // Unknown switches are ignored, and switches may be combined in any order.
            foreach (var item in args)
            {
                switch (item)
                {
                    case "-developer":
                        IsDeveloper = true;
                        break;
                    case "-silent":
                        IsSilent = true;
                        break;
                    case "-one_check":
                        isOneCheck = true;
                        break;
                    default:
                        break;
                }
            }
            var mainChecker = new DependencyCheck();
            if (IsDeveloper)
            {
                // Checksums are shown before the checks run, so the developer sees them even when
                // a check later fails.
                mainChecker.ShowCheckSumms();
            }
            var checkResult = mainChecker.Check();
            // -developer overrides -silent, so the success message still appears.
            if (!IsSilent || IsDeveloper)
            {
                if (checkResult)
                {
                    MessageBox.Show("All dependencies are correct", "Dependency check",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            // The exit code follows the check result: 0 on success and 1 on failure.
            if (checkResult)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Silent mode - no informational message boxes are shown.
        /// </summary>
        public static bool IsSilent { get; private set; }
        /// <summary>
        /// Developer mode - all additional info is shown (file checksumms).
        /// </summary>
        public static bool IsDeveloper { get; private set; }
    }
}
