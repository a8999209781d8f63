/*
 * Unit tests of MapConverter's record types. Each one loads an XElement, writes it with Save, and
 * reads the fields back in the order they were written. This pins down the binary layout, the
 * defaults written for missing attributes, and the inputs that make Load return false. Saved
 * checks what Load returns, saves into a MemoryStream and rewinds it for reading. ReadString reads
 * a uint32 byte count followed by that many UTF-8 bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using MapConverter.Math;
using Xunit;

namespace MapConverter.Tests
{
    /// <summary>
    /// Loads elements that the tests build and reads back what Save writes.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// en-US gives '.' as the decimal separator, both for parsing matrices and for turning
        /// floats into the strings the tests compare.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// loaded is the result Load is expected to return. The stream is rewound to position 0 so
        /// reading starts at the first field Save wrote.
        /// </summary>
        private static BinaryReader Saved(NavSerializable item, string xml, bool loaded = true)
        {
            Assert.Equal(loaded, item.Load(XElement.Parse(xml)));
            var stream = new MemoryStream();
            item.Save(new BinaryWriter(stream));
            stream.Position = 0;
            return new BinaryReader(stream);
        }

        private static string ReadString(BinaryReader reader)
        {
            // The prefix counts bytes, not chars, and it is 32 bits wide.
            return Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()));
        }

        [Fact]
        public void MatrixParsesSixteenNumbersWithTheGivenCulture()
        {
            var matrix = new Matrix("1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13.5, -14, 15, 1", Culture);
            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13.5, -14, 15, 1 }, matrix.ToDoubleArray());
            Assert.Equal(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, Matrix.Identity.ToDoubleArray());
            // 15 numbers fail the count check before any number is parsed.
            Assert.Throws<FormatException>(() => new Matrix("1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0", Culture));
            // 16 pieces pass the count check, but "x" makes double.Parse throw FormatException.
            Assert.Throws<FormatException>(() => new Matrix("1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, x", Culture));
            // The split is on ", " with a space, so the de-DE "13,5" stays one piece. That leaves
            // 16 numbers, and the 13th (index 12) parses as 13.5.
            Assert.Equal(13.5, new Matrix("1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 13,5, 0, 0, 1", CultureInfo.GetCultureInfo("de-DE")).ToDoubleArray()[12]);
        }

        [Fact]
        public void RoadPointLaneKeysFollowLineCountsAndLaneOverrides()
        {
            // Two left lines, one right line, line width 3.5 and island width 0.25. Lane 1 is
            // overridden to width 4, and a Lane 5 of width 2 is added.
            var reader = Saved(new RoadPoint(),
                "<roadpoint id='3'><property name='transform' value='1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1'/>"
                + "<property name='leftlines' value='2'/><property name='rightlines' value='1'/>"
                + "<property name='linewidth' value='3.5'/><property name='islandwidth' value='0.25'/>"
                + "<Lane Number='1' LineWidth='4'/><Lane Number='5' LineWidth='2'/></roadpoint>");
            // The road point's id from the id attribute.
            Assert.Equal(3u, reader.ReadUInt32());
            // The 16 floats of the transform are skipped.
            reader.ReadBytes(16 * 4);
            // Four lanes: the two left lines, the one right line, and the extra Lane 5.
            Assert.Equal(4u, reader.ReadUInt32());
            var lanes = new string[4];
            for (int i = 0; i < 4; i++)
            {
                lanes[i] = reader.ReadInt32() + "=" + reader.ReadSingle().ToString(Culture);
            }
            // The left lines are keyed -1 and -2 and keep the default width 3.5. Right lane 1
            // takes its override of 4. Lane 5 is added even though it lies beyond rightlines.
            Assert.Equal(new[] { "-1=3.5", "-2=3.5", "1=4", "5=2" }, lanes);
            // The island width follows the lanes.
            Assert.Equal(0.25f, reader.ReadSingle());
            // A road point with no properties makes Load or Save throw NullReferenceException
            // instead of returning false.
            Assert.Throws<NullReferenceException>(() => Saved(new RoadPoint(), "<roadpoint id='3'/>"));
        }

        [Fact]
        public void SignsAndMarkingsKeepOnlyKnownTypes()
        {
            // An unknown Sign type or Line type makes Load return false.
            Assert.False(new Sign().Load(XElement.Parse("<Sign Type='Bogus'/>")));
            Assert.False(new Marking().Load(XElement.Parse("<Line Type='Wavy' Lane='1'/>")));

            var reader = Saved(new Sign(), "<Sign Type='Highway' FromDistance='5' From='0.5'/>");
            Assert.Equal("Highway", ReadString(reader));
            // Highway writes FromDistance 5 and From 0.5, then 110 and 40, which the XML doesn't
            // give.
            Assert.Equal(new[] { 5f, 0.5f, 110, 40 }, new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });
            reader = Saved(new Sign(), "<Sign Type='EndOfSettlement'/>");
            Assert.Equal("EndOfSettlement", ReadString(reader));
            // A missing FromDistance and From are each written as -1, followed by 90 for
            // EndOfSettlement.
            Assert.Equal(new[] { -1f, -1, 90 }, new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });
            reader = Saved(new Sign(), "<Sign Type='MaxSpeed' Speed='60'/>");
            Assert.Equal("MaxSpeed", ReadString(reader));
            // MaxSpeed writes its Speed attribute, 60, as the third float.
            Assert.Equal(new[] { -1f, -1, 60 }, new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });
            reader = Saved(new Sign(), "<Sign Type='STOP'/>");
            ReadString(reader);
            reader.ReadBytes(8);
            // STOP writes only its type and two floats, 8 bytes, and then the stream ends.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            reader = Saved(new Marking(), "<Line Type='Dashed' Lane='2' Right='false' From='0.5'/>");
            // Right='false' comes out as zero bytes on both sides of the lane number 2. The type
            // and the floats -1 and 0.5 follow, where -1 fills the missing FromDistance.
            Assert.Equal(0, reader.ReadByte());
            Assert.Equal(2, reader.ReadInt32());
            Assert.Equal(0, reader.ReadByte());
            Assert.Equal("Dashed", ReadString(reader));
            Assert.Equal(new[] { -1f, 0.5f }, new[] { reader.ReadSingle(), reader.ReadSingle() });
        }

        [Fact]
        public void IntersectionPttMaskAndDefaultTransform()
        {
            var reader = Saved(new Intersection(),
                "<intersection><connection id='7' MajorRoad='true' StopDistance='2.5'>"
                + "<LaneAllowedRoad LaneNum='1' RoadPointId='8'/>"
                + "<LaneAllowedRoad LaneNum='1' RoadPointId='9' Probability='0.5'><Ptt type='0'/><Ptt type='2'/></LaneAllowedRoad>"
                + "</connection></intersection>");
            // Without an Intersection attribute the name is "no name", and the identity transform
            // read next is used.
            Assert.Equal("no name", ReadString(reader));
            var transform = new float[16];
            for (int i = 0; i < 16; i++)
            {
                transform[i] = reader.ReadSingle();
            }
            Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, transform);
            Assert.Equal(1u, reader.ReadUInt32());
            Assert.Equal(7, reader.ReadInt32());
            // MajorRoad true gives byte 1, then StopDistance 2.5, a zero byte and -1.
            Assert.Equal(1, reader.ReadByte());
            Assert.Equal(2.5f, reader.ReadSingle());
            Assert.Equal(0, reader.ReadByte());
            Assert.Equal(-1f, reader.ReadSingle());
            // Connection 7, lane 1, then one bucket per mask.
            Assert.Equal(new uint[] { 1, 7, 1, 1, 2 }, new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() });
            // A lane with no Ptt elements goes under mask 0xFF, with road point 8 and -1 for the
            // missing Probability.
            Assert.Equal(0xFFu, reader.ReadUInt32());
            Assert.Equal(1u, reader.ReadUInt32());
            Assert.Equal(8, reader.ReadInt32());
            Assert.Equal(-1f, reader.ReadSingle());
            // Ptt types 0 and 2 set bits 0 and 2: 1 | 4 = 5. Road point 9 keeps its Probability of
            // 0.5.
            Assert.Equal(5u, reader.ReadUInt32());
            Assert.Equal(1u, reader.ReadUInt32());
            Assert.Equal(9, reader.ReadInt32());
            Assert.Equal(0.5f, reader.ReadSingle());
            // The Intersection attribute becomes the name, written as UTF-8.
            Assert.Equal("Площадь", ReadString(Saved(new Intersection(), "<intersection Intersection='Площадь'/>")));
        }

        [Fact]
        public void TrafficLightWithoutSettingsWritesPlaceholders()
        {
            // broken='false' with a pattern but no stateChangeSettings gives "00", 0, '0' and the
            // name "Default". After that come cspCount pairs of "00" and 0f, then two zero uints.
            var reader = Saved(new TrafficLight(), "<trafficlightNew broken='false'><stateChangePattern type='3'/></trafficlightNew>");
            Assert.Equal("00", new string(reader.ReadChars(2)));
            Assert.Equal(0u, reader.ReadUInt32());
            Assert.Equal('0', reader.ReadChar());
            Assert.Equal("Default", ReadString(reader));
            for (int i = 0; i < (int)TrafficLight.eChangeStateParameter.cspCount; i++)
            {
                Assert.Equal("00", new string(reader.ReadChars(2)));
                Assert.Equal(0f, reader.ReadSingle());
            }
            Assert.Equal(new uint[] { 0, 0 }, new[] { reader.ReadUInt32(), reader.ReadUInt32() });
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            reader = Saved(new TrafficLight(), "<trafficlightNew broken='true'><stateChangeSettings><yellow time='1.5'/><greenBlink/></stateChangeSettings>"
                + "<graphics><connection id='Юг' RoadPointId='2'/></graphics></trafficlightNew>");
            // broken='true' changes the first char to '1'. The 5 skipped bytes are the uint and
            // the char, and the name becomes "none".
            Assert.Equal("10", new string(reader.ReadChars(2)));
            reader.ReadBytes(5);
            Assert.Equal("none", ReadString(reader));
            var settings = new string[(int)TrafficLight.eChangeStateParameter.cspCount];
            for (int i = 0; i < settings.Length; i++)
            {
                settings[i] = new string(reader.ReadChars(2)) + reader.ReadSingle().ToString(Culture);
            }
            // There are nine parameters. The third, yellow with time 1.5, gives "10" and 1.5. The
            // fourth, greenBlink with no time, gives "11" and 0. All the others stay at "00" and
            // 0.
            Assert.Equal(new[] { "000", "000", "101.5", "110", "000", "000", "000", "000", "000" }, settings);
            Assert.Equal(1u, reader.ReadUInt32());
            // One graphics connection, whose id is written as a string.
            Assert.Equal("Юг", ReadString(reader));
        }

        [Fact]
        public void RingSettingsCodes()
        {
            var reader = Saved(new Ring(), "<ring><roads><roadpoint id='4'/><roadpoint id='-1'/></roads></ring>");
            // The road count is 2. Road point -1 is written as 0xFFFFFFFF, its 32-bit two's
            // complement. With no settings, four codes of 1 follow, then "01" and 15.
            Assert.Equal(new uint[] { 2, 4, 0xFFFFFFFF, 1, 1, 1, 1 }, new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() });
            Assert.Equal("01", new string(reader.ReadChars(2)));
            Assert.Equal(15f, reader.ReadSingle());

            reader = Saved(new Ring(), "<ring><settings><lanesAllowedRoadsGeneration ringMovement='heuristic' outMovement='none'/>"
                + "<routeChoice type='random'/><ringEntranceLaneChoice type='standard'/><fakeCrossZoneGeneration enabled='true'/>"
                + "<priorityRising enabled='false' time='7.5'/></settings></ring>");
            // There is no roads element, so the count is 0. The four codes become 2, 0, 0 and 0
            // for these settings, and the flags become "10" with fakeCrossZoneGeneration enabled
            // and priorityRising disabled. The time is 7.5.
            Assert.Equal(new uint[] { 0, 2, 0, 0, 0 }, new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() });
            Assert.Equal("10", new string(reader.ReadChars(2)));
            Assert.Equal(7.5f, reader.ReadSingle());
        }

        [Fact]
        public void StationAndStreetRecords()
        {
            var reader = Saved(new Station(), "<station roadpoint='-1'/>");
            // Station road point -1 is written as 0xFFFFFFFF, and it is the station's only field.
            Assert.Equal(0xFFFFFFFFu, reader.ReadUInt32());
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            reader = Saved(new Street(), "<street name='Straße' manuallyArranged='true'><roads><roadpoint id='3'/><roadpoint id='3'/></roads></street>");
            // "Straße" is 6 chars but 7 UTF-8 bytes, because ß takes two.
            Assert.Equal(7u, reader.ReadUInt32());
            Assert.Equal("Straße", Encoding.UTF8.GetString(reader.ReadBytes(7)));
            Assert.Equal('1', reader.ReadChar());
            // Both road ids are kept, duplicate included, after the count of 2.
            Assert.Equal(new uint[] { 2, 3, 3 }, new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() });
        }
    }
}
