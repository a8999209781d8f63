/*
 * Converts one road from an XML map description into a binary record. Load reads the attributes
 * and child elements of a road element into private fields and lists. Each road point, sign,
 * marking, parking place, roughness and pocket is read by its own type's Load. Save then writes
 * those fields in a fixed order through a BinaryWriter, with each list prefixed by its count as a
 * uint and each item written by its own Save. Load must run before Save for anything but the
 * defaults to be written, and the write order, not the XML order, defines the binary layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Globalization;

namespace MapConverter
{
    /// <summary>
    /// The fields default so that a road with no attributes or children still saves: name "no
    /// name", CatmullRom spline, all flags false, maxDensity -1, congestion 1 and empty lists.
    /// </summary>
    public class Road:NavSerializable
    {
        /// <summary>
        /// The implicit values Generic=0 and CatmullRom=1 are what Save writes as a uint.
        /// </summary>
        public enum eSplineType { Generic, CatmullRom }
        public enum eRoadType { Unknown=0, CatmullRom=1 }
        private string m_name = "no name";
        private eSplineType m_splineType = Road.eSplineType.CatmullRom;
        private List<int> m_possibleTrafficTypes = new List<int>();
        private List<RoadPoint> m_roadPoints = new List<RoadPoint>();
        private List<Sign> m_signsRight = new List<Sign>();
        private List<Sign> m_signsLeft = new List<Sign>();
        private List<Marking> m_markings = new List<Marking>();
        private List<ParkingPlace> m_parkingPlaces = new List<ParkingPlace>();
        private List<Roughness> m_roughnesses = new List<Roughness>();
        private List<Pocket> m_Pockets = new List<Pocket>(); 
        private bool m_isYardRoad = false;
        private bool m_isAnyWayMovement = false;
        private bool m_isUseMaxDensity = false;
        /// <summary>
        /// Stays -1 unless a maxDensity attribute is read, and Save writes it even when
        /// m_isUseMaxDensity is false.
        /// </summary>
        private float m_maxDensity = -1f;
        private float m_congestion = 1f;
        /// <summary>
        /// Kept separate from m_isBurstModeIn so the output can tell a missing burstModeIn
        /// attribute (both false) from an explicit false (set true, in false).
        /// </summary>
        private bool m_isBurstModeSet=false;
        private bool m_isBurstModeIn=false;
        private bool m_hasRoadsideRight=false;
        private bool m_hasRoadsideLeft=false;
        private bool m_hasPavementRight=false;
        private bool m_hasPavementLeft=false;
        private bool m_isDirtRoad=false;
        private bool m_isCountryRoad=false;
        /// <summary>
        /// Holds only the Number of lanes whose IsTram is true; other lanes leave no trace.
        /// </summary>
        private List<int> m_tramLanes=new List<int>();
        bool m_isPocketRoad = false;

        /// <summary>
        /// Collects the Sign children of node, keeping a sign only when its Load returns true.
        /// Other element names and non-element nodes such as text or comments are skipped, and a
        /// node without signs gives an empty list.
        /// </summary>
        private List<Sign> LoadSigns(XElement node)
        {
            List<Sign> result = new List<Sign>();
            Sign sign;
            foreach (XElement signNode in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Sign").Select(n => (XElement)n))
            {
                sign = new Sign();
                if (sign.Load(signNode))
                    result.Add(sign);
            }
            return result;
        }
        /// <summary>
        /// Fills this road from node and always returns true, so bad input shows up as exceptions
        /// instead. bool.Parse throws FormatException on anything but true or false in any letter
        /// case, so "1" fails. int.Parse and double.Parse throw on unparsable numbers. An absent
        /// required attribute throws NullReferenceException when its Value is read. SingleOrDefault
        /// throws InvalidOperationException when a singular child such as TrafficGeneration appears
        /// twice.
        /// </summary>
        public bool Load(XElement node)
        {
            // A fixed culture makes decimals like "0.75" parse with a dot whatever the machine's
            // regional settings are; under a comma-decimal culture they would read differently or
            // fail.
            CultureInfo cl = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            //attributos
            //Splinetype
            XAttribute attribute = node.Attribute("SplineType");
            string splineType = attribute != null ? attribute.Value : "CatmullRom";
            // Only the exact string "Generic" selects Generic; a missing attribute, "generic" or
            // any other value falls to CatmullRom.
            if (splineType == "Generic")
            {
                this.m_splineType = eSplineType.Generic;
            }
            else
            {
                this.m_splineType = eSplineType.CatmullRom;
            }
            //name
            attribute = node.Attribute("Road");
            if (attribute != null)
                this.m_name = attribute.Value;
            // Checked after Road, so when both attributes exist the PedestrianRoad value wins;
            // with neither, the name is left as it was, which is "no name" on a fresh instance.
            attribute = node.Attribute("PedestrianRoad");
            if (attribute != null)
                this.m_name = attribute.Value;
            //is yard road
            attribute = node.Attribute("YardRoad");
            if (attribute != null)
            {
                this.m_isYardRoad = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_isYardRoad = false;
            }
            //is anyway
            attribute = node.Attribute("AnyWayMovement");
            if (attribute != null)
            {
                this.m_isAnyWayMovement = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_isAnyWayMovement = false;
            }
            //has roadside right
            attribute = node.Attribute("HasRoadsideRight");
            if (attribute != null)
            {
                this.m_hasRoadsideRight = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_hasRoadsideRight = false;
            }
            //has roadside left
            attribute = node.Attribute("HasRoadsideLeft");
            if (attribute != null)
            {
                this.m_hasRoadsideLeft = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_hasRoadsideLeft = false;
            }
            //has pavement right
            attribute = node.Attribute("HasPavementRight");
            if (attribute != null)
            {
                this.m_hasPavementRight = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_hasPavementRight = false;
            }
            //has pavement left
            attribute = node.Attribute("HasPavementLeft");
            if (attribute != null)
            {
                this.m_hasPavementLeft = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_hasPavementLeft = false;
            }
            //dirtroad
            attribute = node.Attribute("DirtRoad");
            if (attribute != null)
            {
                this.m_isDirtRoad = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_isDirtRoad = false;
            }
            //country road
            attribute = node.Attribute("CountryRoad");
            if (attribute != null)
            {
                this.m_isCountryRoad = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_isCountryRoad = false;
            }
            attribute = node.Attribute("IsPocketRoad");
            if (attribute != null)
            {
                this.m_isPocketRoad = bool.Parse(attribute.Value);
            }
            else
            {
                this.m_isPocketRoad = false;
            }
            //load traffic generation
            XElement trafficGenerationNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "TrafficGeneration").Select(n => (XElement)n).SingleOrDefault();
            if (trafficGenerationNode != null)
            {
                attribute = trafficGenerationNode.Attribute("maxDensity");
                if (attribute != null)
                {
                    m_isUseMaxDensity = true;
                    m_maxDensity = (float)double.Parse(attribute.Value, cl);
                }
                // Read after maxDensity, so congestion cancels the max-density mode: with
                // maxDensity="0.5" and congestion="2", Save writes flag 0, density 0.5 and
                // congestion 2.
                attribute = trafficGenerationNode.Attribute("congestion");
                if (attribute != null)
                {
                    m_isUseMaxDensity = false;
                    m_congestion = (float)double.Parse(attribute.Value, cl);
                }
                attribute = trafficGenerationNode.Attribute("burstModeIn");
                if (attribute != null)
                {
                    m_isBurstModeSet = true;
                    m_isBurstModeIn = bool.Parse(attribute.Value);
                }
            }
            //load possible traffic types
            foreach (XElement possibleTrafficNode in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "PossibleTrafficType").Select(n => (XElement)n))
            {
                // Each PossibleTrafficType must carry a value attribute holding an integer.
                // Duplicates are kept, and entries append to whatever the list already holds.
                attribute = possibleTrafficNode.Attribute("value");
                this.m_possibleTrafficTypes.Add(int.Parse(attribute.Value));
            }

            RoadPoint roadPoint;
            // Road points are added without checking any result. Signs, markings, parking places,
            // roughnesses and pockets, by contrast, are kept only when their Load returns true.
            foreach (XElement pointNode in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "roadpoint").Select(n => (XElement)n))
            {
                roadPoint = new RoadPoint();
                roadPoint.Load(pointNode);
                m_roadPoints.Add(roadPoint);
            }
            XElement signsLeftNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "SignsLeft").Select(n => (XElement)n).SingleOrDefault();
            // Assignment replaces the sign lists outright while the other lists append, so a
            // second Load on one instance accumulates points and markings but not signs.
            if (signsLeftNode != null)
                m_signsLeft = LoadSigns(signsLeftNode);
            XElement signsRightNode= node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "SignsRight").Select(n => (XElement)n).SingleOrDefault();
            if (signsRightNode != null)
                m_signsRight = LoadSigns(signsRightNode);
            // The container element is named Marking and its items are named Line.
            XElement markingsNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Marking").Select(n => (XElement)n).SingleOrDefault();
            if (markingsNode != null)
            {
                Marking marking;
                foreach (XElement markingNode in markingsNode.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Line").Select(n => (XElement)n))
                {
                    marking = new Marking();
                    if(marking.Load(markingNode))
                        m_markings.Add(marking);
                }
            }
            XElement lanePropertiesNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "LaneProperties").Select(n => (XElement)n).SingleOrDefault();
            if (lanePropertiesNode != null)
            {
                int lane;
                bool isTram;
                // Each Lane needs both Number and IsTram; a lane number listed twice as a tram
                // lane is stored twice.
                foreach (XElement laneNode in lanePropertiesNode.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Lane").Select(n => (XElement)n))
                {
                    attribute = laneNode.Attribute("Number");
                    lane = int.Parse(attribute.Value);
                    attribute = laneNode.Attribute("IsTram");
                    isTram = bool.Parse(attribute.Value);
                    if(isTram)
                        m_tramLanes.Add(lane);
                }
            }
            //load parkingplaces
            XElement parkingPlacesNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "ParkingPlaces").Select(n => (XElement)n).SingleOrDefault();
            if (parkingPlacesNode != null)
            {
                ParkingPlace parkingPlace;
                foreach (XElement parkingplaceNode in parkingPlacesNode.Nodes().Where(n => n is XElement && ((XElement)n).Name == "parkingplace").Select(n => (XElement)n))
                {
                    parkingPlace = new ParkingPlace();
                    if (parkingPlace.Load(parkingplaceNode))
                        m_parkingPlaces.Add(parkingPlace);
                }
            }
            //load roughnesses
            XElement roughnessesNode = node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Roughnesses").Select(n => (XElement)n).SingleOrDefault();
            if (roughnessesNode != null)
            {
                Roughness roughness;
                foreach (XElement roughnessNode in roughnessesNode.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Roughness").Select(n => (XElement)n))
                {
                    roughness = new Roughness();
                    if (roughness.Load(roughnessNode))
                        m_roughnesses.Add(roughness);
                }
            }
            // Pocket elements sit directly under the road node with no wrapping container, unlike
            // parking places and roughnesses.
            Pocket pocket;
            foreach (XElement pocketNode in node.Nodes().Where(n => n is XElement && ((XElement)n).Name == "Pocket").Select(n => (XElement)n))
            {
                pocket = new Pocket();
                if (pocket.Load(pocketNode))
                {
                    m_Pockets.Add(pocket);
                }
            }
            
            return true;
        }
        /// <summary>
        /// Shared by every Road and constructed without a byte-order mark.
        /// </summary>
        static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);
        /// <summary>
        /// Writes the record through BinaryWriter, which is little-endian. The order is: name,
        /// density and congestion, burst bytes, traffic types, spline type, flags, seven
        /// per-feature uints, then counted lists of points, pockets, left signs, right signs,
        /// markings, parking places, roughnesses and tram lane numbers. A reader must consume the
        /// same order and widths.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            // The prefix is the UTF-8 byte count of the name; "Straße" writes 7.
            byte[] binName = m_utf8Encoding.GetBytes(m_name);
            writer.Write((uint)binName.Length);
            writer.Write(binName);

            // The int overload is chosen here, so this flag takes four bytes, while the burst
            // flags below take one byte each.
            writer.Write(m_isUseMaxDensity ? 1 : 0);
            writer.Write(m_maxDensity);
            writer.Write(m_congestion);

            writer.Write((byte)(m_isBurstModeSet ? 1 : 0));
            writer.Write((byte)(m_isBurstModeIn ? 1 : 0));

            // The count comes first so a reader knows how many ints follow; an empty list writes
            // just 0.
            writer.Write((uint)m_possibleTrafficTypes.Count);
            for (int i = 0; i < m_possibleTrafficTypes.Count; i++)
                writer.Write(m_possibleTrafficTypes[i]);

            //RoadType
            writer.Write((uint)this.m_splineType);

            // Only yard road and any-way movement are packed as bits 0 and 1, so a yard road
            // allowing any-way movement writes 3. The remaining booleans each get a full uint.
            uint flags = 0;
            if (m_isYardRoad)
                flags += 0x1;
            if (m_isAnyWayMovement)
                flags+= 0x2;
            writer.Write(flags);
            writer.Write((uint)(m_hasRoadsideRight?1:0));
            writer.Write((uint)(m_hasRoadsideLeft?1:0));
            writer.Write((uint)(m_hasPavementRight?1:0));
            writer.Write((uint)(m_hasPavementLeft?1:0));
            writer.Write((uint)(m_isDirtRoad ? 1 : 0));
            writer.Write((uint)(m_isCountryRoad ? 1 : 0));
            writer.Write((uint)(m_isPocketRoad ? 1 : 0));

            writer.Write((uint)m_roadPoints.Count);
            for (int i = 0; i < m_roadPoints.Count; i++)
                m_roadPoints[i].Save(writer);

            // Pockets follow the points directly even though they are loaded last; this position
            // is part of the layout.
            writer.Write((uint)(m_Pockets.Count));
            for(int i=0;i<m_Pockets.Count;i++)
                m_Pockets[i].Save(writer);

            //left signs
            writer.Write((uint)m_signsLeft.Count);
            for (int i = 0; i < m_signsLeft.Count; i++)
                m_signsLeft[i].Save(writer);

            //right signs
            writer.Write((uint)m_signsRight.Count);
            for (int i = 0; i < m_signsRight.Count; i++)
                m_signsRight[i].Save(writer);

            //markings	
            writer.Write((uint)m_markings.Count);
            for (int i = 0; i < m_markings.Count; i++)
                m_markings[i].Save(writer);

            //parking places
            writer.Write((uint)m_parkingPlaces.Count);
            for (int i = 0; i < m_parkingPlaces.Count; i++)
                m_parkingPlaces[i].Save(writer);

            //roughnesses
            writer.Write((uint)m_roughnesses.Count);
            for (int i = 0; i < m_roughnesses.Count; i++)
                m_roughnesses[i].Save(writer);

            //save lane properties
            writer.Write((uint)m_tramLanes.Count);
            for (int i = 0; i < m_tramLanes.Count; i++)
                writer.Write(m_tramLanes[i]);

        }
    }
}
