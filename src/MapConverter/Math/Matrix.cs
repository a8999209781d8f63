using System;
using System.Globalization;

namespace MapConverter.Math
{
    /// <summary>
    /// A 4x4 transform, row by row with the translation at 12..14, as the level database's Transform
    /// column and the map's transform values hold it: 16 numbers separated by ", ".
    /// </summary>
    public class Matrix
    {
        public static readonly Matrix Identity =
            new Matrix("1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1", CultureInfo.InvariantCulture);

        private readonly double[] m_values = new double[16];

        /// <summary>
        /// Another count of numbers throws FormatException, and so does a number that doesn't parse
        /// with the given culture.
        /// </summary>
        public Matrix(string value, CultureInfo culture)
        {
            string[] numbers = value.Split(new[] { ", " }, StringSplitOptions.None);
            if (numbers.Length != m_values.Length)
            {
                throw new FormatException("A transform must hold 16 numbers: " + value);
            }
            for (int i = 0; i < m_values.Length; i++)
            {
                m_values[i] = double.Parse(numbers[i], culture);
            }
        }

        public double[] ToDoubleArray()
        {
            return (double[])m_values.Clone();
        }
    }
}
