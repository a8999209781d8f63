/*
 * End-to-end tests of db3converter.exe. Each test builds a tree under the temp folder with the
 * program, System.Data.SQLite and its config in bin/db3converter. MakeDatabase writes an _Entities
 * table under export/db, and MakeMesh writes empty mesh files under export/meshes. The program
 * writes .g, .pstatic and .p files under export/levels, keeping the database's subfolder.
 * ReadGraphics and the two physics readers turn each record of those files into one line of text,
 * and the tests compare those lines.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace db3converter.Tests
{
    /// <summary>
    /// Runs db3converter.exe as a process from bin/db3converter/ in a folder tree of its own, on
    /// databases that the tests write, and reads the level files back.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// A unit rotation with translation 5, 6, 7, which shows up as "5 6 7" in the physics
        /// records.
        /// </summary>
        private const string Identity = "1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 6, 7, 1";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "db3conv_" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            string programFolder = Path.Combine(m_root, "bin", "db3converter");
            Directory.CreateDirectory(programFolder);
            Directory.CreateDirectory(Path.Combine(m_root, "export", "db"));
            // The SQLite library and its config are copied so the program can load them from its
            // own folder.
            foreach (string name in new[] { "db3converter.exe", "System.Data.SQLite.dll", "System.Data.SQLite.dll.config" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(programFolder, name));
            }
        }

        /// <summary>
        /// Writes a database under export/db; each row is GUID, _Category, Transform, Graphics and
        /// Physics, null for NULL.
        /// </summary>
        private string MakeDatabase(string name, params string[][] rows)
        {
            string path = Path.Combine(m_root, "export", "db", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Opening the connection creates the database file if it doesn't exist yet.
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // The column order matches the order of the values in each row array.
                command.CommandText = "CREATE TABLE _Entities (GUID TEXT, _Category TEXT, Transform TEXT, Graphics TEXT, Physics TEXT)";
                command.ExecuteNonQuery();
                foreach (var row in rows)
                {
                    command = connection.CreateCommand();
                    command.CommandText = "INSERT INTO _Entities VALUES (@guid, @category, @transform, @graphics, @physics)";
                    string[] names = { "@guid", "@category", "@transform", "@graphics", "@physics" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        // The object cast lets ?? pick DBNull.Value for a null entry, so the
                        // column stores NULL.
                        command.Parameters.AddWithValue(names[i], (object)row[i] ?? DBNull.Value);
                    }
                    command.ExecuteNonQuery();
                }
            }
            return path;
        }

        private void MakeMesh(string name)
        {
            string path = Path.Combine(m_root, "export", "meshes", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
        }

        private int RunProgram(string arguments, out string output)
        {
            // No working directory is set, so every path the tests pass is absolute.
            var startInfo = new ProcessStartInfo("mono", Path.Combine(m_root, "bin", "db3converter", "db3converter.exe") + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            // These level files use a uint16 byte count for strings, not the uint32 that
            // MapConverter writes.
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
        }

        private static string ReadFloats(BinaryReader reader, int count)
        {
            var values = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // "0.####" keeps at most four decimals and drops trailing zeros: 0.70710677f
                // prints as "0.7071" and 1f prints as "1".
                values.Add(reader.ReadSingle().ToString("0.####", CultureInfo.InvariantCulture));
            }
            return string.Join(" ", values);
        }

        /// <summary>
        /// Reads a physics file, checking the version byte and that nothing follows; readRecord
        /// turns one record into a line.
        /// </summary>
        private string[] ReadLevel(string name, Func<BinaryReader, string> readRecord)
        {
            var lines = new List<string>();
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(m_root, "export", "levels", name))))
            {
                // After the version byte 4 and the record count, the final check proves the count
                // matches the file exactly.
                Assert.Equal(4, reader.ReadByte());
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    lines.Add(readRecord(reader));
                }
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Statics of a .g file, then its entities.
        /// </summary>
        private string[] ReadGraphics(string name)
        {
            var lines = new List<string>();
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(m_root, "export", "levels", name))))
            {
                Assert.Equal(4, reader.ReadByte());
                int statics = reader.ReadInt32();
                // A static record is a 64-byte transform, the graphics string and a type byte.
                for (int i = 0; i < statics; i++)
                {
                    reader.ReadBytes(16 * 4);
                    lines.Add(ReadString(reader) + " " + reader.ReadByte());
                }
                int entities = reader.ReadInt32();
                // An entity record adds the category string, the GUID string and an Int32 after
                // the type byte.
                for (int i = 0; i < entities; i++)
                {
                    reader.ReadBytes(16 * 4);
                    lines.Add(ReadString(reader) + " " + reader.ReadByte() + " " + ReadString(reader) + " " + ReadString(reader) + " " + reader.ReadInt32());
                }
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
            }
            return lines.ToArray();
        }

        private string[] ReadStaticPhysics(string name)
        {
            // A static physics record has a position, a 3x3 rotation written as 9 floats, the mesh
            // file name and the type byte.
            return ReadLevel(name, r => ReadFloats(r, 3) + " | " + ReadFloats(r, 9) + " | " + ReadString(r) + " " + r.ReadByte());
        }

        private string[] ReadEntityPhysics(string name)
        {
            // An entity physics record has a position, a quaternion as x y z w, the physics file
            // name, the type byte and an Int32.
            return ReadLevel(name, r => ReadFloats(r, 3) + " | " + ReadFloats(r, 4) + " | " + ReadString(r) + " " + r.ReadByte() + " " + r.ReadInt32());
        }

        [Fact]
        public void NoArgumentsConvertsEveryDatabaseUnderExportDb()
        {
            // moscow/cao.db3 produces moscow/cao.g, .pstatic and .p. _Environment rows become
            // statics, and the Bus row becomes an entity.
            MakeDatabase("moscow/cao.db3",
                new[] { "g1", "_Environment", Identity, "terrain_a", null },
                new[] { "g2", "Bus", Identity, "cars/bus", "bus.ini" });
            MakeDatabase("sao.db3", new[] { "g3", "_Environment", Identity, "locations/house", null });
            MakeMesh("terrain_a_c_0.hkx");
            MakeMesh("locations/house.hkx");
            string output;
            Assert.Equal(0, RunProgram("", out output));
            Assert.StartsWith("2 files to convert", output);
            Assert.Equal(new[] { "terrain_a 1", "cars/bus 8 Bus g2 0" }, ReadGraphics("moscow/cao.g"));
            // terrain_a has only the "_c_0" mesh, which is used with position 5 6 7, an identity
            // rotation and type 1.
            Assert.Equal(new[] { "5 6 7 | 1 0 0 0 1 0 0 0 1 | terrain_a_c_0.hkx 1" }, ReadStaticPhysics("moscow/cao.pstatic"));
            // The Bus entity gets an identity quaternion, its Physics file name, type 8 and a
            // trailing 0.
            Assert.Equal(new[] { "5 6 7 | 0 0 0 1 | bus.ini 8 0" }, ReadEntityPhysics("moscow/cao.p"));
            Assert.Equal(new[] { "locations/house 7" }, ReadGraphics("sao.g"));
            // Without -lightmap only the "_c_0" mesh counts.
            Assert.Empty(ReadStaticPhysics("sao.pstatic"));
        }

        [Fact]
        public void NamedDatabaseIsTheOnlyOneConverted()
        {
            string named = MakeDatabase("moscow/cao.db3", new[] { "g1", "_Environment", Identity, "tree", null });
            MakeDatabase("sao.db3", new[] { "g2", "_Environment", Identity, "tree", null });
            string output;
            Assert.Equal(0, RunProgram(named, out output));
            // The exact output: the count, an empty line, the database path, then "Ok".
            Assert.Equal("1 files to convert\n\n" + named + "\nOk\n", output);
            Assert.Equal(new[] { "tree 2" }, ReadGraphics("moscow/cao.g"));
            // The other database under export/db produces nothing.
            Assert.False(File.Exists(Path.Combine(m_root, "export", "levels", "sao.g")));
        }

        [Fact]
        public void LightmapDropsTerrainPhysicsAndPrefersThePlainMesh()
        {
            // terrain_a and house both have a plain mesh and a "_c_0" mesh. tree has only the
            // "_c_0" mesh.
            MakeDatabase("cao.db3",
                new[] { "g1", "_Environment", Identity, "terrain_a", null },
                new[] { "g2", "_Environment", Identity, "locations/house", null },
                new[] { "g3", "_Environment", Identity, "tree", null });
            MakeMesh("terrain_a.hkx");
            MakeMesh("terrain_a_c_0.hkx");
            MakeMesh("locations/house.hkx");
            MakeMesh("locations/house_c_0.hkx");
            MakeMesh("tree_c_0.hkx");
            string output;
            Assert.Equal(0, RunProgram("-lightmap", out output));
            // With -lightmap, terrain_a gets no static physics at all. house takes its plain mesh,
            // and tree falls back to its "_c_0" mesh.
            Assert.Equal(new[] { "locations/house.hkx 7", "tree_c_0.hkx 2" }, ReadStaticPhysics("cao.pstatic").Select(l => l.Split('|')[2].Trim()));
        }

        [Fact]
        public void BadDatabasesFailAndTheOthersGoOn()
        {
            // A Transform with 3 numbers instead of 16 fails this database with "Bad transform,
            // guid is bad1".
            MakeDatabase("a_bad.db3", new[] { "bad1", "Bus", "1, 0, 0", "cars/bus", null });
            string noTable = Path.Combine(m_root, "export", "db", "b_empty.db3");
            // Opening creates an empty database file with no _Entities table, so reading it fails
            // with an exception that names the table.
            new SQLiteConnection("Data Source=" + noTable).Open();
            MakeDatabase("c_good.db3", new[] { "g1", "_Environment", Identity, "tree", null });
            string output;
            // Two databases fail, so the exit code is 1, but c_good.db3 is still converted.
            Assert.Equal(1, RunProgram("", out output));
            Assert.Contains("Bad transform, guid is bad1\nFailed", output);
            Assert.Contains("EXCEPTION: ", output);
            Assert.Contains("_Entities", output);
            Assert.Contains("c_good.db3\nOk\n", output);
            Assert.Equal(new[] { "tree 2" }, ReadGraphics("c_good.g"));
        }

        [Fact]
        public void EntriesAreSortedByCategory()
        {
            MakeDatabase("cao.db3",
                new[] { "g1", "Car", Identity, "cars/a", "a.ini" },
                new[] { "g2", "Bus", Identity, "cars/bus", null },
                new[] { "g3", "TrafficLight", Identity, "pdd_objects/light", "light.ini" },
                new[] { "g4", "Camera", Identity, "camera", null },
                new[] { "g5", "EditorCamera", Identity, "camera", null },
                new[] { "g6", "Static", Identity, "house", null },
                new[] { null, "Bus", Identity, "cars/b", null },
                new[] { "g7", null, Identity, "cars/b", null },
                new[] { "g8", "Bus", null, "cars/b", null },
                new[] { "g9", "Bus", Identity, null, null },
                new[] { "g10", "Tram", Identity, "tram", "tram.ini" },
                new[] { "g11", "_Environment", Identity, "pdd_objects/sign", null });
            MakeMesh("pdd_objects/light_c_0.hkx");
            string output;
            Assert.Equal(0, RunProgram("", out output));
            // Only sign, Bus, TrafficLight and Tram survive. Car, Camera, EditorCamera and Static
            // rows are dropped, and so is any row with a NULL GUID, _Category, Transform or
            // Graphics. The trailing Int32 is 0 for Bus, -1 for TrafficLight and 1 for Tram.
            Assert.Equal(new[] { "pdd_objects/sign 6", "cars/bus 8 Bus g2 0", "pdd_objects/light 6 TrafficLight g3 -1", "tram 0 Tram g10 1" },
                ReadGraphics("cao.g"));
            // The traffic light's "_c_0" mesh becomes static physics with type 6. Its light.ini
            // appears in no physics record.
            Assert.Equal(new[] { "pdd_objects/light_c_0.hkx 6" }, ReadStaticPhysics("cao.pstatic").Select(l => l.Split('|')[2].Trim()));
            // A NULL Physics is written as an empty file name.
            Assert.Equal(new[] { "8 0", "tram.ini 0 1" }, ReadEntityPhysics("cao.p").Select(l => l.Split('|')[2].Trim()));
        }

        [Fact]
        public void ObjectTypesFollowTheOrderOfTheChecks()
        {
            // Each name contains the key of its own index and the key of the next one. The type
            // expected for each is index + 1, which shows the checks run terrain, tree, stolb,
            // barrier, bus_station, pdd_objects, locations, cars, and the first match wins.
            string[] graphics = { "terrain_tree", "Tree_stolb", "stolb_barrier", "barrier_bus_station", "bus_station_pdd_objects",
                                  "pdd_objects_locations", "locations_cars", "cars", "other" };
            MakeDatabase("cao.db3", graphics.Select((g, i) => new[] { "g" + i, "_Environment", Identity, g, null }).ToArray());
            string output;
            Assert.Equal(0, RunProgram("", out output));
            // "other" matches no check and gets 0. "Tree_stolb", with a capital T, still gets 2.
            Assert.Equal(graphics.Select((g, i) => g + " " + (i == 8 ? 0 : i + 1)), ReadGraphics("cao.g"));
        }

        [Fact]
        public void RotationQuaternionTakesTheBranchOfTheLargestTerm()
        {
            // g1 is a uniform scale of 2 with translation 1, 2, 3 and trace 6. g2 is a quarter
            // turn about z with trace 1. g3, g4 and g5 have trace -1, and their largest diagonal
            // term is m11, m22 and m33 in turn.
            MakeDatabase("cao.db3",
                new[] { "g1", "Bus", "2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 2, 0, 1, 2, 3, 1", "a", "" },
                new[] { "g2", "Bus", "0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1", "b", "" },
                new[] { "g3", "Bus", "1, 0, 0, 0, 0, -1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1", "c", "" },
                new[] { "g4", "Bus", "-1, 0, 0, 0, 0, 1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1", "d", "" },
                new[] { "g5", "Bus", "-1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1", "e", "" });
            string output;
            Assert.Equal(0, RunProgram("", out output));
            // Substring cuts off everything from the last " |", which is the file name part. g1
            // still gives the unit quaternion, and g2 gives sqrt(2)/2 ≈ 0.7071 in z and w.
            Assert.Equal(new[] { "1 2 3 | 0 0 0 1", "0 0 0 | 0 0 0.7071 0.7071", "0 0 0 | 1 0 0 0", "0 0 0 | 0 1 0 0", "0 0 0 | 0 0 1 0" },
                ReadEntityPhysics("cao.p").Select(l => l.Substring(0, l.LastIndexOf(" |"))));
        }
    }
}
