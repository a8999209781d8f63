/*
 * Converts stations, streets and rings from XML elements into a binary stream. Each class fills
 * its private fields in Load from an XElement and writes them in Save to a BinaryWriter in a fixed
 * field order, so Load has to run before Save and the reader of the stream must expect the same
 * order. Street and Ring read their road ids from the same nested roads/roadpoint layout. Ring
 * also reads optional settings into a RingSettings instance whose field initializers act as
 * defaults for anything the XML leaves out. Each Load returns true or throws; bad input is not
 * reported through the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;


namespace MapConverter
{
    public class Station : NavSerializable
    {
        /// <summary>
        /// Expects the node to carry a roadpoint attribute holding one integer road id.
        /// </summary>
        public bool Load(XElement node)
        {
            XAttribute attr;

            // A missing roadpoint attribute makes attr null, so the next line throws. A value that
            // is not an integer, or is outside the int range, makes Int32.Parse throw.
            attr = node.Attribute(XName.Get("roadpoint"));
            m_roadID = Int32.Parse(attr.Value);
            
            return true;
        }

        public void Save(System.IO.BinaryWriter writer)
        {
            // The id is written as a 4-byte unsigned value. In the default unchecked context a
            // negative id wraps, so -1 is stored as 4294967295.
            writer.Write((UInt32)m_roadID);
        }

    //*******************************************************

    private int m_roadID;

    }
    
    public class Street : NavSerializable
    {
        /// <summary>
        /// Needs a name attribute. The manuallyArranged attribute and the roads child list are
        /// optional.
        /// </summary>
        public bool Load(XElement node)
        {
            XAttribute attr;
            
            attr = node.Attribute(XName.Get("name"));
            m_name = attr.Value;

            // Boolean.Parse accepts "true" or "false" in any letter case. When the attribute is
            // absent, the flag falls back to false instead of throwing.
            attr = node.Attribute(XName.Get("manuallyArranged"));
            m_isManuallyArranged = (attr != null ? Boolean.Parse(attr.Value) : false);

            XElement roads_element;
            // Only direct children named roads are matched. SingleOrDefault yields null when there
            // are none and throws when there are two or more, so at most one roads element is
            // allowed.
            IEnumerable<Object> roads = from n in node.Nodes()
                               where n is XElement && ((XElement)n).Name == XName.Get("roads")
                               select (XElement)n;
            roads_element = roads.SingleOrDefault() as XElement;
            if (roads_element != null)
            {
                IEnumerable<Object> roadpoints = from n in roads_element.Nodes()
                                                 where n is XElement && ((XElement)n).Name == XName.Get("roadpoint")
                                                 select (XElement)n;
                // Ids are appended in document order, and Save writes them back in that order.
                // Duplicates are kept.
                foreach (XElement roadpoint_element in roadpoints)
                {
                    attr = roadpoint_element.Attribute(XName.Get("id"));
                    m_roadIDs.Add(Int32.Parse(attr.Value));
                }
            }
            
            return true;
        }

        public void Save(System.IO.BinaryWriter writer)
        {
            // The length prefix counts UTF-8 bytes, not characters. For example, "Straße" has 6
            // characters but encodes to 7 bytes, so 7 is written before the bytes. GetBytes on
            // this encoder emits no byte-order mark.
            byte[] binName = m_utf8Encoding.GetBytes(m_name);
            writer.Write((UInt32)(binName.Length));
            writer.Write(binName);

            // The flag is written as a char, so its byte size follows the writer's encoding. With
            // the default UTF-8 writer it is the single byte for '1' or '0'.
            writer.Write(m_isManuallyArranged ? '1' : '0');

            // The count goes first so the reader knows how many 4-byte ids follow. A street with
            // no roads element writes 0 and nothing after it.
            writer.Write((UInt32)m_roadIDs.Count);
            for (int i = 0; i < m_roadIDs.Count; i++)
            {
                writer.Write((UInt32)m_roadIDs[i]);
            }
        }

    //*******************************************************

    private string m_name;
    private bool m_isManuallyArranged;
    private List<int> m_roadIDs = new List<int>();
    /// <summary>
    /// One static encoder is shared by every Street instance. Passing false means no byte-order
    /// mark.
    /// </summary>
    static private System.Text.UTF8Encoding m_utf8Encoding = new System.Text.UTF8Encoding(false);

    }

    public class Ring : NavSerializable
    {
        /// <summary>
        /// Holds the per-ring options. Each field initializer is the value used when the XML omits
        /// the matching setting, or names a value that none of the switch cases in Load recognise.
        /// </summary>
        public class RingSettings
        {
            /// <summary>
            /// Save writes the enum members of this class as their ordinal values: rctRandom is 0
            /// and rctProbsDecreasing is 1, and the other enums count from 0 the same way.
            /// Reordering or inserting members changes the binary format.
            /// </summary>
            public enum eRouteChoiceType
            {
                rctRandom,
                rctProbsDecreasing
            }

            public enum eLaneAllowedRoadsGenerationForRingMovementType
            {
                rmtNone,
                rmtByRecommendations,
                rmtHeuristic
            }

            public enum eLaneAllowedRoadsGenerationForOutMovementType
            {
                omtNone,
                omtByRules,
                omtHeuristic
            }

            public enum eRingEntranceLaneChoiceType
            {
                relStandard,
                relOnlyRightLane
            }

            public bool m_fakeCrossZoneGenerationEnabled = false;

            public eLaneAllowedRoadsGenerationForRingMovementType m_laneAllowedRoadsGenerationForRingMovementType = eLaneAllowedRoadsGenerationForRingMovementType.rmtByRecommendations;
            public eLaneAllowedRoadsGenerationForOutMovementType m_laneAllowedRoadsGenerationForOutMovementType = eLaneAllowedRoadsGenerationForOutMovementType.omtByRules;
            public eRouteChoiceType m_routeChoiceType = eRouteChoiceType.rctProbsDecreasing;
            public eRingEntranceLaneChoiceType m_ringEntranceLaneChoiceType = eRingEntranceLaneChoiceType.relOnlyRightLane;
            
            public bool m_priorityRisingEnabled = true;
            public float m_priorityRisingTime = 15.0f;
        }

        public bool Load(XElement node)
        {
            // A fixed en-US culture makes the time attribute parse with a dot as the decimal
            // separator whatever the machine's locale. For example, "12.5" reads as twelve and a
            // half.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            XElement roads_element;
            IEnumerable<Object> roads = from n in node.Nodes()
                                where n is XElement && ((XElement)n).Name == XName.Get("roads")
                                select (XElement)n;
            // Same single-roads rule as in Street: more than one direct roads child throws, and
            // none leaves the id list empty.
            roads_element = roads.SingleOrDefault() as XElement;
            if (roads_element != null)
            {
                IEnumerable<Object> roadpoints = from n in roads_element.Nodes()
                                              where n is XElement && ((XElement)n).Name == XName.Get("roadpoint")
                                              select (XElement)n;
                foreach (XElement roadpoint_element in roadpoints)
                {
                    XAttribute attr = roadpoint_element.Attribute(XName.Get("id"));
                    m_roadIDs.Add(Int32.Parse(attr.Value));
                }
            }

            XElement settings_element;
            IEnumerable<Object> settings = from n in node.Nodes()
                                     where n is XElement && ((XElement)n).Name == XName.Get("settings")
                                     select (XElement)n;
            settings_element = settings.SingleOrDefault() as XElement;
            // Every settings child is optional and looked up by SingleOrDefault, so duplicating
            // any of them throws.
            if (settings_element != null)
            {
                XElement laneAllowedRoadsGeneration_element;
                IEnumerable<Object> laneAllowedRoadsGeneration = from n in settings_element.Nodes()
                                                           where n is XElement && ((XElement)n).Name == XName.Get("lanesAllowedRoadsGeneration")
                                                           select (XElement)n;
                laneAllowedRoadsGeneration_element = laneAllowedRoadsGeneration.SingleOrDefault() as XElement;
                if (laneAllowedRoadsGeneration_element != null)
                {
                    // Once lanesAllowedRoadsGeneration is present, both ringMovement and
                    // outMovement must be present, or reading Value throws.
                    XAttribute ringMovement_attr = laneAllowedRoadsGeneration_element.Attribute(XName.Get("ringMovement"));
                    // Matching is case-sensitive. A value none of the cases match leaves the
                    // current default in place without error.
                    switch(ringMovement_attr.Value)
                    {
                        case "none": m_settings.m_laneAllowedRoadsGenerationForRingMovementType = RingSettings.eLaneAllowedRoadsGenerationForRingMovementType.rmtNone; break;
                        case "byRecommendations": m_settings.m_laneAllowedRoadsGenerationForRingMovementType = RingSettings.eLaneAllowedRoadsGenerationForRingMovementType.rmtByRecommendations; break;
                        case "heuristic": m_settings.m_laneAllowedRoadsGenerationForRingMovementType = RingSettings.eLaneAllowedRoadsGenerationForRingMovementType.rmtHeuristic; break;
                    }
                    XAttribute outMovement_attr = laneAllowedRoadsGeneration_element.Attribute(XName.Get("outMovement"));
                    switch (outMovement_attr.Value)
                    {
                        case "none": m_settings.m_laneAllowedRoadsGenerationForOutMovementType = RingSettings.eLaneAllowedRoadsGenerationForOutMovementType.omtNone; break;
                        case "byRules": m_settings.m_laneAllowedRoadsGenerationForOutMovementType = RingSettings.eLaneAllowedRoadsGenerationForOutMovementType.omtByRules; break;
                        case "heuristic": m_settings.m_laneAllowedRoadsGenerationForOutMovementType = RingSettings.eLaneAllowedRoadsGenerationForOutMovementType.omtHeuristic; break;
                    }
                }

                XElement routeChoice_element;
                IEnumerable<Object> routeChoice = from n in settings_element.Nodes()
                                            where n is XElement && ((XElement)n).Name == XName.Get("routeChoice")
                                            select (XElement)n;
                routeChoice_element = routeChoice.SingleOrDefault() as XElement;
                if (routeChoice_element != null)
                {
                    XAttribute type_attr = routeChoice_element.Attribute(XName.Get("type"));
                    // An unrecognised type keeps the default rctProbsDecreasing.
                    switch (type_attr.Value)
                    {
                        case "random": m_settings.m_routeChoiceType = RingSettings.eRouteChoiceType.rctRandom; break;
                        case "probsDecreasing": m_settings.m_routeChoiceType = RingSettings.eRouteChoiceType.rctProbsDecreasing; break;
                    }
                }

                XElement entranceLaneChoice_element;
                IEnumerable<Object> entranceLaneChoice = from n in settings_element.Nodes()
                                                   where n is XElement && ((XElement)n).Name == XName.Get("ringEntranceLaneChoice")
                                                   select (XElement)n;
                entranceLaneChoice_element = entranceLaneChoice.SingleOrDefault() as XElement;
                if (entranceLaneChoice_element != null)
                {
                    XAttribute type_attr = entranceLaneChoice_element.Attribute(XName.Get("type"));
                    // An unrecognised type keeps the default relOnlyRightLane.
                    switch (type_attr.Value)
                    {
                        case "standard": m_settings.m_ringEntranceLaneChoiceType = RingSettings.eRingEntranceLaneChoiceType.relStandard; break;
                        case "onlyRightLane": m_settings.m_ringEntranceLaneChoiceType = RingSettings.eRingEntranceLaneChoiceType.relOnlyRightLane; break;
                    }
                }
                
                XElement fakeCrossZoneGeneration_element;
                IEnumerable<Object> fakeCrossZoneGeneration = from n in settings_element.Nodes()
                                                       where n is XElement && ((XElement)n).Name == XName.Get("fakeCrossZoneGeneration")
                                                       select (XElement)n;
                fakeCrossZoneGeneration_element = fakeCrossZoneGeneration.SingleOrDefault() as XElement;
                if (fakeCrossZoneGeneration_element != null)
                {
                    XAttribute enabled_attr = fakeCrossZoneGeneration_element.Attribute(XName.Get("enabled"));
                    // The enabled attribute is required once the element exists, and it must parse
                    // as a boolean.
                    m_settings.m_fakeCrossZoneGenerationEnabled = Boolean.Parse(enabled_attr.Value);
                }

                XElement priorityRising_element;
                IEnumerable<Object> priorityRising = from n in settings_element.Nodes()
                                             where n is XElement && ((XElement)n).Name == XName.Get("priorityRising")
                                             select (XElement)n;
                priorityRising_element = priorityRising.SingleOrDefault() as XElement;
                if (priorityRising_element != null)
                {
                    // Both enabled and time must be present on priorityRising. Neither one is
                    // optional here.
                    XAttribute attr = priorityRising_element.Attribute(XName.Get("enabled"));
                    m_settings.m_priorityRisingEnabled = Boolean.Parse(attr.Value);
                    attr = priorityRising_element.Attribute(XName.Get("time"));
                    // The time is parsed as a double and narrowed to float, which can drop
                    // precision on long decimals.
                    m_settings.m_priorityRisingTime = (float)Double.Parse(attr.Value, ci);
                }
            }

            return true;
        }

        public void Save(System.IO.BinaryWriter writer)
        {
            // Layout: id count, the ids, four 4-byte enum ordinals, two char flags, then a 4-byte
            // float.
            writer.Write((UInt32)m_roadIDs.Count);
            for (int i = 0; i < m_roadIDs.Count; i++)
            {
                writer.Write((UInt32)m_roadIDs[i]);
            }

            // The four enums are written in a different order from the one Load reads them in.
            // This write order is what the stream format uses.
            writer.Write((UInt32)m_settings.m_laneAllowedRoadsGenerationForRingMovementType);
            writer.Write((UInt32)m_settings.m_laneAllowedRoadsGenerationForOutMovementType);
            writer.Write((UInt32)m_settings.m_routeChoiceType);
            writer.Write((UInt32)m_settings.m_ringEntranceLaneChoiceType);
            // As in Street, each flag is a single char whose size depends on the writer's
            // encoding.
            writer.Write(m_settings.m_fakeCrossZoneGenerationEnabled ? '1' : '0');
            writer.Write(m_settings.m_priorityRisingEnabled ? '1' : '0');
            // BinaryWriter writes the float as a 4-byte IEEE single, so 15.0 stays 15.0 in the
            // stream.
            writer.Write(m_settings.m_priorityRisingTime);
        }

    //*******************************************************

    private List<int> m_roadIDs = new List<int>();
    private RingSettings m_settings = new RingSettings();
    }
}
