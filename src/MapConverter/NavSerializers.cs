/*
 * Converts navigation data read from XML elements into a little-endian binary stream produced by
 * BinaryWriter, with one NavSerializable type for each kind of element: road points with lane
 * widths, intersection splines, lane markings and signs. Each type fills private fields in Load
 * from one element and its child elements, and Save then writes those fields in a fixed order, so
 * Load must run before Save. Numbers are parsed with the en-US culture so a decimal point reads
 * the same on any machine. Matrices are stored as doubles and written as floats.
 */
using MapConverter.Math;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MapConverter
{
  //---------------------------------------------------------------------------
  public class RoadPoint : NavSerializable
  {
    /// <summary>
    /// Rebuilds the lane-width table from the element and always returns true. Missing required
    /// attributes raise an exception instead of returning false.
    /// </summary>
    public bool Load(XElement node)
    {
      // Use CultureInfo to unify culture info for all platforms.
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

      // Both fields are reset here, so a repeated Load does not keep widths or island width from
      // an earlier element.
      m_lineWidth = new System.Collections.Specialized.ListDictionary();
      m_islandWidth = 0;

      // Read attributes.
      var idAttr = node.Attribute("id");
      if (idAttr == null) {
        throw new Exception("There is no attribute 'id' in RoadPoint");
      }
      // The id is parsed with the current culture, not cultureInfo.
      m_id = uint.Parse(idAttr.Value);

      // Every generated lane gets this width when no "linewidth" property is present.
      float lineWidth = 1;
      int leftNum = 0;
      int rightNum = 0;

      // Only "property" children are read here, and names other than the five below are ignored. A
      // later duplicate name overwrites an earlier one.
      foreach (var element in from n in node.Nodes()
                             where n is XElement
                              && ((XElement)n).Name == "property"
                             select (XElement)n) {
        idAttr = element.Attribute("name");
        if (idAttr == null) {
          throw new Exception("There is no attribute 'name' in node 'property'");
        }
        var name = idAttr.Value;

        if (name == "transform") {
          idAttr = element.Attribute("value");
          m_transform = new Matrix(idAttr.Value, cultureInfo);
        } else if (name == "linewidth") {
          idAttr = element.Attribute("value");
          lineWidth = (float)(double.Parse(idAttr.Value, cultureInfo));
        } else if (name == "leftlines") {
          idAttr = element.Attribute("value");
          leftNum = int.Parse(idAttr.Value, cultureInfo);
        } else if (name == "rightlines") {
          idAttr = element.Attribute("value");
          rightNum = int.Parse(idAttr.Value, cultureInfo);
        } else if (name == "islandwidth") {
          idAttr = element.Attribute("value");
          m_islandWidth = (float)(double.Parse(idAttr.Value, cultureInfo));
        }
      }

      // Lanes are keyed by signed number: left lanes get -1..-leftNum and right lanes get
      // 1..rightNum, so key 0 is never generated. For example, leftlines=2, rightlines=1 and
      // linewidth=3.5 give keys -1, -2 and 1, each with 3.5.
      for (int idx = 1; idx <= leftNum; ++idx) {
        m_lineWidth[-idx] = lineWidth;
      }
      for (int idx = 1; idx <= rightNum; ++idx) {
        m_lineWidth[idx] = lineWidth;
      }

      // "Lane" children run after the generated lanes, so they override a generated width or add a
      // new key. In the example above, Number=1 LineWidth=4 changes key 1 to 4, and Number=3 adds
      // a fourth entry.
      foreach (var element in from n in node.Nodes()
                             where n is XElement
                              && ((XElement)n).Name == "Lane"
                             select (XElement)n) {
        idAttr = element.Attribute("Number");
        if (idAttr == null) {
          throw new Exception("There is no attribute 'Number' in node 'Lane'");
        }
        int num = int.Parse(idAttr.Value, cultureInfo);

        idAttr = element.Attribute("LineWidth");
        if (idAttr == null) {
          throw new Exception("There is no attribute 'LineWidth' in node 'Lane'");
        }
        float laneWidth = (float)(double.Parse(idAttr.Value, cultureInfo));
        m_lineWidth[num] = laneWidth;
      }

      return true;
    }

    /// <summary>
    /// Record layout: uint id, the matrix values as floats, a uint entry count, then one Int32 key
    /// and float width per entry, and finally the float island width.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      //Serialize id of road point.
      writer.Write(m_id);

      //Serialize tranformation matrix of road point.
      var transformArray = m_transform.ToDoubleArray();
      for (int i = 0; i < transformArray.Length; ++i)
      {
        writer.Write((float)transformArray[i]);
      }

      //Serialize lane info.
      writer.Write((uint)m_lineWidth.Count);
      // Entries are written in the dictionary's enumeration order. Keys are boxed ints and values
      // boxed floats, as stored by Load, so the unboxing casts match.
      foreach (System.Collections.DictionaryEntry entry in m_lineWidth)
      {
        writer.Write((Int32)entry.Key);
        writer.Write((float)entry.Value);
      }

      // Serialize island width
      writer.Write(m_islandWidth);
    }

    private uint m_id;
    private Matrix m_transform;
    private System.Collections.Specialized.ListDictionary m_lineWidth;
    private float m_islandWidth;
  }
  //---------------------------------------------------------------------------
  public class IntersectionSpline : NavSerializable
  {
    /// <summary>
    /// Holds one intersection point: its id and its transform matrix.
    /// </summary>
    private struct Point
    {
      public uint id;
      public Matrix transform;

      public Point(uint Id, Matrix Transform)
      {
        id = Id;
        transform = Transform;
      }
    }

    /// <summary>
    /// Adds one Point per "intersectionPoint" child to m_points. The list is not cleared, so a
    /// second Load appends to the points already held.
    /// </summary>
    public bool Load(XElement node)
    {
      // Use CultureInfo to unify culture info for all platforms.
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

      // Read attributes of Spline.
      XAttribute idAttr = node.Attribute("roadPointIdFrom");
      m_roadPointIdFrom = uint.Parse(idAttr.Value);
      idAttr = node.Attribute("roadPointIdTo");
      m_roadPointIdTo = uint.Parse(idAttr.Value);

      // Read attributes of IntersectionPoints.
      foreach (var el in from n in node.Nodes()
                         where n is XElement
                          && ((XElement)n).Name == "intersectionPoint"
                         select (XElement)n)
      {
        // Stays a default Point when the child has no "transform" property. Only a property named
        // "transform" is used, and the last one wins.
        Point point = new Point();

        // Read attributes of IntersectionPoint.
        idAttr = el.Attribute("id");
        if (idAttr == null)
        {
          throw new Exception("There is no attribute 'id' in node 'intersectionPoint'");
        }
        point.id = uint.Parse(idAttr.Value);

        foreach (var element in from n in el.Nodes()
                                where n is XElement
                                 && ((XElement)n).Name == "property"
                                select (XElement)n)
        {
          idAttr = element.Attribute("name");
          if (idAttr == null)
          {
            throw new Exception("There is no attribute 'name' in node 'property'");
          }
          var name = idAttr.Value;

          if (name == "transform")
          {
            idAttr = element.Attribute("value");
            point.transform = new Matrix(idAttr.Value, cultureInfo);
          }
        }

        m_points.Add(point);
      }

      return true;
    }

    /// <summary>
    /// Record layout: the two uint road point ids, a uint point count, then each point's matrix
    /// values as floats. Point ids are not part of the record.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      writer.Write(m_roadPointIdFrom);
      writer.Write(m_roadPointIdTo);
      writer.Write((uint)m_points.Count);
      foreach (var point in m_points)
      {
        Matrix matrix = point.transform;
        var doubleArray = matrix.ToDoubleArray();
        for (int i = 0; i < doubleArray.Length; ++i)
        {
          writer.Write((float)doubleArray[i]);
        }
      }
    }

    public uint m_roadPointIdFrom;
    public uint m_roadPointIdTo;
    private System.Collections.Generic.List<Point> m_points = new System.Collections.Generic.List<Point>();
  }
  //---------------------------------------------------------------------------
  public class Marking : NavSerializable
  {
    /// <summary>
    /// Marking types accepted by Load. The match is exact and case-sensitive.
    /// </summary>
    public static string[] MARKINGS =
    {
      "SolidSingle",
      "SolidDouble",
      "Dashed",
      "ZigZag"
    };

    /// <summary>
    /// Returns false, leaving m_type unset, when the Type attribute is not in MARKINGS. Defaults:
    /// Right true, SetAdjanced false, and -1 for both distances to mean the attribute was absent.
    /// The Lane attribute is required and is parsed with the current culture.
    /// </summary>
    public bool Load(XElement node)
    {
      // Use CultureInfo to unify culture info for all platforms.
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

      // Read attributes.
      XAttribute attr = node.Attribute("Right");
      m_right = attr != null ? bool.Parse(attr.Value) : true;

      attr = node.Attribute("Lane");
      m_laneNumber = int.Parse(attr.Value);

      attr = node.Attribute("SetAdjanced");
      m_setAdjanced = attr != null ? bool.Parse(attr.Value) : false;

      attr = node.Attribute("FromDistance");
      m_fromDistance = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : -1;

      attr = node.Attribute("Type");
      string type = attr.Value;
      if (MARKINGS.Contains(type))
      {
        m_type = type;

        attr = node.Attribute("From");
        // "From" is read only once the type is accepted, so a rejected marking keeps the -1 field
        // default.
        m_splinePercent = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : -1;

        return true;
      }

      return false;
    }

    /// <summary>
    /// Record layout: byte Right, Int32 lane, byte SetAdjanced, uint byte length plus the UTF-8
    /// type, float FromDistance, float From. For example, "Dashed" takes 1+4+1+4+6+4+4 = 24 bytes.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      if (m_type.Length != 0)
      {
        writer.Write(m_right ? (byte)1 : (byte)0);
        writer.Write(m_laneNumber);
        writer.Write(m_setAdjanced ? (byte)1 : (byte)0);

        // Serialize marking type string.
        byte[] utf8Data = m_utf8Encoding.GetBytes(m_type);
        writer.Write((uint)utf8Data.Length);
        writer.Write(utf8Data);

        writer.Write(m_fromDistance);
        writer.Write(m_splinePercent);
      }
    }

    private bool m_right = true;
    private int m_laneNumber = -1;
    private bool m_setAdjanced;
    private string m_type;
    private float m_fromDistance = -1;
    private float m_splinePercent = -1;

    /// <summary>
    /// Passing false means no byte-order mark.
    /// </summary>
    private static System.Text.UTF8Encoding m_utf8Encoding = new System.Text.UTF8Encoding(false);
  }
  //---------------------------------------------------------------------------
  public class Sign : NavSerializable
  {
    /// <summary>
    /// Same acceptance rule as Marking, checked against SIGNS. Three types, Highway,
    /// EndOfSettlement and MaxSpeed, also create a nested serializer that reads extra attributes
    /// from the same element. The nested Load result is not checked.
    /// </summary>
    public bool Load(XElement node)
    {
      // Use CultureInfo to unify culture info for all platforms.
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

      var attr = node.Attribute("FromDistance");
      m_fromDistance = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : -1;

      attr = node.Attribute("Type");
      string type = attr.Value;
      if (SIGNS.Contains(type))
      {
        m_type = type;

        attr = node.Attribute("From");
        m_splinePercent = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : -1;

        if (type == "Highway")
        {
          m_additionalSerializer = new SignHighway();
        }
        else if (type == "EndOfSettlement")
        {
          m_additionalSerializer = new SignEndOfSettlement();
        }
        else if (type == "MaxSpeed")
        {
          m_additionalSerializer = new SignMaxSpeed();
        }

        if (m_additionalSerializer != null)
        {
          m_additionalSerializer.Load(node);
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Record layout: uint byte length plus the UTF-8 type, float FromDistance, float From, then
    /// any extra fields from the nested serializer. A reader must know the type string to tell
    /// whether more fields follow.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      if (m_type.Length != 0)
      {
        // Serialize sign type string.
        byte[] utf8Data = m_utf8Encoding.GetBytes(m_type);
        writer.Write((uint)utf8Data.Length);
        writer.Write(utf8Data);

        writer.Write(m_fromDistance);
        writer.Write(m_splinePercent);

        if (m_additionalSerializer != null)
        {
          m_additionalSerializer.Save(writer);
        }
      }
    }

    /// <summary>
    /// Sign types accepted by Load. This is an instance field, unlike Marking.MARKINGS.
    /// </summary>
    private string[] SIGNS =
    {
      "TurningArea",
      "MaxSpeed",
      "NoEntry",
      "Highway",
      "EndOfTunnel",
      "EndOfSettlement",
      "ClearMaxSpeed",
      "ClearAll",
      "NoMovement",
      "NoOvertaking",
      "NoStopping",
      "NoTurning",
      "Tunnel",
      "NoStoppingEnd",
      "BusStop",
      "Bridge",
      "Overpass",
      "Skyway",
      "NoTurnOnRed",
      "STOP",
      "NoTurnLeftWithTrailer",
      "EndOfNoOvertaking",
      "NoPassengerBoarding",
      "NoPassengerBoardingEnd"
    };

    private string m_type;
    private float m_fromDistance = -1;
    private float m_splinePercent = -1;

    private static System.Text.UTF8Encoding m_utf8Encoding = new System.Text.UTF8Encoding(false);

    /// <summary>
    /// Null for every type except the three with extra data. Save then writes nothing after the
    /// spline percent.
    /// </summary>
    private NavSerializable m_additionalSerializer;

    /// <summary>
    /// Adds the road's maximum and minimum speeds after the common sign fields.
    /// </summary>
    private class SignHighway : NavSerializable
    {
      public bool Load(XElement node)
      {
        // Use CultureInfo to unify culture info for all platforms.
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

        var attr = node.Attribute("MaxSpeed");
        // Missing attributes fall back to 110 and 40, so a Highway sign with neither attribute
        // writes 110 then 40.
        m_maxSpeed = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 110;

        attr = node.Attribute("MinSpeed");
        m_minSpeed = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 40;

        return true;
      }

      public void Save(BinaryWriter writer)
      {
        // Serialize road max and min speeds.
        writer.Write(m_maxSpeed);
        writer.Write(m_minSpeed);
      }

      private float m_maxSpeed = -1;
      private float m_minSpeed = -1;
    }

    /// <summary>
    /// Adds one maximum speed, which defaults to 90 when the attribute is absent.
    /// </summary>
    private class SignEndOfSettlement : NavSerializable
    {
      public bool Load(XElement node)
      {
        // Use CultureInfo to unify culture info for all platforms.
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

        var attr = node.Attribute("MaxSpeed");
        m_maxSpeed = attr != null ? (float)double.Parse(attr.Value, cultureInfo) : 90;

        return true;
      }

      public void Save(BinaryWriter writer)
      {
        // Serialize road max speed.
        writer.Write(m_maxSpeed);
      }

      private float m_maxSpeed = -1;
    }

    /// <summary>
    /// Reads the "Speed" attribute, not "MaxSpeed".
    /// </summary>
    private class SignMaxSpeed : NavSerializable
    {
      public bool Load(XElement node)
      {
        // Use CultureInfo to unify culture info for all platforms.
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");

        var attr = node.Attribute("Speed");
        // Without the attribute there is no default here, so the field keeps -1 and Save writes
        // -1.
        if (attr != null)
        {
          m_maxSpeed = (float)double.Parse(attr.Value, cultureInfo);
        }

        return true;
      }

      public void Save(BinaryWriter writer)
      {
        // Serialize road max speed.
        writer.Write(m_maxSpeed);
      }

      private float m_maxSpeed = -1;
    }
  }
  //---------------------------------------------------------------------------
}
