/*
 * Reads one intersection element of an XML map description into in-memory tables, then writes
 * those tables as a binary record. Load fills the private fields from attributes and child
 * elements, and Save writes the same fields in a fixed order, so Save gives only the default
 * values unless Load ran first. Values for each connection sit in five parallel lists indexed by
 * connection order. Lane rules, turn distributions and road directions are dictionaries keyed
 * first by the connection id. Nested types hold turn probabilities, markings and allowed-road
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Globalization;
using MapConverter.Math;

namespace MapConverter
{
    // Intersection data
    public class Intersection : NavSerializable
    {
        // Load XML data
        public bool Load(XElement node)
        {
            // The en-US culture makes the decimal parsing below expect "." as separator whatever
            // the machine's culture is; the int and bool parses do not pass it.
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US");

            // Name
            XAttribute attr = node.Attribute("Intersection");
            // Without the attribute the name stays "no name".
            if (attr != null)
                m_name = attr.Value;

            // Transform matrix
            XElement propNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "property")
                .Select(n => (XElement)n).SingleOrDefault();
            // SingleOrDefault throws if the node has more than one property child. Once the
            // element exists, its value attribute is required.
            if (propNode != null)
            {
                attr = propNode.Attribute("value");

                Transform = new Matrix(attr.Value, culture);
            }

            // CrossRoad id
            propNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "CrossRoad")
                .Select(n => (XElement)n).SingleOrDefault();
            if (propNode != null)
            {
                attr = propNode.Attribute("id");

                // Stays -1 when there is no CrossRoad element.
                CrossRoadId = int.Parse(attr.Value);
            }

            // Loading roads connections
            foreach (var connection in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "connection")
            .Select(n => (XElement)n))
            {
                attr = connection.Attribute("id");
                // The id attribute is required on every connection, and this id keys every
                // dictionary filled further down.
                int id = int.Parse(attr.Value);

                attr = connection.Attribute("MajorRoad");
                bool majorRoad = attr != null ? bool.Parse(attr.Value) : false;

                attr = connection.Attribute("StopDistance");
                // Parsed as double and narrowed to float; -1 marks an absent attribute, as for the
                // internal stop distance.
                float stopDistance = attr != null ? (float)double.Parse(attr.Value, culture) : -1;

                attr = connection.Attribute("StopSign");
                bool stopSign = attr != null ? bool.Parse(attr.Value) : false;

                attr = connection.Attribute("StopDistanceInternal");
                float stopDistanceInternal = attr != null ? (float)double.Parse(attr.Value, culture) : -1;

                // All five lists are appended together, so index i in each describes the same
                // connection; Save depends on their equal lengths.
                RoadPointIds.Add(id);
                RoadPriorities.Add(majorRoad ? (byte)1 : (byte)0);
                RoadStopDistances.Add(stopDistance);
                RoadStopSigns.Add(stopSign ? (byte)1 : (byte)0);
                RoadStopDistancesInternal.Add(stopDistanceInternal);

                foreach (var allowedRoad in connection.Nodes().Where(n => n is XElement && ((XElement)n).Name == "LaneAllowedRoad")
                    .Select(n => (XElement)n))
                {
                    attr = allowedRoad.Attribute("LaneNum");
                    int laneNum = int.Parse(attr.Value);

                    attr = allowedRoad.Attribute("RoadPointId");
                    int roadPtId = int.Parse(attr.Value);

                    float prob = -1;
                    attr = allowedRoad.Attribute("Probability");
                    if (attr != null)
                        prob = float.Parse(attr.Value, culture);

                    // Builds a bit set with one bit per Ptt type listed under this lane entry.
                    int mask = 0;
                    sAllowedRoad data = new sAllowedRoad(roadPtId, prob);
                    foreach (var type in allowedRoad.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Ptt")
                        .Select(n => (XElement)n).ToList())

                    {
                        attr = type.Attribute("type");
                        int roadType = int.Parse(attr.Value);


                        // For example, Ptt types 0 and 2 give 1 | 4 = 5.
                        mask |= 1 << roadType;
                    }
                    // When the entry lists no Ptt children, the mask becomes 0xFF, with the low
                    // eight bits set, instead of 0.
                    if (allowedRoad.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Ptt")
                        .Select(n => (XElement)n).ToList().Count == 0)
                        mask = 0xFF;

                    // Creates the nesting levels on demand: connection id, then lane number, then
                    // mask. Entries that share all three keys accumulate in one list.
                    if (!LaneAllowedRoadIds.ContainsKey(id))
                        LaneAllowedRoadIds.Add(id, new Dictionary<int, Dictionary<int, List<sAllowedRoad>>>());

                    if (!LaneAllowedRoadIds[id].ContainsKey(laneNum))
                        LaneAllowedRoadIds[id].Add(laneNum, new Dictionary<int, List<sAllowedRoad>>());

                    if (!LaneAllowedRoadIds[id][laneNum].ContainsKey(mask))
                        LaneAllowedRoadIds[id][laneNum].Add(mask, new List<sAllowedRoad>());

                    LaneAllowedRoadIds[id][laneNum][mask].Add(data);
                }


                foreach (var dirDist in connection.Nodes().Where(n => n is XElement && ((XElement)n).Name == "LaneDirsDistribution")
                    .Select(n => (XElement)n))
                {
                    attr = dirDist.Attribute("LaneNum");
                    int laneNum = int.Parse(attr.Value);

                    TurnDirsDistribution distribution = new TurnDirsDistribution();

                    attr = dirDist.Attribute("Left");
                    // Probs is indexed by the enum value, so Left goes to slot 0, Right to 1,
                    // Forward to 2 and Backward to 3. Absent attributes count as 0, and the values
                    // are not normalized.
                    distribution.Probs[(int)eDirection.dLeft] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Forward");
                    distribution.Probs[(int)eDirection.dForward] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Right");
                    distribution.Probs[(int)eDirection.dRight] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Backward");
                    distribution.Probs[(int)eDirection.dBackward] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    if (!LanesDirsDistributions.ContainsKey(id))
                        LanesDirsDistributions.Add(id, new Dictionary<int, TurnDirsDistribution>());

                    // Add throws if the same lane number appears twice for one connection id.
                    LanesDirsDistributions[id].Add(laneNum, distribution);
                }

                foreach (var dirDist in connection.Nodes().Where(n => n is XElement && ((XElement)n).Name == "RoadDirsDistribution")
                    .Select(n => (XElement)n))
                {
                    TurnDirsDistribution distribution = new TurnDirsDistribution();

                    attr = dirDist.Attribute("Left");
                    distribution.Probs[(int)eDirection.dLeft] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Forward");
                    distribution.Probs[(int)eDirection.dForward] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Right");
                    distribution.Probs[(int)eDirection.dRight] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    attr = dirDist.Attribute("Backward");
                    distribution.Probs[(int)eDirection.dBackward] = attr != null ? (float)double.Parse(attr.Value, culture) : 0;

                    // Only one road distribution per connection id is accepted; a second one
                    // throws.
                    RoadsDirsDistributions.Add(id, distribution);
                }

                foreach (var road in connection.Nodes().Where(n => n is XElement && ((XElement)n).Name == "RoadsDir")
                    .Select(n => (XElement)n))
                {
                    attr = road.Attribute("RoadPointId");
                    int ptID = int.Parse(attr.Value);

                    attr = road.Attribute("Dir");
                    string dir = attr.Value;

                    // This initial value is always replaced or the method throws; any string other
                    // than the four names is rejected.
                    eDirection direction = eDirection.dLeft;
                    if (dir == "Left")
                        direction = eDirection.dLeft;
                    else if (dir == "Forward")
                        direction = eDirection.dForward;
                    else if (dir == "Right")
                        direction = eDirection.dRight;
                    else if (dir == "Backward")
                        direction = eDirection.dBackward;
                    else
                        throw new Exception("Non-existent road direction in intersection");

                    if (!RoadsDirs.ContainsKey(id))
                        RoadsDirs.Add(id, new Dictionary<int, eDirection>());

                    // A repeated RoadPointId under the same connection id makes Add throw.
                    RoadsDirs[id].Add(ptID, direction);
                }
            }

            // Secondary intersection
            propNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "AdvantageOfOncomingMovement")
                .Select(n => (XElement)n).SingleOrDefault();
            if (propNode != null)
            {
                attr = propNode.Attribute("SecondaryInterID");

                // Stays -1 when the AdvantageOfOncomingMovement element is absent.
                SecondaryInterID = int.Parse(attr.Value);
            }

            // spline
            foreach (var intersectionPoints in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "intersectionPoints")
                .Select(n => (XElement)n))
            {
                IntersectionSpline spline = new IntersectionSpline();
                // Point parsing is handed to IntersectionSpline, and the splines keep their
                // document order.
                spline.Load(intersectionPoints);
                Splines.Add(spline);
            }

            // Markings
            XElement markingsNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Markings")
                .Select(n => (XElement)n).SingleOrDefault();
            if (markingsNode != null)
            {
                foreach (var markingNode in markingsNode.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Marking")
                    .Select(n => (XElement)n))
                {
                    attr = markingNode.Attribute("Type");
                    string markingType = attr.Value;
                    // Marking types not found in Marking.MARKINGS are dropped without an error.
                    if (Marking.MARKINGS.Contains(markingType))
                    {
                        IntersectionMarking ip = new IntersectionMarking();
                        ip.type = markingType;

                        attr = markingNode.Attribute("RoadPointIdFrom");
                        // uint.Parse rejects negative ids, while the lane shifts below may be
                        // negative.
                        ip.roadPointIdFrom = uint.Parse(attr.Value);

                        attr = markingNode.Attribute("RoadPointIdTo");
                        ip.roadPointIdTo = uint.Parse(attr.Value);

                        attr = markingNode.Attribute("RoadToLaneShift");
                        ip.roadToLaneShift = int.Parse(attr.Value);

                        attr = markingNode.Attribute("RoadFromLaneShift");
                        ip.roadFromLaneShift = int.Parse(attr.Value);

                        Markings.Add(ip);
                    }
                }
            }

            // Returns true whenever it finishes; malformed input ends the method with an
            // exception, not a false result.
            return true;
        }

        // Save binary
        public void Save(BinaryWriter writer)
        {
            // The length prefix counts bytes, not characters; the default "no name" gives 7.
            byte[] binName = m_utf8Encoding.GetBytes(m_name);
            writer.Write((uint)binName.Length);
            writer.Write(binName);

            // Transform
            double[] transform = Transform.ToDoubleArray();

            // Only the elements are written, with no count, so a reader must know the matrix size.
            // Each double is narrowed to float.
            for (int i = 0; i < transform.Length; i++)
                writer.Write((float)transform[i]);

            // RoadPointIds
            writer.Write((uint)RoadPointIds.Count);
            // Each connection record is an int id, a byte priority, a float stop distance, a byte
            // stop-sign flag and a float internal stop distance: 14 bytes.
            for (int i = 0; i < RoadPointIds.Count; i++)
            {
                writer.Write(RoadPointIds[i]);
                writer.Write(RoadPriorities[i]);
                writer.Write(RoadStopDistances[i]);
                writer.Write(RoadStopSigns[i]);
                writer.Write(RoadStopDistancesInternal[i]);
            }

            // Lane allowed road ids
            writer.Write((uint)LaneAllowedRoadIds.Count);
            // Entries follow dictionary enumeration order. Keys.ElementAt(i) and
            // Values.ElementAt(i) refer to the same entry because nothing changes the dictionary
            // during the loop.
            for (int i = 0; i < LaneAllowedRoadIds.Count; i++)
            {
                writer.Write((uint)LaneAllowedRoadIds.Keys.ElementAt(i));

                writer.Write((uint)LaneAllowedRoadIds.Values.ElementAt(i).Count);
                for (int j = 0; j < LaneAllowedRoadIds.Values.ElementAt(i).Count; j++)
                {
                    writer.Write((uint)LaneAllowedRoadIds.Values.ElementAt(i).Keys.ElementAt(j));

                    writer.Write((uint)LaneAllowedRoadIds.Values.ElementAt(i).Values.ElementAt(j).Count);
                    for (int l = 0; l < LaneAllowedRoadIds.Values.ElementAt(i).Values.ElementAt(j).Count; l++)
                    {
                        // The mask goes out as a uint, so the no-Ptt mask 0xFF is written as 255.
                        writer.Write((uint)LaneAllowedRoadIds.Values.ElementAt(i).Values.ElementAt(j).Keys.ElementAt(l));

                        List<sAllowedRoad> roadIds = LaneAllowedRoadIds.Values.ElementAt(i).Values.ElementAt(j).Values.ElementAt(l);
                        writer.Write((uint)roadIds.Count);
                        foreach (sAllowedRoad data in roadIds)
                        {
                            // Each entry is 8 bytes: the int target road point id and the float
                            // probability, which is -1 when the XML gave none.
                            writer.Write(data.roadNum);
                            writer.Write(data.prob);
                        }
                    }
                }
            }

            // CrossRoad
            writer.Write(CrossRoadId);

            // Lanes dirs distributions
            writer.Write((uint)LanesDirsDistributions.Count);
            for (int i = 0; i < LanesDirsDistributions.Count; i++)
            {
                writer.Write((uint)LanesDirsDistributions.Keys.ElementAt(i));

                writer.Write((uint)LanesDirsDistributions.Values.ElementAt(i).Count);
                for (int j = 0; j < LanesDirsDistributions.Values.ElementAt(i).Count; j++)
                {
                    writer.Write((uint)LanesDirsDistributions.Values.ElementAt(i).Keys.ElementAt(j));

                    TurnDirsDistribution dirDist = LanesDirsDistributions.Values.ElementAt(i).Values.ElementAt(j);
                    // Always four floats, in enum order Left, Right, Forward, Backward.
                    for (int l = 0; l < dirDist.Probs.Length; l++)
                        writer.Write(dirDist.Probs[l]);
                }
            }


            // Roads dirs distributions
            writer.Write((uint)RoadsDirsDistributions.Count);
            // Same per-direction layout as the lane distributions, with one distribution per
            // connection id and no lane level.
            for (int i = 0; i < RoadsDirsDistributions.Count; i++)
            {
                writer.Write((uint)RoadsDirsDistributions.Keys.ElementAt(i));

                TurnDirsDistribution dirDist = RoadsDirsDistributions.Values.ElementAt(i);
                for (int l = 0; l < dirDist.Probs.Length; l++)
                    writer.Write(dirDist.Probs[l]);
            }

            // Roads dirs
            writer.Write((uint)RoadsDirs.Count);
            for (int i = 0; i < RoadsDirs.Count; i++)
            {
                writer.Write((uint)RoadsDirs.Keys.ElementAt(i));

                writer.Write((uint)RoadsDirs.Values.ElementAt(i).Count);
                for (int j = 0; j < RoadsDirs.Values.ElementAt(i).Count; j++)
                {
                    writer.Write((uint)RoadsDirs.Values.ElementAt(i).Keys.ElementAt(j));
                    // The direction goes out as its enum value: Left 0, Right 1, Forward 2,
                    // Backward 3.
                    writer.Write((uint)RoadsDirs.Values.ElementAt(i).Values.ElementAt(j));
                }
            }

            // SecondaryInterID
            writer.Write(SecondaryInterID);

            // Intersection spline
            writer.Write((uint)Splines.Count);
            foreach (var spline in Splines)
                spline.Save(writer);

            // Markings
            writer.Write((uint)Markings.Count);
            foreach (var marking in Markings)
            {
                // The from id comes before the to id, and the from lane shift before the to lane
                // shift, so a reader must follow this order and not the order of the struct
                // fields.
                writer.Write(marking.roadPointIdFrom);
                writer.Write(marking.roadPointIdTo);
                writer.Write(marking.roadFromLaneShift);
                writer.Write(marking.roadToLaneShift);

                // The type string is length-prefixed UTF-8, like the name.
                byte[] bytes = m_utf8Encoding.GetBytes(marking.type);
                writer.Write((uint)bytes.Length);
                writer.Write(bytes);
            }
        }

        public class TurnDirsDistribution
        {
            /// <summary>
            /// dCount is the fifth enum member, with value 4, so the array has one slot per real
            /// direction.
            /// </summary>
            public float[] Probs = new float[(int)eDirection.dCount];
        }

        /// <summary>
        /// Load sets the fields one by one on a default instance; Save writes the ids and shifts as
        /// raw values and the type as a UTF-8 string.
        /// </summary>
        public struct IntersectionMarking
        {
            public string type;
            public uint roadPointIdFrom;
            public uint roadPointIdTo;
            public int roadToLaneShift;// If a marking is on a road (DS_TL_MARKER)
            public int roadFromLaneShift;  // If a marking is on a road (DS_TL_MARKER)

            /// <summary>
            /// Copies all five arguments; note that the to shift comes before the from shift in the
            /// parameter list.
            /// </summary>
            public IntersectionMarking(string _type, uint _from, uint _to, int _roadToLaneShift, int _roadFromLaneShift)
            {
                type = _type;
                roadPointIdFrom = _from;
                roadPointIdTo = _to;
                roadToLaneShift = _roadToLaneShift;
                roadFromLaneShift = _roadFromLaneShift;
            }
        }

        /// <summary>
        /// Pairs a target road point id with its probability; Load stores -1 when no Probability
        /// attribute is given.
        /// </summary>
        private struct sAllowedRoad
        {
            public int roadNum;
            public float prob;

            public sAllowedRoad(int _roadNum, float _prob)
            {
                roadNum = _roadNum;
                prob = _prob;
            }
        }

        // Data
        private string m_name = "no name";
        /// <summary>
        /// Starts as the identity matrix and keeps it when the XML has no property element.
        /// </summary>
        private Matrix Transform = Matrix.Identity;
        private List<int> RoadPointIds = new List<int>();
        private List<byte> RoadPriorities = new List<byte>();
        private List<float> RoadStopDistances = new List<float>();
        private List<byte> RoadStopSigns = new List<byte>();
        private int CrossRoadId = -1;
        private List<float> RoadStopDistancesInternal = new List<float>();
        private List<IntersectionSpline> Splines = new List<IntersectionSpline>();
        private List<IntersectionMarking> Markings = new List<IntersectionMarking>();
        /// <summary>
        /// Keys are the connection id, then the lane number, then the Ptt type mask; each list
        /// holds the allowed target roads for that combination.
        /// </summary>
        private Dictionary<int, Dictionary<int, Dictionary<int, List<sAllowedRoad>>>> LaneAllowedRoadIds =
            new Dictionary<int, Dictionary<int, Dictionary<int, List<sAllowedRoad>>>>();
        /// <summary>
        /// Keys are the connection id, then the lane number.
        /// </summary>
        private Dictionary<int, Dictionary<int, TurnDirsDistribution>> LanesDirsDistributions =
            new Dictionary<int, Dictionary<int, TurnDirsDistribution>>();
        private Dictionary<int, TurnDirsDistribution> RoadsDirsDistributions =
            new Dictionary<int, TurnDirsDistribution>();
        /// <summary>
        /// Keys are the connection id, then the target RoadPointId; the value is the turn
        /// direction.
        /// </summary>
        private Dictionary<int, Dictionary<int, eDirection>> RoadsDirs =
            new Dictionary<int, Dictionary<int, eDirection>>();
        private int SecondaryInterID = -1;

        /// <summary>
        /// The member order sets the numeric values used both as Probs indexes and in the binary
        /// output; dCount only sizes arrays.
        /// </summary>
        public enum eDirection {dLeft, dRight, dForward, dBackward, dCount};

        /// <summary>
        /// Passing false means no byte order mark is offered; GetBytes in Save returns only the
        /// encoded characters.
        /// </summary>
        private static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);
    };
}
