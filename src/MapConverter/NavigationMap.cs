/*
 * Turns one navigation map XML element into a flat binary record. Load reads two flag attributes,
 * then fills six lists from child container elements, handing each item element to its own type's
 * Load. Save then writes a version byte and the two flags, followed by a count and the items for
 * each list, in list order. Save is meant to follow Load, and the section order in Save fixes the
 * byte layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MapConverter
{
    public class NavigationMap : NavSerializable
    {
        /// <summary>
        /// Written first by Save as a single byte, ahead of everything else in the output.
        /// </summary>
        private const byte FORMAT_VERSION = 87;

        // Shifted - shifted map, "баранку" меняем местами с лежащими посередине прямыми
        private bool m_shifted;

        // Leftside - все дороги левосторонние
        private bool m_leftside;

        /// <summary>
        /// Returns true whenever it finishes; bad input surfaces as an exception instead. For
        /// example, a flag attribute that bool.Parse rejects, or two containers with the same name,
        /// which makes SingleOrDefault throw. Lists are appended to, not cleared, so a second call
        /// on the same instance adds to what the first loaded.
        /// </summary>
        public bool Load(XElement node)
        {
            // Attributes
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US"); // de-DE, en-US

            XAttribute smap_attrib = node.Attribute("shifted");
            // bool.Parse accepts "true" or "false" in any letter case; other text such as "1"
            // throws FormatException.
            m_shifted = smap_attrib == null ? false : bool.Parse(smap_attrib.Value); // когда прописано "checked", этот атрибут отсутствует

            XAttribute leftside_attrib = node.Attribute("leftside");
            m_leftside = leftside_attrib == null ? false : bool.Parse(leftside_attrib.Value);

            // Roads
            XElement roads_node = node.Nodes().
               Where(n => n is XElement && ((XElement)n).Name == "roads").
               Select(n => (XElement)n).SingleOrDefault();

            // A missing roads container leaves the list empty, which Save writes as a zero count.
            if (roads_node != null)
            {
                // Only direct children named road are taken, in document order; other elements,
                // text and comments are skipped by the is-XElement filter.
                foreach (XElement road_node in roads_node.Nodes().
                    Where(n => n is XElement && ((XElement)n).Name == "road").
                    Select(n => (XElement)n))
                {
                    var road = new Road();
                    // The return value of Road.Load is ignored, so only an exception from it stops
                    // loading.
                    road.Load(road_node);
                    m_roads.Add(road);
                }
            }

            // Intersections
            XElement intersections_node = node.Nodes().
               Where(n => n is XElement && ((XElement)n).Name == "intersections").
               Select(n => (XElement)n).SingleOrDefault();

            if (intersections_node != null)
            {
                foreach (XElement intersection_node in intersections_node.Nodes().
                    Where(n => n is XElement && ((XElement)n).Name == "intersection").
                    Select(n => (XElement)n))
                {
                    var intersection = new Intersection();
                    intersection.Load(intersection_node);
                    m_intersections.Add(intersection);
                }
            }

            // Rings
            XElement rings_node = node.Nodes().
               Where(n => n is XElement && ((XElement)n).Name == "rings").
               Select(n => (XElement)n).SingleOrDefault();

            if (rings_node != null)
            {
                foreach (XElement ring_node in rings_node.Nodes().
                    Where(n => n is XElement && ((XElement)n).Name == "ring").
                    Select(n => (XElement)n))
                {
                    var ring = new Ring();
                    ring.Load(ring_node);
                    m_rings.Add(ring);
                }
            }

            // Streets
            XElement streets_node = node.Nodes().
               Where(n => n is XElement && ((XElement)n).Name == "streets").
               Select(n => (XElement)n).SingleOrDefault();

            if (streets_node != null)
            {
                foreach (XElement street_node in streets_node.Nodes().
                    Where(n => n is XElement && ((XElement)n).Name == "street").
                    Select(n => (XElement)n))
                {
                    var street = new Street();
                    street.Load(street_node);
                    m_streets.Add(street);
                }
            }

            // Railroad stations
            XElement stations_node = node.Nodes().
               Where(n => n is XElement && ((XElement)n).Name == "stations").
               Select(n => (XElement)n).SingleOrDefault();

            if (stations_node != null)
            {
                foreach (XElement station_node in stations_node.Nodes().
                    Where(n => n is XElement && ((XElement)n).Name == "station").
                    Select(n => (XElement)n))
                {
                    var station = new Station();
                    station.Load(station_node);
                    m_stations.Add(station);
                }
            }

            // TrafficLights
            XElement trafficLightGroup_node = node.Nodes().
                Where(n => n is XElement && ((XElement)n).Name == "trafficsigns").
                Select(n => (XElement)n).SingleOrDefault();

            // Traffic lights sit two levels down, under trafficsigns and then trafficlights; if
            // either level is missing, no lights are loaded.
            if (trafficLightGroup_node != null)
            {
                XElement trafficLights_node = trafficLightGroup_node.Nodes().
                Where(n => n is XElement && ((XElement)n).Name == "trafficlights").
                Select(n => (XElement)n).SingleOrDefault();

                if (trafficLights_node != null)
                {
                    // Only elements named exactly trafficlightNew are read; any other kind of
                    // child under trafficlights is skipped.
                    foreach (XElement trafficLight_node in trafficLights_node.Nodes().          // trafficlightNew
                        Where(n => n is XElement && ((XElement)n).Name == "trafficlightNew").
                        Select(n => (XElement)n))
                    {
                        var trafficLight = new TrafficLight();
                        trafficLight.Load(trafficLight_node);
                        m_trafficLights.Add(trafficLight);
                    }
                }
            }

            return true;
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(FORMAT_VERSION);
            // BinaryWriter.Write(char) encodes the character with the writer's encoding, so with
            // the default UTF-8 each flag is one byte holding the character 1 or 0, not a bool
            // byte.
            writer.Write(m_shifted ? '1' : '0');
            writer.Write(m_leftside ? '1' : '0');

            // Each section is a uint count followed by that many items, so an empty list still
            // writes four zero bytes.
            writer.Write((uint)m_roads.Count);
            // Roads
            for (int r = 0; r < m_roads.Count; r++)
                m_roads[r].Save(writer);

            writer.Write((uint)m_intersections.Count);
            // Intersections
            for (int r = 0; r < m_intersections.Count; r++)
                m_intersections[r].Save(writer);

            writer.Write((uint)m_rings.Count);
            // Rings
            for (int r = 0; r < m_rings.Count; r++)
                m_rings[r].Save(writer);

            writer.Write((uint)m_streets.Count);
            // Streets
            for (int r = 0; r < m_streets.Count; r++)
                m_streets[r].Save(writer);

            writer.Write((uint)m_stations.Count);
            // RailRoadStations
            for (int r = 0; r < m_stations.Count; r++)
                m_stations[r].Save(writer);

            // Traffic lights go last even though their list is declared third; the write order,
            // not the field order, fixes the layout.
            writer.Write((uint)m_trafficLights.Count);
            for (int r = 0; r < m_trafficLights.Count; r++)
                m_trafficLights[r].Save(writer);
        }

        /// <summary>
        /// One list per section, filled by Load in document order and written by Save in that same
        /// order.
        /// </summary>
        private List<Road> m_roads = new List<Road>();
        private List<Intersection> m_intersections = new List<Intersection>();
        private List<TrafficLight> m_trafficLights = new List<TrafficLight>();
        private List<Ring> m_rings = new List<Ring>();
        private List<Street> m_streets = new List<Street>();
        private List<Station> m_stations = new List<Station>();
    }
}
