// Stand-in for WPF's System.Windows.Media.Media3D.Matrix3D (PresentationCore), which Mono doesn't
// have: only the members that db3converter calls.
namespace System.Windows.Media.Media3D
{
    /// <summary>
    /// A 4x4 matrix given row by row, with the translation in the last row.
    /// </summary>
    public struct Matrix3D
    {
        public Matrix3D(double m11, double m12, double m13, double m14,
                        double m21, double m22, double m23, double m24,
                        double m31, double m32, double m33, double m34,
                        double offsetX, double offsetY, double offsetZ, double m44)
            : this()
        {
            M11 = m11;
            M12 = m12;
            M13 = m13;
            M21 = m21;
            M22 = m22;
            M23 = m23;
            M31 = m31;
            M32 = m32;
            M33 = m33;
            OffsetX = offsetX;
            OffsetY = offsetY;
            OffsetZ = offsetZ;
        }

        public double M11 { get; private set; }
        public double M12 { get; private set; }
        public double M13 { get; private set; }
        public double M21 { get; private set; }
        public double M22 { get; private set; }
        public double M23 { get; private set; }
        public double M31 { get; private set; }
        public double M32 { get; private set; }
        public double M33 { get; private set; }
        public double OffsetX { get; private set; }
        public double OffsetY { get; private set; }
        public double OffsetZ { get; private set; }
    }
}
