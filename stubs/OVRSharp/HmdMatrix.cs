// Stand-in for the OpenVR bindings and OVRSharp's matrix helpers, which NuGet does not serve:
// only OpenVR's 3x4 pose matrix and its conversions to and from System.Numerics.Matrix4x4.
using System.Numerics;

namespace Valve.VR
{
    /// <summary>OpenVR's 3x4 row-major transform: rows m0..m3, m4..m7, m8..m11; m3, m7, m11 are the translation.</summary>
    public struct HmdMatrix34_t
    {
        public float m0, m1, m2, m3;
        public float m4, m5, m6, m7;
        public float m8, m9, m10, m11;
    }
}

namespace OVRSharp.Math
{
    using Valve.VR;

    /// <summary>
    /// OpenVR multiplies column vectors (M * v); System.Numerics multiplies row vectors (v * M), so
    /// each conversion is a transpose, and the translation lands in M41..M43.
    /// </summary>
    public static class MatrixExtension
    {
        public static Matrix4x4 ToMatrix4x4(this HmdMatrix34_t m) => new(
            m.m0, m.m4, m.m8, 0f,
            m.m1, m.m5, m.m9, 0f,
            m.m2, m.m6, m.m10, 0f,
            m.m3, m.m7, m.m11, 1f);

        public static HmdMatrix34_t ToHmdMatrix34_t(this Matrix4x4 m) => new()
        {
            m0 = m.M11, m1 = m.M21, m2 = m.M31, m3 = m.M41,
            m4 = m.M12, m5 = m.M22, m6 = m.M32, m7 = m.M42,
            m8 = m.M13, m9 = m.M23, m10 = m.M33, m11 = m.M43,
        };
    }
}
