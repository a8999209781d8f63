/*
 * End-to-end tests that run MapConverter.exe under mono with the root of a temp folder tree as the
 * working directory. MakeTree puts the program at bin/MapConverter and creates export/levels. Each
 * test writes one or more .map files, runs the program, checks the exit code and the console
 * output, and then opens the .bmap files that were written. AssertRoad reads the start of a .bmap
 * that holds one road with one road point and checks its name, its point id and the last row of
 * its transform.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace MapConverter.Tests
{
    /// <summary>
    /// Runs MapConverter.exe as a process from bin/MapConverter/ in a folder tree of its own, on
    /// maps that the tests write, and reads the .bmap files back.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The last row is 10.5, 20, 30, 1. In the Matrix layout that puts the translation at
        /// 12..14, which AssertRoad reads back.
        /// </summary>
        private const string Transform = "1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 10.5, 20, 30, 1";

        private static string GoodMap(string roadName)
        {
            // One road named roadName holding road point 7 with a transform property only.
            // roadName is pasted into the attribute as it is, so it must not contain a quote, '<'
            // or '&'.
            return "<map shifted=\"true\"><roads><road Road=\"" + roadName + "\"><roadpoint id=\"7\">"
                + "<property name=\"transform\" value=\"" + Transform + "\"/></roadpoint></road></roads></map>";
        }

        private static string MakeTree()
        {
            string root = Path.Combine(Path.GetTempPath(), "mapconv_" + Guid.NewGuid().ToString("N"));
            // The program's copy goes two levels below root. export/levels is made next to bin,
            // because the no-argument test expects maps to be found there.
            string programFolder = Path.Combine(root, "bin", "MapConverter");
            Directory.CreateDirectory(programFolder);
            Directory.CreateDirectory(Path.Combine(root, "export", "levels"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapConverter.exe"), Path.Combine(programFolder, "MapConverter.exe"));
            return root;
        }

        private static int RunProgram(string root, string arguments, out string output)
        {
            // The exe is given by full path. The working directory is root, so a relative map path
            // given as an argument resolves from root.
            var startInfo = new ProcessStartInfo("mono", Path.Combine(root, "bin", "MapConverter", "MapConverter.exe") + " " + arguments)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read fully before WaitForExit, so the child can't stall on a full
                // stdout pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void AssertRoad(string bmap, string roadName)
        {
            using (var reader = new BinaryReader(File.OpenRead(bmap)))
            {
                // The first three fields are one byte and two single-byte chars. A BinaryReader
                // built without an encoding reads chars as UTF-8.
                Assert.Equal(87, reader.ReadByte());
                Assert.Equal('1', reader.ReadChar());
                Assert.Equal('0', reader.ReadChar());
                Assert.Equal(1u, reader.ReadUInt32());
                // The length is in UTF-8 bytes, not chars: "Проба" has 5 chars and a length of 10.
                Assert.Equal((uint)Encoding.UTF8.GetByteCount(roadName), reader.ReadUInt32());
                Assert.Equal(roadName, Encoding.UTF8.GetString(reader.ReadBytes(Encoding.UTF8.GetByteCount(roadName))));
                // Density flag, density, congestion, burst flags, traffic types, spline type,
                // flags and seven side uints.
                reader.ReadBytes(4 + 4 + 4 + 1 + 1 + 4 + 4 + 4 + 7 * 4);
                // One road point, with id 7 as GoodMap sets it.
                Assert.Equal(1u, reader.ReadUInt32());
                Assert.Equal(7u, reader.ReadUInt32());
                var transform = new float[16];
                for (int i = 0; i < 16; i++)
                {
                    transform[i] = reader.ReadSingle();
                }
                // Only the last row is compared. 10.5, 20, 30 and 1 are all exact as floats, so
                // plain equality holds.
                Assert.Equal(new float[] { 10.5f, 20, 30, 1 }, new[] { transform[12], transform[13], transform[14], transform[15] });
            }
        }

        [Fact]
        public void NamedMapIsWrittenBesideItself()
        {
            string root = MakeTree();
            string folder = Path.Combine(root, "maps");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "test.map"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + GoodMap("Main"));
            string output;
            // A relative path is taken from the working directory.
            Assert.Equal(0, RunProgram(root, Path.Combine("maps", "test.map"), out output));
            // The output begins with the number of maps that will be converted.
            Assert.StartsWith("1 files to convert", output);
            // The program prints each map's full path, here root/maps/test.map resolved from the
            // relative argument, then "Ok" on the next line.
            Assert.Contains(Path.Combine(folder, "test.map") + "\nOk", output);
            // The .bmap is written next to the map, with the same name and only the extension
            // changed.
            AssertRoad(Path.Combine(folder, "test.bmap"), "Main");
        }

        [Fact]
        public void NoArgumentsConvertsEveryMapUnderExportLevels()
        {
            string root = MakeTree();
            // One map sits in a subfolder and one directly under export/levels. Both are found, so
            // the search goes into subfolders.
            string folder = Path.Combine(root, "export", "levels", "city");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.map"), GoodMap("A"));
            File.WriteAllText(Path.Combine(root, "export", "levels", "b.map"), GoodMap("B"));
            string output;
            Assert.Equal(0, RunProgram(root, "", out output));
            Assert.StartsWith("2 files to convert", output);
            AssertRoad(Path.Combine(folder, "a.bmap"), "A");
            AssertRoad(Path.Combine(root, "export", "levels", "b.bmap"), "B");
        }

        [Fact]
        public void Windows1251MapIsReadAgainAsUtf8()
        {
            string root = MakeTree();
            string map = Path.Combine(root, "export", "levels", "cyr.map");
            // The map is written in code page 1251. The test expects an "Invalid character"
            // message, then a successful conversion in which the road name comes out in UTF-8 as
            // "Проба".
            File.WriteAllBytes(map, Encoding.GetEncoding(1251).GetBytes(GoodMap("Проба")));
            string output;
            Assert.Equal(0, RunProgram(root, map, out output));
            Assert.Contains("Invalid character", output);
            Assert.EndsWith("Ok\n", output);
            AssertRoad(Path.ChangeExtension(map, ".bmap"), "Проба");
        }

        [Fact]
        public void BadMapFailsAndTheOthersGoOn()
        {
            string root = MakeTree();
            string levels = Path.Combine(root, "export", "levels");
            // An intersection whose RoadsDir points at road point 2 with Dir "Up", in a map that
            // has no roads.
            File.WriteAllText(Path.Combine(levels, "bad.map"),
                "<map><intersections><intersection><connection id=\"1\"><RoadsDir RoadPointId=\"2\" Dir=\"Up\"/></connection></intersection></intersections></map>");
            File.WriteAllText(Path.Combine(levels, "good.map"), GoodMap("Good"));
            // Not XML at all, so the retry as UTF-8 fails too.
            File.WriteAllText(Path.Combine(levels, "broken.map"), "<map><roads>");
            string output;
            // The three maps are passed in this order. One failure makes the exit code 1, yet
            // good.map is still converted.
            Assert.Equal(1, RunProgram(root, Path.Combine(levels, "broken.map") + " " + Path.Combine(levels, "bad.map") + " " + Path.Combine(levels, "good.map"), out output));
            Assert.Contains("The following elements are not closed: roads, map. Line 1, position 13.\nFailed", output);
            Assert.Contains("Non-existent road direction in intersection\nFailed", output);
            AssertRoad(Path.Combine(levels, "good.bmap"), "Good");
        }
    }
}
