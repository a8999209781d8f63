/*
 * Reads one traffic light's settings from an XML element and writes them out as a binary record.
 * Load fills several parallel lists and a list of signal states from attributes and child
 * elements. Save then writes those lists in a fixed order, using uint counts and UTF-8 strings
 * with length prefixes. Load has to run before Save, because Save reads the nine change-state
 * entries by index and walks the connection lists in step with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;

namespace MapConverter
{
    /// <summary>
    /// Holds what Load parses from XML so that Save can write it out. Every list is filled by
    /// appending, and Save reads the lists back by position.
    /// </summary>
    public class TrafficLight : NavSerializable
    {
        /// <summary>
        /// One signal phase. FromRoads and ToRoads are filled in pairs, so FromRoads[j] and
        /// ToRoads[j] together form one permission. The internal lists pair up the same way.
        /// </summary>
        public class TLState
        {
            /// <summary>
            /// Parsed with the en-US culture, so a value such as "12.5" reads the same on any
            /// machine.
            /// </summary>
            public float duration;
            public List<int> FromRoads = new List<int>();
            public List<int> ToRoads = new List<int>();
            public List<int> FromRoadsInternal = new List<int>();
            public List<int> ToRoadsInternal = new List<int>();
            public List<int> PedestrianRoads = new List<int>();
        }

        /// <summary>
        /// The order here matches the order of the ProcessChangeStateParameter calls in Load.
        /// cspCount, which is 9, sets how many entries each change-state list holds.
        /// </summary>
        public enum eChangeStateParameter
        {
            cspRedProlongation = 0,
            cspRedYellow,
            cspYellow,
            cspGreenBlink,
            cspGreenAdditionalBlink,
            cspRedProlongationPedestrian,
            cspGreenReductionPedestrian,
            cspGreenBlinkPedestrian,
            cspRedBlinkPedestrian,

            cspCount
        }

        bool m_broken;
        bool m_isTurnpike;
        /// <summary>
        /// These four connection lists run in parallel, with index i in each describing the same
        /// connection element.
        /// </summary>
        List<string> m_connectionsGUIDs = new List<string>();
        List<int> m_connectionRoadIDs = new List<int>();
        List<bool> m_isPedestrianFlags = new List<bool>();
        List<int> m_graphicsTypes = new List<int>();
        List<int> m_graphicsDirs = new List<int>();
        /// <summary>
        /// Stays 0 on a new instance when the firstRoad element is absent.
        /// </summary>
        int m_firstRoadID;
        bool m_generatePedestrianLogic;
        /// <summary>
        /// Three parallel lists with one entry per change-state parameter, in enum order. After
        /// Load each holds nine entries.
        /// </summary>
        List<bool> m_changeStateSettingsNeeds = new List<bool>();
        List<bool> m_changeStateSettingsIsDefault = new List<bool>();
        List<float> m_changeStateSettingsTimes = new List<float>();
        string m_changeStatePattern;
        List<TLState> m_states = new List<TLState>();

        /// <summary>
        /// Appends exactly one entry to each of the three change-state lists, which keeps their
        /// indices aligned with eChangeStateParameter. A child with a time gives (true, false,
        /// time), for example &lt;yellow time="3.5"/&gt; gives (true, false, 3.5f). A child without
        /// a time gives (true, true, 0). A missing child gives (false, false, 0).
        /// </summary>
        void ProcessChangeStateParameter(XElement node, string strParamName)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            // SingleOrDefault returns null when there is no matching child and throws when there
            // is more than one.
            XElement nodeCSParameter = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == strParamName select (XElement)n).SingleOrDefault();
            if(nodeCSParameter != null)
            {
                m_changeStateSettingsNeeds.Add(true);
                XAttribute tattr = nodeCSParameter.Attribute("time");
                if(tattr != null)
                {
                    m_changeStateSettingsIsDefault.Add(false);
                    // The text is parsed as a double and then narrowed to float, which is the size
                    // Save writes.
                    m_changeStateSettingsTimes.Add((float)double.Parse(tattr.Value, ci));
                }
                else
                {
                    m_changeStateSettingsIsDefault.Add(true);
                    m_changeStateSettingsTimes.Add(0);
                }
            }
            else
            {
                m_changeStateSettingsNeeds.Add(false);
                m_changeStateSettingsIsDefault.Add(false);
                m_changeStateSettingsTimes.Add(0);
            }
        }

        /// <summary>
        /// Always returns true. Bad input shows up as an exception instead: a missing required
        /// attribute throws when .Value is read, and text that will not parse makes bool.Parse or
        /// int.Parse throw.
        /// </summary>
        public bool Load(XElement node)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            XAttribute tattr = node.Attribute("broken");
            // The broken attribute is required. bool.Parse accepts "true" or "false" in any letter
            // case.
            m_broken = bool.Parse(tattr.Value);
            m_isTurnpike = false;
            tattr = node.Attribute("isTurnpike");
            if (tattr != null)
            {
                m_isTurnpike = bool.Parse(tattr.Value);
            }
            XElement nodeFirstRoad = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "firstRoad" select (XElement)n).SingleOrDefault();
            if (nodeFirstRoad != null)
            {
                tattr = nodeFirstRoad.Attribute("id");
                m_firstRoadID = int.Parse(tattr.Value);
            }
            m_generatePedestrianLogic = false;
            XElement nodeGeneratePedestrianLogic = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "generatePedestrianLogic" select (XElement)n).SingleOrDefault();
            if (nodeGeneratePedestrianLogic != null)
            {
                tattr = nodeGeneratePedestrianLogic.Attribute("value");
                m_generatePedestrianLogic = bool.Parse(tattr.Value);
            }
            // The pattern defaults to "none". A numeric type such as "3" becomes "Default", and
            // any other text is kept as written.
            m_changeStatePattern = "none";
            XElement nodeStateChangePattern = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "stateChangePattern" select (XElement)n).SingleOrDefault();
            if (nodeStateChangePattern != null)
            {
                tattr = nodeStateChangePattern.Attribute("type");
                int tIntVal;
                if(int.TryParse(tattr.Value, out tIntVal))
                {
                    m_changeStatePattern = "Default";
                }
                else
                {
                    m_changeStatePattern = tattr.Value;
                }
            }

            // Both branches leave exactly nine entries in each change-state list, which Save
            // depends on. A present element with some children missing still gets the (false,
            // false, 0) entry for each absent child.
            XElement nodeStateChangeSettings = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "stateChangeSettings" select (XElement)n).SingleOrDefault();
            if (nodeStateChangeSettings != null)
            {
                ProcessChangeStateParameter(nodeStateChangeSettings, "redProlongation");
                ProcessChangeStateParameter(nodeStateChangeSettings, "redYellow");
                ProcessChangeStateParameter(nodeStateChangeSettings, "yellow");
                ProcessChangeStateParameter(nodeStateChangeSettings, "greenBlink");
                ProcessChangeStateParameter(nodeStateChangeSettings, "greenAdditionalBlink");
                ProcessChangeStateParameter(nodeStateChangeSettings, "redProlongationPedestrian");
                ProcessChangeStateParameter(nodeStateChangeSettings, "greenReductionPedestrian");
                ProcessChangeStateParameter(nodeStateChangeSettings, "greenBlinkPedestrian");
                ProcessChangeStateParameter(nodeStateChangeSettings, "redBlinkPedestrian");
            }
            else
            {
                for (int i = 0; i < (int)eChangeStateParameter.cspCount; i++)
                {
                    m_changeStateSettingsNeeds.Add(false);
                    m_changeStateSettingsIsDefault.Add(false);
                    m_changeStateSettingsTimes.Add(0);
                }
            }

            // The id and RoadPointId attributes are required. graphicsType and graphicsDir fall
            // back to 0 when absent, so all four connection lists grow together.
            XElement nodeGraphics = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "graphics" select (XElement)n).SingleOrDefault();
            if (nodeGraphics != null)
            {
                foreach (XElement nodeConnection in from n in nodeGraphics.Nodes() where n is XElement && ((XElement)n).Name == "connection" select (XElement)n)
                {
                    tattr = nodeConnection.Attribute("id");
                    m_connectionsGUIDs.Add(tattr.Value);
                    tattr = nodeConnection.Attribute("RoadPointId");
                    m_connectionRoadIDs.Add(int.Parse(tattr.Value));
                    tattr = nodeConnection.Attribute("graphicsType");
                    m_graphicsTypes.Add((tattr != null) ? int.Parse(tattr.Value) : 0);
                    tattr = nodeConnection.Attribute("graphicsDir");
                    m_graphicsDirs.Add((tattr != null) ? int.Parse(tattr.Value) : 0);
                }
            }
            // Each state requires a duration. A state without a logic child is still added, with
            // all its road lists empty.
            XElement nodeStates = (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "states" select (XElement)n).SingleOrDefault();
            if (nodeStates != null)
            {
                foreach (XElement nodeState in from n in nodeStates.Nodes() where n is XElement && ((XElement)n).Name == "state" select (XElement)n)
                {
                    TLState newState = new TLState();
                    tattr = nodeState.Attribute("duration");
                    newState.duration = (float)double.Parse(tattr.Value, ci);
                    XElement nodeStateLogic = (from n in nodeState.Nodes() where n is XElement && ((XElement)n).Name == "logic" select (XElement)n).SingleOrDefault();
                    if (nodeStateLogic != null)
                    {
                        // from and to are added together, so the two lists stay the same length.
                        foreach (XElement nodePermission in from n in nodeStateLogic.Nodes() where n is XElement && ((XElement)n).Name == "permission" select (XElement)n)
                        {
                            tattr = nodePermission.Attribute("from");
                            newState.FromRoads.Add(int.Parse(tattr.Value));
                            tattr = nodePermission.Attribute("to");
                            newState.ToRoads.Add(int.Parse(tattr.Value));
                        }
                        // Internal permissions are kept apart from ordinary ones and written as
                        // their own counted block in Save.
                        foreach (XElement nodePermission in from n in nodeStateLogic.Nodes() where n is XElement && ((XElement)n).Name == "permissionInternal" select (XElement)n)
                        {
                            tattr = nodePermission.Attribute("from");
                            newState.FromRoadsInternal.Add(int.Parse(tattr.Value));
                            tattr = nodePermission.Attribute("to");
                            newState.ToRoadsInternal.Add(int.Parse(tattr.Value));
                        }
                        foreach (XElement nodePedestrianPermission in from n in nodeStateLogic.Nodes() where n is XElement && ((XElement)n).Name == "permissionPedestrian" select (XElement)n)
                        {
                            tattr = nodePedestrianPermission.Attribute("road");
                            newState.PedestrianRoads.Add(int.Parse(tattr.Value));
                        }
                    }
                    m_states.Add(newState);
                }
            }
            return true;
        }

        /// <summary>
        /// Passing false turns off the byte-order mark, so GetBytes returns only the text's bytes.
        /// </summary>
        static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);
        /// <summary>
        /// The record is: broken, turnpike, first road id, pedestrian flag, pattern string, nine
        /// change-state entries, the connections, then the states. The order must match whatever
        /// reads the record.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            // Write(char) encodes the character with the writer's encoding. Under UTF-8, '1' and
            // '0' take one byte each.
            writer.Write(m_broken ? '1' : '0');
            writer.Write(m_isTurnpike ? '1' : '0');
            // The id is reinterpreted as unsigned, so -1 would be written as 0xFFFFFFFF.
            writer.Write((uint)m_firstRoadID);
            writer.Write(m_generatePedestrianLogic ? '1' : '0');
            // The prefix counts UTF-8 bytes, not characters. The default "none" is written as
            // length 4 followed by its four bytes.
            byte[] binPattern = m_utf8Encoding.GetBytes(m_changeStatePattern);
            writer.Write((uint)binPattern.Length);
            writer.Write(binPattern);
            // Each parameter is written as two flag characters followed by a 4-byte float. This
            // reads all nine indices, so the lists must have been filled by Load.
            for (int i = 0; i < (int)eChangeStateParameter.cspCount; i++)
            {
                writer.Write(m_changeStateSettingsNeeds[i] ? '1' : '0');
                writer.Write(m_changeStateSettingsIsDefault[i] ? '1' : '0');
                writer.Write(m_changeStateSettingsTimes[i]);
            }
            // The connection count comes from the id list alone, and the other three lists are
            // indexed with the same i.
            writer.Write((uint)m_connectionsGUIDs.Count);
            for (int i = 0; i < m_connectionsGUIDs.Count; i++)
            {
                // The length prefix is the UTF-8 byte count of the id.
                byte[] binGUID = m_utf8Encoding.GetBytes(m_connectionsGUIDs[i]);
                writer.Write((uint)binGUID.Length);
                writer.Write(binGUID);
                writer.Write((uint)m_connectionRoadIDs[i]);
                writer.Write((uint)m_graphicsTypes[i]);
                writer.Write((uint)m_graphicsDirs[i]);
            }
            // Each state is written as its duration followed by three counted blocks: permissions,
            // internal permissions and pedestrian roads.
            writer.Write((uint)m_states.Count);
            for (int i = 0; i < m_states.Count; i++)
            {
                writer.Write(m_states[i].duration);
                // The count is taken from FromRoads, and each pair writes the from id and then the
                // to id.
                writer.Write((uint)m_states[i].FromRoads.Count);
                for (int j = 0; j < m_states[i].FromRoads.Count; j++)
                {
                    writer.Write((uint)m_states[i].FromRoads[j]);
                    writer.Write((uint)m_states[i].ToRoads[j]);
                }
                writer.Write((uint)m_states[i].FromRoadsInternal.Count);
                for (int j = 0; j < m_states[i].FromRoadsInternal.Count; j++)
                {
                    writer.Write((uint)m_states[i].FromRoadsInternal[j]);
                    writer.Write((uint)m_states[i].ToRoadsInternal[j]);
                }
                // Pedestrian permissions write one road id per entry, with no pairing.
                writer.Write((uint)m_states[i].PedestrianRoads.Count);
                for (int j = 0; j < m_states[i].PedestrianRoads.Count; j++)
                {
                    writer.Write((uint)m_states[i].PedestrianRoads[j]);
                }
            }
        }
    }
}
