/*
 * Command-line driver that converts .map XML files into .bmap binary files placed beside them. The
 * constructor moves the working directory to the executable's folder and creates a per-run cache
 * folder. Run takes the given paths, or every .map under the levels folder when none are given,
 * and calls Convert on each. Convert parses the XML, retrying once after re-encoding from code
 * page 1251 to UTF-8, then hands the root to NavigationMap.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Resources;
using System.Reflection;

namespace MapConverter
{
    class Program
    {
        /// <summary>
        /// Empty until the first CACHE_FOLDER call fills it with a new GUID; being static, every
        /// later call reuses that same name.
        /// </summary>
        static string cacheFolderPostfix = "";
        /// <summary>
        /// Returns a relative path, so it resolves against the current directory, which the
        /// constructor sets before the first call.
        /// </summary>
        string CACHE_FOLDER()
        {
            if (cacheFolderPostfix == "")
            {
                cacheFolderPostfix = System.Guid.NewGuid().ToString();
            }
            return "MapconvCache_" + cacheFolderPostfix;
        }
        string LevelsDirectory;
        Program()
        {
            Console.BackgroundColor = ConsoleColor.Black;
            var execAssembly = Assembly.GetEntryAssembly();
            var execDir = Path.GetDirectoryName(execAssembly.Location);
            // Setting the directory first makes the cache folder and the levels path resolve
            // relative to the executable, not the caller.
            Directory.SetCurrentDirectory(execDir);
            if (!Directory.Exists(CACHE_FOLDER()))
            {
                Directory.CreateDirectory(CACHE_FOLDER());
            }
            // Two levels up from the executable, then export/levels; used only when no file names
            // are passed.
            LevelsDirectory = new DirectoryInfo("../../export/levels").FullName;
        }
        ~Program()
        {
            // Runs at finalization and deletes the cache folder together with every re-encoded
            // copy in it.
            if (Directory.Exists(CACHE_FOLDER()))
            {
                Directory.Delete(CACHE_FOLDER(), true);
            }
        }
        string EncodeToUtf8(string filename)
        {
            string cache_filename = Path.GetFileName(filename);
            cache_filename = CACHE_FOLDER() + "/" + cache_filename;
            // The source is read as code page 1251 and written as UTF-8 without a byte order mark.
            // The copy keeps the same file name inside the cache folder, so two inputs with the
            // same name overwrite one copy.
            var enc_src = Encoding.GetEncoding(1251);
            var enc = new System.Text.UTF8Encoding(false);
            // encode to UTF-8
            var reader = new StreamReader(filename, enc_src);
            string text = reader.ReadToEnd();
            reader.Close();
            var writer = new StreamWriter(cache_filename, false, enc);
            writer.Write(text);
            writer.Close();
            System.GC.Collect();
            return cache_filename;
        }
        bool Convert(string filename)
        {
            XElement root = null;
            try
            {
                // The first attempt lets XElement.Load work out the encoding; only if that throws
                // is the file re-encoded and retried.
                root = XElement.Load(filename);
            }
            catch (Exception ex)
            {
                try
                {
                    // try with UTF-8 encoding
                    string cache_filename = EncodeToUtf8(filename);
                    root = XElement.Load(cache_filename);
                }
                catch (Exception retryEx)
                {
                    Console.WriteLine(retryEx.Message);
                    return false;
                }
                // Reached only after the retry succeeded, so the first error is still printed
                // while the file counts as converted.
                Console.WriteLine(ex.Message);
            }
            
            try 
            {
                var map = new NavigationMap();
                map.Load(root);
                // The output sits beside the input with the extension replaced, so
                // levels/a/city.map gives levels/a/city.bmap; FileMode.Create overwrites an
                // existing file.
                var saveFilename = Path.GetDirectoryName(filename)
                    + "/" + Path.GetFileNameWithoutExtension(filename) + ".bmap";
                using (var writer = new BinaryWriter(File.Open(saveFilename, FileMode.Create)))
                {
                    map.Save(writer);
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(ex.Message);
                return false;
            }
             
            return true;
        }

        int Run(string[] args)
        {
            var filenames = args;
            if (filenames.Length == 0)
            {
                // No arguments means a recursive search of LevelsDirectory for .map files.
                filenames = Directory.GetFiles(LevelsDirectory, @"*.map", SearchOption.AllDirectories);
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(filenames.Length);
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" files to convert");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();

            bool hasError = false;
            foreach (var filename in filenames)
            {
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine(filename);
                Console.ForegroundColor = ConsoleColor.White;
                if (Convert(filename))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Ok");
                    Console.ForegroundColor = ConsoleColor.White;
                }
                else
                {
                    // A failing file does not stop the loop; it only marks the run as failed.
                    hasError = true;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Failed");
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }
            // Exit code is 1 if any file failed and 0 otherwise, including when there were no
            // files.
            return hasError ? 1 : 0;
        }

        static int Main(string[] args)
        {
            try
            {

                // Paths on the command line are taken from the caller's working directory, which
                // the constructor changes.
                args = Array.ConvertAll(args, Path.GetFullPath);
                var converter = new Program();
                return converter.Run(args);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(ex.Message);
                // Exceptions from the constructor or the folder scan end here.
                return 1;
            }
        }
    }
}
