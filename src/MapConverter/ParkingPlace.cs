/*
 * Reads one parking place from an XML element and writes it in a fixed binary layout. Load fills
 * the header fields from attributes, collects the parkingpoint children, sorts them by id and
 * reports success only for exactly four points. Save then writes the header and, for each point in
 * that sorted order, its spline position and transform, so Load must run first.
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
    public class ParkingPlace : NavSerializable
    {
        /// <summary>
        /// One point of the place; id only sets the order and is not written by Save.
        /// </summary>
        private struct Point
            {
            public uint id;
            public float splinePosition;
            public Matrix transform;
            }

        private List<Point> m_points = new List<Point>();
        private bool m_isLeft;
        private float m_width;
        private uint m_parkingType;
        private bool m_hasMarkings;
        private float m_markingAngle;
        private float m_markingInterval;
        private float m_markinglength;

        public bool Load(XElement node)
            {
            // The fixed en-US culture makes decimals parse with a dot separator on any machine
            // locale, so "2.5" gives 2.5.
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

            var attr = node.Attribute("IsLeft");
            m_isLeft = attr != null ? bool.Parse(attr.Value) : false;

            attr = node.Attribute("Width");
            m_width = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            attr = node.Attribute("ParkingType");
            m_parkingType = attr != null ? uint.Parse(attr.Value) : 0;

            attr = node.Attribute("HasMarking");
            m_hasMarkings = attr != null ? bool.Parse(attr.Value) : false;

            attr = node.Attribute("MarkingAngle");
            m_markingAngle = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            attr = node.Attribute("MarkingInterval");
            m_markingInterval = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            attr = node.Attribute("MarkingLength");
            m_markinglength = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

            foreach (XElement pt in (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "parkingpoint" select (XElement)n))
                {
                Point point;

                attr = pt.Attribute("id");
                point.id = attr != null ? uint.Parse(attr.Value) : 0;

                attr = pt.Attribute("splinePosition");
                point.splinePosition = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 0.0f;

                attr = pt.Attribute("transform");
                // Transform has no default: attr.Value is read directly, so every parkingpoint
                // needs this attribute.
                point.transform = new Matrix(attr.Value, cultureInfo);

                m_points.Add(point);
                }
            // OrderBy is stable, so points with equal ids, including ids defaulted to 0, keep
            // their document order.
            m_points = m_points.OrderBy(p => p.id).ToList();

            // The points are kept even when the count is not four; the caller has to act on the
            // false result.
            return m_points.Count == 4;
            }

        static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);

        public void Save(BinaryWriter writer)
            {
            // The header is seven 4-byte values, 28 bytes in all; each flag is widened to a UInt32
            // of 1 or 0.
            writer.Write((UInt32)(m_isLeft ? 1 : 0));
            writer.Write(m_width);
            writer.Write(m_parkingType);
            writer.Write((UInt32)(m_hasMarkings ? 1 : 0));
            writer.Write(m_markingAngle);
            writer.Write(m_markingInterval);
            writer.Write(m_markinglength);

            // No point count is written, so a reader depends on the four points that Load checked.
            foreach (var point in m_points)
                {
                writer.Write(point.splinePosition);
                var transform = point.transform.ToDoubleArray();
                for(int i = 0; i < transform.Length; ++i)
                    writer.Write((float)(transform[i]));
                }
            }
        }
}
