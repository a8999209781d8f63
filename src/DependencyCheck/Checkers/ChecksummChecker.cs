using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DependencyCheck.Checkers
{
    /// <summary>
    /// Files checksumms checker.
    /// </summary>
    internal class ChecksummChecker : CheckerBase
    {
        #region Static circumstances
        /// <summary>
        /// Folders files searching.
        /// </summary>
        public static IEnumerable<string> SearchFolders
        {
            get
            {
                // The empty folder comes first, so Path.Combine leaves the bare name and a file
                // relative to the current directory wins over all other locations.
                yield return "";
                yield return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                yield return Environment.GetFolderPath(Environment.SpecialFolder.System);
                // Only the machine-level PATH is read; user-level PATH entries are never searched.
                string pathList = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
                // Empty entries are dropped so that a doubled separator cannot yield a second
                // search of the current directory.
                string[] paths = pathList.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in paths)
                {
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Get file checksumm.
        /// </summary>
        /// <param name="fileName">File to get checksumm.</param>
        /// <returns>Hex checksumm or empty string if the file doesn't exist.</returns>
        public static string GetFileHash(string fileName)
        {
            if (!File.Exists(fileName))
            {
                // The empty result never equals a stored checksum unless an empty string was
                // registered through AddFile, so a missing file fails the check.
                return "";
            }
            MD5 md5 = MD5.Create();
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // The MD5 result is 16 bytes, so the hex string is always 32 characters.
            byte[] checkSum = md5.ComputeHash(fileStream);
            fileStream.Close();
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < checkSum.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so stored checksums must be
                // lowercase; byte 10 becomes "0a".
                result.Append(checkSum[i].ToString("x2"));
            }
            return result.ToString();
        }
        /// <summary>
        /// Get full path of the file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <returns>File name with path or file name if file doesn't exist anywhere.</returns>
        public static string GetFullPath(string fileName)
        {
            foreach(string item in SearchFolders)
            {
                if (File.Exists(Path.Combine(item, fileName)))
                {
                    return Path.Combine(item, fileName);
                }
            }
            // The bare name is returned unchanged so that GetFileHash reports it as missing, or
            // resolves it against the current directory.
            return fileName;
        }
        #endregion
        /// <summary>
        /// List of files - checksumms compare for ckecking after.
        /// </summary>
        public Dictionary<string, List<string>> FilesCheckSumms { get; private set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorMessage">Text of the message.</param>
        /// <param name="errorCaption">Caption of the error message dialog box.</param>
        /// <param name="hyperlink">Hyperlink to the download page.</param>
        public ChecksummChecker(string errorMessage, string errorCaption, string hyperlink = "")
            : base(errorMessage, errorCaption, hyperlink)
        {
            FilesCheckSumms = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// Add a new file for checking.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="checksumm">Right file checksumm. So it can be several versions.</param>
        public void AddFile(string fileName, string checksumm)
        {
            if (!FilesCheckSumms.ContainsKey(fileName))
            {
                FilesCheckSumms.Add(fileName, new List<string>());
            }
            // Duplicate file names collect into one list, and any one of its checksums is
            // accepted.
            FilesCheckSumms[fileName].Add(checksumm);
        }
        /// <summary>
        /// Peform the files checking.
        /// </summary>
        /// <returns>True for success result.</returns>
        public override bool Check()
        {
            // Every registered file must match one of its checksums; an empty dictionary passes.
            foreach (var item in FilesCheckSumms)
            {
                var file = item.Key;
                string fullFile = GetFullPath(file);
                string fileHash = GetFileHash(fullFile);
                bool wasFound = false;
                foreach (var rightHash in item.Value)
                {
                    if (fileHash == rightHash)
                    {
                        wasFound = true;
                        break;
                    }
                }
                // The first file without a matching checksum ends the check, so later files are
                // not hashed.
                if (!wasFound)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
