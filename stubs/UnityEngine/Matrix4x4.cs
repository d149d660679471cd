// Stand-in for the Unity engine: the 4x4 matrices of a transform's placement (translation,
// rotation and scale), with their product and the mapping of points and directions.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>Moves by <paramref name="v"/>.</summary>
        internal static Matrix4x4 Translate(Vector3 v)
        {
            Matrix4x4 m = identity;
            m.m03 = v.x;
            m.m13 = v.y;
            m.m23 = v.z;
            return m;
        }

        /// <summary>Turns by <paramref name="q"/>: the columns are the turned axes.</summary>
        internal static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward;
            return new Matrix4x4
            {
                m00 = x.x, m01 = y.x, m02 = z.x,
                m10 = x.y, m11 = y.y, m12 = z.y,
                m20 = x.z, m21 = y.z, m22 = z.z,
                m33 = 1f,
            };
        }

        /// <summary>Scales each axis by <paramref name="v"/>.</summary>
        internal static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };

        /// <summary>Scales, then turns, then moves.</summary>
        internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[,] x = a.Rows(), y = b.Rows(), r = new float[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += x[i, k] * y[k, j];
            return new Matrix4x4
            {
                m00 = r[0, 0], m01 = r[0, 1], m02 = r[0, 2], m03 = r[0, 3],
                m10 = r[1, 0], m11 = r[1, 1], m12 = r[1, 2], m13 = r[1, 3],
                m20 = r[2, 0], m21 = r[2, 1], m22 = r[2, 2], m23 = r[2, 3],
                m30 = r[3, 0], m31 = r[3, 1], m32 = r[3, 2], m33 = r[3, 3],
            };
        }

        /// <summary>Maps a point by the matrix's affine part (its bottom row is not used).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>Maps a direction: turned and scaled, not moved.</summary>
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        private float[,] Rows() => new float[4, 4]
        {
            { m00, m01, m02, m03 },
            { m10, m11, m12, m13 },
            { m20, m21, m22, m23 },
            { m30, m31, m32, m33 },
        };
    }
}
