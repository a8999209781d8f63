/*
 * Converts SQLite level databases (.db3) into binary level files. run picks the input files, and
 * convert sends each one through a fixed chain: readDatabase turns the _Entities table into
 * DBEntry records, sortEntries sorts them into four lists by category, and writeGData and
 * writePData serialize those lists into .g, .pstatic and .p files. The four lists are instance
 * fields rebuilt by sortEntries for each file, so sortEntries must run before either writer.
 * LightmapMode is set once from the arguments and changes which meshes addPStatic keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Windows.Media.Media3D;

namespace db3converter
{
    /// <summary>
    /// Each value is written as one byte in every output file, so the declaration order fixes the
    /// codes (Unknown 0, Terrain 1, … Car 8). Reordering the members changes what readers of the
    /// files see. getObjectType never returns Count.
    /// </summary>
    enum ObjectType
    {
        Unknown = 0,

        Terrain,
        Tree,
        Stolb,
        Barrier,
        BusStation,
        PDDObject,
        House,
        Car,

        Count
    }

    /// <summary>
    /// Graphics record for an _Environment entry. Transform is the 16-float array taken from the
    /// DBEntry; assigning it shares the array rather than copying it.
    /// </summary>
    class GStatic
    {
        public string Graphics;
        public ObjectType ObjectType;
        public float[] Transform;
    }

    /// <summary>
    /// nPEntityId matches the id of the PEntity created from the same entry, or is -1 when no
    /// PEntity exists, as for traffic lights.
    /// </summary>
    class GEntity : GStatic
    {
        public string EntityCategory;
        public string Guid;
        public int nPEntityId;
    }

    /// <summary>
    /// position holds Transform elements 12 to 14. matrix33 holds the upper-left 3x3 block row by
    /// row, leaving out each row's fourth element.
    /// </summary>
    class PStatic
    {
        public float[] matrix33;
        public string MeshFilename;
        public ObjectType ObjectType;
        public float[] position;
    }

    /// <summary>
    /// rotation holds a normalized quaternion in X, Y, Z, W order.
    /// </summary>
    class PEntity
    {
        public int id;
        public string IniFilename;
        public ObjectType ObjectType;
        public float[] position;
        public float[] rotation;
    }

    /// <summary>
    /// Physics defaults to an empty string so that writeString gets a value when the database
    /// column is NULL.
    /// </summary>
    class DBEntry
    {
        public string EntityCategory;
        public string Graphics;
        public string Guid;
        public string Physics = "";
        public float[] Transform = new float[16];
    }

    class Program
    {
        /// <summary>
        /// Written as the first byte of every .g, .p and .pstatic file.
        /// </summary>
        private const byte FileVersion = 4;

        private readonly string DbDirectory;
        private List<GEntity> GEntities;
        private List<GStatic> GStatics;
        private bool LightmapMode;
        private readonly string MeshesDirectory;
        private readonly string OutDirectory;
        private List<PEntity> PEntities;
        private List<PStatic> PStatics;

        /// <summary>
        /// The current directory is set to the executable's folder so the relative paths below
        /// resolve from there, not from wherever the tool was started. MeshesDirectory keeps its
        /// trailing slash because addPStatic appends names to it directly.
        /// </summary>
        private Program()
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            DbDirectory = new DirectoryInfo("../../export/db").FullName;
            OutDirectory = new DirectoryInfo("../../export/levels").FullName;
            MeshesDirectory = new DirectoryInfo("../../export/meshes/").FullName;
        }

        private void addGEntity(DBEntry dbentry, int nPEntityId)
        {
            GEntity ge = new GEntity
                         {
                             Graphics = dbentry.Graphics,
                             Transform = dbentry.Transform,
                             ObjectType = getObjectType(dbentry.Graphics),
                             EntityCategory = dbentry.EntityCategory,
                             Guid = dbentry.Guid,
                             nPEntityId = nPEntityId
                         };

            GEntities.Add(ge);
        }

        private void addGStatic(DBEntry dbentry)
        {
            GStatic gs = new GStatic
                         {
                             Graphics = dbentry.Graphics,
                             Transform = dbentry.Transform,
                             ObjectType = getObjectType(dbentry.Graphics)
                         };

            GStatics.Add(gs);
        }

        /// <summary>
        /// The transform is fed to Matrix3D in row order, so elements 12 to 14 become OffsetX/Y/Z.
        /// Those are the same elements addPStatic uses as its position.
        /// </summary>
        private void addPEntity(DBEntry dbentry, int nPEntityId)
        {
            PEntity pe = new PEntity
                         {
                             IniFilename = dbentry.Physics,
                             ObjectType = getObjectType(dbentry.Graphics),
                             id = nPEntityId
                         };

            var matrix =
                new Matrix3D(
                    dbentry.Transform[0],
                    dbentry.Transform[1],
                    dbentry.Transform[2],
                    dbentry.Transform[3],
                    dbentry.Transform[4],
                    dbentry.Transform[5],
                    dbentry.Transform[6],
                    dbentry.Transform[7],
                    dbentry.Transform[8],
                    dbentry.Transform[9],
                    dbentry.Transform[10],
                    dbentry.Transform[11],
                    dbentry.Transform[12],
                    dbentry.Transform[13],
                    dbentry.Transform[14],
                    dbentry.Transform[15]);

            pe.position = new[] {(float) matrix.OffsetX, (float) matrix.OffsetY, (float) matrix.OffsetZ};

            var quaternion = GetQuaternion(matrix);
            pe.rotation = new[] {(float) quaternion.X, (float) quaternion.Y, (float) quaternion.Z, (float) quaternion.W};

            PEntities.Add(pe);
        }

        /// <summary>
        /// In lightmap mode, entries whose Graphics contains the lowercase "terrain" are dropped;
        /// unlike getObjectType, this check is case-sensitive. The mesh name is normally Graphics +
        /// "_c_0.hkx". In lightmap mode a plain Graphics + ".hkx" takes its place when that file
        /// exists. Example: "trees/oak" gives "trees/oak_c_0.hkx". An entry is dropped silently if
        /// the chosen file is not in MeshesDirectory.
        /// </summary>
        private void addPStatic(DBEntry dbentry)
        {
            if (LightmapMode && dbentry.Graphics.IndexOf("terrain") != -1)
            {
                return;
            }

            string gr = dbentry.Graphics;
            string suffix = "_c_0";

            if (LightmapMode && File.Exists(MeshesDirectory + gr + ".hkx"))
            {
                suffix = "";
            }

            gr += suffix + ".hkx";
            
            if (!File.Exists(MeshesDirectory + gr))
            {
                return;
            }

            PStatic ps = new PStatic
                         {
                             MeshFilename = gr,
                             ObjectType = getObjectType(dbentry.Graphics),
                             position = new[] {dbentry.Transform[12], dbentry.Transform[13], dbentry.Transform[14]},
                             matrix33 = new float[]
                                        {
                                            dbentry.Transform[0], dbentry.Transform[1], dbentry.Transform[2],
                                            dbentry.Transform[4], dbentry.Transform[5], dbentry.Transform[6],
                                            dbentry.Transform[8], dbentry.Transform[9], dbentry.Transform[10]
                                        }
                         };

            PStatics.Add(ps);
        }

        /// <summary>
        /// Returns false if reading or writing fails. RelativeName is the part of the path after
        /// DbDirectory, so every input, including ones passed on the command line, must lie under
        /// DbDirectory. The subfolder layout is then repeated under OutDirectory.
        /// </summary>
        private bool convert(string Filename)
        {
            List<DBEntry> db = readDatabase(Filename);
            if (db == null)
            {
                return false;
            }

            sortEntries(db);
            string RelativeName = "/" + Filename.Substring(DbDirectory.Length);

            stripExtension(ref RelativeName);

            // Creates any missing nested output folders before the writers open their files.
            Directory.CreateDirectory(Directory.GetParent(OutDirectory + RelativeName).FullName);

            // Short-circuit: if the .g file fails, the .p and .pstatic files are not written.
            return writeGData(OutDirectory + RelativeName + ".g")
                   && writePData(OutDirectory + RelativeName + ".p");
        }

        /// <summary>
        /// Checks lowercase substrings in a fixed order, and the first match wins. Example:
        /// "cars/tree_truck" gives Tree, because "tree" is tested before "cars". A name matching
        /// none of them gives Unknown.
        /// </summary>
        private ObjectType getObjectType(string Filename)
        {
            string p = Filename.ToLower();

            if (p.IndexOf("terrain") != -1)
                return ObjectType.Terrain;

            if (p.IndexOf("tree") != -1)
                return ObjectType.Tree;

            if (p.IndexOf("stolb") != -1)
                return ObjectType.Stolb;

            if (p.IndexOf("barrier") != -1)
                return ObjectType.Barrier;

            if (p.IndexOf("bus_station") != -1)
                return ObjectType.BusStation;

            if (p.IndexOf("pdd_objects") != -1)
                return ObjectType.PDDObject;

            if (p.IndexOf("locations") != -1)
                return ObjectType.House;

            if (p.IndexOf("cars") != -1)
                return ObjectType.Car;

            return ObjectType.Unknown;
        }

        /// <summary>
        /// Builds an unscaled quaternion from the rotation part, using the branch for the largest
        /// of the trace and the diagonal terms, and leaves the scaling to Normalize. Example: the
        /// identity matrix has trace 3, giving (0, 0, 0, 4), which normalizes to (0, 0, 0, 1).
        /// </summary>
        private Quaternion GetQuaternion(Matrix3D m)
        {
            var q = new double[4];

            double trace = m.M11 + m.M22 + m.M33;
            if (trace > 0)
            {
                q[0] = m.M23 - m.M32;
                q[1] = m.M31 - m.M13;
                q[2] = m.M12 - m.M21;
                q[3] = trace + 1;
            }
            else if (m.M11 > m.M22 && m.M11 > m.M33)
            {
                q[0] = 1 + m.M11 - m.M22 - m.M33;
                q[1] = m.M21 + m.M12;
                q[2] = m.M31 + m.M13;
                q[3] = m.M23 - m.M32;
            }
            else if (m.M22 > m.M33)
            {
                q[0] = m.M21 + m.M12;
                q[1] = 1 + m.M22 - m.M11 - m.M33;
                q[2] = m.M32 + m.M23;
                q[3] = m.M31 - m.M13;
            }
            else
            {
                q[0] = m.M31 + m.M13;
                q[1] = m.M32 + m.M23;
                q[2] = 1 + m.M33 - m.M11 - m.M22;
                q[3] = m.M12 - m.M21;
            }

            var quaternion = new Quaternion(q[0], q[1], q[2], q[3]);
            quaternion.Normalize();
            return quaternion;
        }

        private static int Main(string[] args)
        {
            return new Program().run(args);
        }

        /// <summary>
        /// Returns null on any failure: the database fails to open, the query fails, any exception
        /// occurs, or a transform does not split into exactly 16 parts. A single bad row therefore
        /// fails the whole file. Rows with NULL in GUID, _Category, Transform or Graphics are
        /// skipped; only Physics may be NULL.
        /// </summary>
        private List<DBEntry> readDatabase(string Filename)
        {
            var result = new List<DBEntry>();
            DbConnection cnn = new SQLiteConnection();
            DbCommand cmd = null;
            DbDataReader rdr = null;

            try
            {
                cnn.ConnectionString = "Data Source=" + Filename;
                cnn.Open();

                cmd = cnn.CreateCommand();
                cmd.CommandText = "SELECT GUID, _Category, Transform, Graphics, Physics FROM _Entities";
                rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    if (rdr.IsDBNull(0) || rdr.IsDBNull(1) || rdr.IsDBNull(2) || rdr.IsDBNull(3))
                    {
                        continue;
                    }

                    var e = new DBEntry();
                    // The entry is added before its fields are filled. This is harmless, because
                    // any later failure discards the whole list.
                    result.Add(e);

                    e.Guid = rdr.GetString(0);
                    e.EntityCategory = rdr.GetString(1);
                    e.Graphics = rdr.GetString(3);

                    if (!rdr.IsDBNull(4))
                    {
                        e.Physics = rdr.GetString(4);
                    }

                    // The transform is stored as text split on ", " exactly, and it must give 16
                    // numbers. They are parsed with the invariant culture, so "." is the decimal
                    // point whatever the machine's locale.
                    string[] strings = rdr.GetString(2).Split(new[] {", "}, StringSplitOptions.None);
                    if (strings.Length != 16)
                    {
                        Console.WriteLine("Bad transform, guid is " + e.Guid);
                        // Returning from inside the try still runs the finally block, so the
                        // reader, the command and the connection are released.
                        return null;
                    }
                    for (int i = 0; i < 16; i++)
                    {
                        e.Transform[i] = float.Parse(strings[i], NumberFormatInfo.InvariantInfo);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("EXCEPTION: " + Ex.Message);
                return null;
            }
            finally
            {
                // The reader and command may still be null if the exception came before they were
                // created. They are disposed before the connection is closed.
                if (rdr != null)
                {
                    rdr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                cnn.Close();
            }

            return result;
        }

        /// <summary>
        /// "-lightmap" may appear anywhere among the arguments, and every other argument is taken
        /// as a .db3 path. With no paths, all .db3 files under DbDirectory are converted
        /// recursively. A failed file does not stop the loop. The exit code is 1 if any file failed
        /// and 0 otherwise.
        /// </summary>
        public int run(string[] args)
        {
            LightmapMode = args.Contains("-lightmap");
            var Files = Array.FindAll(args, s => s != "-lightmap");

            if (Files.Length == 0)
            {
                Files = Directory.GetFiles(DbDirectory, "*.db3", SearchOption.AllDirectories);
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(Files.Length);
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" files to convert");

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();

            bool hadErrors = false;

            foreach (string path in Files)
            {
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine(path);
                Console.ForegroundColor = ConsoleColor.White;

                if (convert(path))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Ok");
                    Console.ForegroundColor = ConsoleColor.White;
                }
                else
                {
                    hadErrors = true;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Failed");
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }

            return hadErrors ? 1 : 0;
        }

        /// <summary>
        /// Rebuilds all four lists so that nothing carries over from the previous file.
        /// </summary>
        private void sortEntries(List<DBEntry> entries)
        {
            GStatics = new List<GStatic>();
            GEntities = new List<GEntity>();
            PStatics = new List<PStatic>();
            PEntities = new List<PEntity>();

            // Ids count only entries that reach the default branch, starting at 0. Example:
            // categories Foo, TrafficLight, Bar give Foo id 0, the traffic light -1, and Bar id 1.
            int nPEntityId = 0;

            foreach (DBEntry entry in entries)
            {
                switch (entry.EntityCategory)
                {
                    // Environment pieces get both a graphics static and a physics static.
                    case "_Environment":
                        addGStatic(entry);
                        addPStatic(entry);
                        break;
                    case "Camera":
                    case "EditorCamera":
                    case "Static":
                    case "Car":
                        // skip those
                        break;
                    // Traffic lights get a graphics entity with no physics entity (id -1) and a
                    // static physics mesh.
                    case "TrafficLight":
                        addGEntity(entry, -1);
                        addPStatic(entry);
                        break;
                    // Any other category becomes a paired graphics and physics entity that share
                    // one id.
                    default:
                        addGEntity(entry, nPEntityId);
                        addPEntity(entry, nPEntityId);
                        ++nPEntityId;
                        break;
                }
            }
        }

        /// <summary>
        /// Cuts the text from the last dot onward, so "a/b.c.db3" becomes "a/b.c". Text with no dot
        /// is left unchanged.
        /// </summary>
        private void stripExtension(ref string Filename)
        {
            int dotPos = Filename.LastIndexOf('.');

            if (dotPos != -1)
            {
                Filename = Filename.Remove(dotPos);
            }
        }

        /// <summary>
        /// Layout: the version byte; an int32 static count; for each static, 16 floats, a string
        /// and a type byte; then an int32 entity count; for each entity, 16 floats, the graphics
        /// string, a type byte, the category string, the Guid string and an int32 id. BinaryWriter
        /// writes numbers little-endian. FileMode.Create overwrites any existing file.
        /// </summary>
        private bool writeGData(string Filename)
        {
            try
            {
                using (var file = new BinaryWriter(File.Open(Filename, FileMode.Create)))
                {
                    file.Write(FileVersion);

                    file.Write(GStatics.Count);
                    foreach (GStatic o in GStatics)
                    {
                        // transform
                        foreach (float value in o.Transform)
                        {
                            file.Write(value);
                        }

                        // filename
                        writeString(o.Graphics, file);

                        // obj type
                        file.Write((byte) o.ObjectType);
                    }

                    file.Write(GEntities.Count);
                    foreach (GEntity o in GEntities)
                    {
                        // transform
                        foreach (float value in o.Transform)
                        {
                            file.Write(value);
                        }

                        // filename
                        writeString(o.Graphics, file);

                        // obj type
                        file.Write((byte) o.ObjectType);

                        // EntityCategory
                        writeString(o.EntityCategory, file);

                        // Guid
                        writeString(o.Guid, file);

                        // PEntityId
                        file.Write(o.nPEntityId);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("EXCEPTION: " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes two files. The first is Filename + "static", so "level.p" produces
        /// "level.pstatic": the version byte, an int32 count, then for each static 3 position
        /// floats, 9 matrix floats, the mesh string and a type byte. The second is the .p file: the
        /// version byte, an int32 count, then for each entity 3 position floats, 4 rotation floats,
        /// the ini string, a type byte and the int32 id. If the first file fails, the second is not
        /// written.
        /// </summary>
        private bool writePData(string Filename)
        {
            try
            {
                using (var file = new BinaryWriter(File.Open(Filename + "static", FileMode.Create)))
                {
                    file.Write(FileVersion);

                    file.Write(PStatics.Count);
                    foreach (PStatic ph in PStatics)
                    {
                        // position
                        foreach (float value in ph.position)
                        {
                            file.Write(value);
                        }
                        // matrix 3x3
                        foreach (float value in ph.matrix33)
                        {
                            file.Write(value);
                        }
                        // mesh filename
                        writeString(ph.MeshFilename, file);
                        // obj type
                        file.Write((byte) ph.ObjectType);
                    }
                }

                using (var file = new BinaryWriter(File.Open(Filename, FileMode.Create)))
                {
                    file.Write(FileVersion);

                    file.Write(PEntities.Count);
                    foreach (PEntity pe in PEntities)
                    {
                        // position
                        foreach (float value in pe.position)
                        {
                            file.Write(value);
                        }
                        // rotation
                        foreach (float value in pe.rotation)
                        {
                            file.Write(value);
                        }
                        // Ini filename
                        writeString(pe.IniFilename, file);
                        // obj type
                        file.Write((byte) pe.ObjectType);
                        // entity id
                        file.Write(pe.id);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("EXCEPTION: " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses its own length prefix: the UTF-8 byte count as an unsigned 16-bit value, not
        /// BinaryWriter's variable-length prefix. Example: "oak" is written as 03 00 followed by 3
        /// bytes. Counting bytes rather than characters keeps non-ASCII names correct.
        /// </summary>
        private void writeString(string s, BinaryWriter file)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            file.Write((ushort) bytes.Length);
            file.Write(bytes);
        }
    }
}
