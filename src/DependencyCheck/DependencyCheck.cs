/*
 * Runs the app's dependency checkers and reports each failure in a message box. The constructor
 * picks Russian or English text from the installed UI culture and registers the checkers. Check
 * runs every checker in order and folds them into one pass/fail result. Program calls
 * ShowCheckSumms first in developer mode, then Check, whose result becomes the exit code.
 */
using DependencyCheck.Checkers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace DependencyCheck
{
    /// <summary>
    /// App checkers instalation are here.
    /// </summary>
    internal class DependencyCheck
    {
        /// <summary>
        /// List of checkers to perform.
        /// </summary>
        private List<CheckerBase> m_checkers;
        /// <summary>
        /// Message box caption.
        /// </summary>
        private string m_messageCaption;
        /// <summary>
        /// Constructor.
        /// </summary>
        public DependencyCheck()
        {
            CultureInfo ci = CultureInfo.InstalledUICulture;
            // Russian is chosen only when the installed UI culture's two-letter code is "ru";
            // every other culture gets English.
            bool isRus = ci.TwoLetterISOLanguageName == "ru";
            m_messageCaption = isRus ? "Проверка зависимостей" : "Dependency check";
            m_checkers = new List<CheckerBase>();
            // The text asks the user to press OK, which matches the OK/Cancel box Check shows,
            // because this checker gets a non-empty hyperlink.
            string errorMessage = isRus ? "При запуске симулятора возникли проблемы с пакетом Microsoft Visual C++ Redistributable 2012. Удалите пакет Microsoft Visual C++ Redistributable 2012 и установите его заново, запустив от имени Администратора.\n\nНажмите ОК для перехода на страницу загрузки." :
                "The problem with Microsoft Visual C++ Redistributable 2012 Packages was occured on simulator startup. Delete Microsoft Visual C++ Redistributable 2012 Packages and install it again with Administrator privileges.\n\nPress OK to go to the download page.";
            string errorCaption = isRus ? "Error loading Microsoft Visual C++ Redistributable 2012" : "Error loading Microsoft Visual C++ Redistributable 2012";
            string testFile = "RedistChecker.exe";
            m_checkers.Add(new TestLaunchChecker(errorMessage, errorCaption, testFile, "https://www.microsoft.com/ru-ru/download/details.aspx?id=30679"));
        }
        /// <summary>
        /// Perform all checkers and show the message boxes.
        /// </summary>
        /// <returns>True for the all success result.</returns>
        public bool Check()
        {
            bool isSuccess = true;
            // A failing checker does not stop the loop, so each failure gets its own message box
            // and the result is false if any one fails.
            foreach (var item in m_checkers)
            {
                if (!item.Check())
                {
                    isSuccess = false;
                    // An empty hyperlink shows a plain OK box; with a link, OK opens it through
                    // the shell and Cancel skips it.
                    if (item.Hyperlink != "")
                    {
                        // An empty per-checker caption falls back to the localized caption set in
                        // the constructor.
                        var result = MessageBox.Show(item.ErrorMessage, item.ErrorCaption != "" ? item.ErrorCaption : m_messageCaption,
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        if (result == DialogResult.OK)
                        {
                            Process.Start(item.Hyperlink);
                        }
                    }
                    else
                    {
                        MessageBox.Show(item.ErrorMessage, item.ErrorCaption != "" ? item.ErrorCaption : m_messageCaption,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }
            return isSuccess;
        }
        /// <summary>
        /// Show the all checksumms collected by the checkers for debugging purposes.
        /// </summary>
        public void ShowCheckSumms()
        {
            StringBuilder checkSumms = new StringBuilder();
            foreach (var item in m_checkers)
            {
                // Only checksum checkers add lines; the list built in the constructor holds only a
                // TestLaunchChecker, so the box then shows no lines.
                if (item is ChecksummChecker)
                {
                    var confItem = item as ChecksummChecker;
                    foreach (var subitem in confItem.FilesCheckSumms)
                    {
                        var file = subitem.Key;
                        string fullFile = ChecksummChecker.GetFullPath(file);
                        // A file not found in any search folder keeps its bare name and gets an
                        // empty hash, printed as "name = ".
                        string fileHash = ChecksummChecker.GetFileHash(fullFile);
                        checkSumms.AppendLine(fullFile + " = " + fileHash);
                    }
                }
            }
            MessageBox.Show(checkSumms.ToString(), "Dependencies checking", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
