/*
 * Reads a roughness section from an XML element and writes it in binary form. Load takes the
 * start, end and amplitude attributes, then collects the Lane children sorted by Number, and
 * succeeds when at least one lane exists. Save writes the three floats, the lane count, and each
 * lane's number, shift and width in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Globalization;
using System.IO;
using MapConverter.Math;

namespace MapConverter
{
    public class Roughness : NavSerializable
    {
        /// <summary>
        /// An absent attribute becomes 0, so a lane without Number sorts after negative numbers and
        /// before positive ones.
        /// </summary>
        private struct LaneInfo
            {
            public int number;
            public float shift;
            public float width;
            }


        private float m_startPos;
        private float m_endPos;
        private float m_amplitude;
        private List<LaneInfo> m_lanes = new List<LaneInfo>();

        public bool Load(XElement node)
            {
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

            var attr = node.Attribute("StartPos");
            m_startPos = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            attr = node.Attribute("EndPos");
            m_endPos = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            attr = node.Attribute("Amplitude");
            m_amplitude = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            foreach (XElement roughnessNode in (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "Lane" select (XElement)n))
                {
                LaneInfo lane;

                attr = roughnessNode.Attribute("Number");
                lane.number = attr != null ? int.Parse(attr.Value) : 0;

                attr = roughnessNode.Attribute("Shift");
                lane.shift = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

                attr = roughnessNode.Attribute("Width");
                lane.width = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

                m_lanes.Add(lane);
                }
            // Sorting makes the written lane order follow Number rather than document order; lanes
            // with equal numbers keep their document order.
            m_lanes = m_lanes.OrderBy(p => p.number).ToList();

            return m_lanes.Any();
            }

        static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);

        public void Save(BinaryWriter writer)
            {
            writer.Write(m_startPos);
            writer.Write(m_endPos);
            writer.Write(m_amplitude);
            writer.Write((UInt32)(m_lanes.Count));

            foreach (var lane in m_lanes)
                {
                // In an unchecked context a negative number wraps, so -1 is written as 4294967295.
                writer.Write((UInt32)(lane.number));
                writer.Write(lane.shift);
                writer.Write(lane.width);
                }
            }
        }
}
