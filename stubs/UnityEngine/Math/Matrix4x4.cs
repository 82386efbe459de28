// Stand-in for Unity's UnityEngine.Matrix4x4 (stubs/UnityEngine/Math): real inverse and products, column-major indexing as Unity.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int index]
        {
            get
            {
                if ((uint)index >= 16) throw new IndexOutOfRangeException("Invalid matrix index!");
                return Unsafe.Add(ref m00, index);
            }
            set
            {
                if ((uint)index >= 16) throw new IndexOutOfRangeException("Invalid matrix index!");
                Unsafe.Add(ref m00, index) = value;
            }
        }

        float at(int row, int column) => this[row + column * 4];

        public Matrix4x4 inverse
        {
            get
            {
                double[,] work = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                        work[r, c] = at(r, c);
                    work[r, r + 4] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int pivot = c;
                    for (int r = c + 1; r < 4; r++)
                        if (Math.Abs(work[r, c]) > Math.Abs(work[pivot, c])) pivot = r;
                    if (Math.Abs(work[pivot, c]) < 1e-12)
                        return new Matrix4x4();
                    for (int k = 0; k < 8; k++)
                        (work[c, k], work[pivot, k]) = (work[pivot, k], work[c, k]);
                    double scale = work[c, c];
                    for (int k = 0; k < 8; k++)
                        work[c, k] /= scale;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        double factor = work[r, c];
                        for (int k = 0; k < 8; k++)
                            work[r, k] -= factor * work[c, k];
                    }
                }
                Matrix4x4 result = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        result[r + c * 4] = (float)work[r, c + 4];
                return result;
            }
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
    }
}
