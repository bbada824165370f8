// Stand-in for the host's math utility: points, vectors and transforms as plain numbers. A
// transform's ArrayData holds the rotation rows in 0..8, the translation in metres in 9..11 and
// the scale in 12; a point p goes to p·R·scale + T.
using System;
using SolidWorks.Interop.sldworks;

namespace OblaRo.StandIn.Host
{
    public sealed class Transform : MathTransform
    {
        public readonly double[] Data;

        public Transform(double[] data)
        {
            // Only the first 13 values are kept, and an array shorter than 13 gets a scale of 1,
            // while SOLIDWORKS works with 16-value arrays.
            Data = new double[13];
            Array.Copy(data, Data, Math.Min(13, data.Length));
            if (data.Length < 13) Data[12] = 1;
        }

        public static Transform Identity => new Transform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 });

        /// <summary>
        /// Returns the 13 values held here, while SOLIDWORKS returns 16, with three unused values
        /// after the scale.
        /// </summary>
        public object ArrayData => (double[])Data.Clone();

        public double[] Apply(double[] p, bool direction = false)
        {
            var r = new double[3];
            for (int j = 0; j < 3; j++)
            {
                r[j] = (p[0] * Data[j] + p[1] * Data[3 + j] + p[2] * Data[6 + j]) * (direction ? 1 : Data[12]);
                if (!direction) r[j] += Data[9 + j];
            }
            return r;
        }

        /// <summary>This transform, then the other.</summary>
        public object Multiply(MathTransform Other)
        {
            var b = ((Transform)Other).Data;
            var d = new double[13];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    d[i * 3 + j] = Data[i * 3] * b[j] + Data[i * 3 + 1] * b[3 + j] + Data[i * 3 + 2] * b[6 + j];
            var t = ((Transform)Other).Apply(new[] { Data[9], Data[10], Data[11] });
            d[9] = t[0]; d[10] = t[1]; d[11] = t[2];
            d[12] = Data[12] * b[12];
            return new Transform(d);
        }

        public MathTransform IInverse()
        {
            var d = new double[13];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    d[i * 3 + j] = Data[j * 3 + i] / Data[12];
            for (int j = 0; j < 3; j++)
                d[9 + j] = -(Data[9] * d[j] + Data[10] * d[3 + j] + Data[11] * d[6 + j]);
            d[12] = 1 / Data[12];
            return new Transform(d);
        }
    }

    public sealed class Point : MathPoint
    {
        private readonly double[] _p;
        public Point(double[] p) { _p = new[] { p[0], p[1], p[2] }; }
        public double[] ArrayData => (double[])_p.Clone();
        public object MultiplyTransform(MathTransform Transform) => new Point(((Transform)Transform).Apply(_p));
    }

    public sealed class Vector : MathVector
    {
        private readonly double[] _v;
        public Vector(double[] v) { _v = new[] { v[0], v[1], v[2] }; }
        public double[] ArrayData => (double[])_v.Clone();
        public object MultiplyTransform(MathTransform Transform) => new Vector(((Transform)Transform).Apply(_v, true));
    }

    public sealed class MathUtil : MathUtility
    {
        public MathPoint CreatePoint(object Coordinates) => new Point((double[])Coordinates);
        public MathVector CreateVector(object Components) => new Vector((double[])Components);
        public MathTransform CreateTransform(object ArrayData) => new Transform((double[])ArrayData);

        /// <summary>A turn by the angle (radians, right-handed) about the axis through the point.</summary>
        public MathTransform CreateTransformRotateAxis(object AxisPoint, object AxisVector, double Angle)
        {
            var p = ((MathPoint)AxisPoint).ArrayData;
            var a = ((MathVector)AxisVector).ArrayData;
            double n = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            double x = a[0] / n, y = a[1] / n, z = a[2] / n, c = Math.Cos(Angle), s = Math.Sin(Angle), k = 1 - c;
            // Rows are the images of the unit axes (row-vector convention).
            var d = new double[]
            {
                c + x * x * k, x * y * k + z * s, x * z * k - y * s,
                y * x * k - z * s, c + y * y * k, y * z * k + x * s,
                z * x * k + y * s, z * y * k - x * s, c + z * z * k,
                0, 0, 0, 1
            };
            // The point on the axis stays where it is: T = p - p·R.
            var turned = new Transform(d).Apply(p);
            d[9] = p[0] - turned[0]; d[10] = p[1] - turned[1]; d[11] = p[2] - turned[2];
            return new Transform(d);
        }
    }
}
