// Stand-in for WPF's System.Windows.Media.Media3D.Quaternion (PresentationCore), which Mono doesn't
// have: only the members that db3converter calls.
namespace System.Windows.Media.Media3D
{
    public struct Quaternion
    {
        public Quaternion(double x, double y, double z, double w)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double W { get; private set; }

        /// <summary>
        /// Scales the quaternion to unit length.
        /// </summary>
        public void Normalize()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            X /= length;
            Y /= length;
            Z /= length;
            W /= length;
        }
    }
}
