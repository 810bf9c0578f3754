// Stand-in for Managed DirectX's math types (Microsoft.DirectX), which need Windows. Real: the
// project's own logic rests on these results, so they hand on to System.Numerics.
using System;
using Num = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Empty
        {
            get { return new Vector3(); }
        }

        private Num.Vector3 ToNumerics()
        {
            return new Num.Vector3(X, Y, Z);
        }

        private static Vector3 From(Num.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return From(a.ToNumerics() + b.ToNumerics());
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return From(a.ToNumerics() - b.ToNumerics());
        }

        public static Vector3 operator *(Vector3 a, float s)
        {
            return From(a.ToNumerics() * s);
        }

        public static Vector3 Normalize(Vector3 v)
        {
            return From(Num.Vector3.Normalize(v.ToNumerics()));
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return From(Num.Vector3.Cross(a.ToNumerics(), b.ToNumerics()));
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return Num.Vector3.Dot(a.ToNumerics(), b.ToNumerics());
        }
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }

    /// <summary>Row-vector matrices, combined left to right as Direct3D does.</summary>
    public struct Matrix
    {
        /// <summary>
        /// The elements are private, so none can be read or set one by one; Managed DirectX's
        /// Matrix has public fields M11 to M44.
        /// </summary>
        private Num.Matrix4x4 m;

        private Matrix(Num.Matrix4x4 m)
        {
            this.m = m;
        }

        public static Matrix RotationX(float angle)
        {
            return new Matrix(Num.Matrix4x4.CreateRotationX(angle));
        }

        public static Matrix RotationY(float angle)
        {
            return new Matrix(Num.Matrix4x4.CreateRotationY(angle));
        }

        public static Matrix Translation(float x, float y, float z)
        {
            return new Matrix(Num.Matrix4x4.CreateTranslation(x, y, z));
        }

        /// <summary>Left-handed projection: depth runs 0 at zn to 1 at zf.</summary>
        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float zn, float zf)
        {
            float yScale = 1f / (float)Math.Tan(fieldOfViewY / 2);
            Num.Matrix4x4 p = new Num.Matrix4x4();
            p.M11 = yScale / aspectRatio;
            p.M22 = yScale;
            p.M33 = zf / (zf - zn);
            p.M34 = 1;
            p.M43 = -zn * zf / (zf - zn);
            return new Matrix(p);
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(a.m * b.m);
        }
    }
}
