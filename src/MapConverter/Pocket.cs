/*
 * Reads a set of pocket points from an XML element and writes their transforms to a binary stream.
 * Load gathers the pocketpoint children, sorts them by id and succeeds when at least one exists.
 * Save writes the point count, then each transform in that sorted order.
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
    public class Pocket : NavSerializable
    {
        private struct Point
            {
            public uint id;
            public Matrix transform;
            }

        private List<Point> m_points = new List<Point>();

        public bool Load(XElement node)
            {
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

            foreach (XElement pt in (from n in node.Nodes() where n is XElement && ((XElement)n).Name == "pocketpoint" select (XElement)n))
                {
                Point point;

                var attr = pt.Attribute("id");
                point.id = attr != null ? uint.Parse(attr.Value) : 0;

                attr = pt.Attribute("transform");
                // Transform is required here: attr.Value is read without a null check.
                point.transform = new Matrix(attr.Value, cultureInfo);

                m_points.Add(point);
                }
            m_points = m_points.OrderBy(p => p.id).ToList();

            return m_points.Any();
            }

        static UTF8Encoding m_utf8Encoding = new UTF8Encoding(false);

        public void Save(BinaryWriter writer)
            {
            // The count comes first so a reader knows how many transforms follow; ids are not
            // written.
            writer.Write((UInt32)(m_points.Count));

            foreach (var point in m_points)
                {
                var transform = point.transform.ToDoubleArray();
                // Each matrix element is narrowed from double to float.
                for (int i = 0; i < transform.Length; ++i)
                    writer.Write((float)(transform[i]));
                }
            }
        }

}
