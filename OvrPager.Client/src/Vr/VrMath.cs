using System.Numerics;
using OVRSharp.Math;
using Valve.VR;

namespace OvrPager.Client.Vr
{
    /// <summary>
    /// Conversions and tiny matrix helpers on top of OVRSharp's MatrixExtension. OpenVR
    /// matrices are 3x4 transform matrices (column-vector convention).
    /// </summary>
    public static class VrMath
    {
        public static Matrix4x4 ToMatrix(in HmdMatrix34_t m) => m.ToMatrix4x4();
        public static HmdMatrix34_t ToHmd(in Matrix4x4 m) => m.ToHmdMatrix34_t();

        /// <summary>The position column of a transform — where a device/eye sits in tracking space.</summary>
        public static Vector3 Origin(in Matrix4x4 m) => m.Translation;

        /// <summary>
        /// Offset transform: a spin about Z (SpinDegrees) first, then yaw/pitch/roll, then the
        /// translation in meters.
        /// </summary>
        public static Matrix4x4 OffsetTransform(Vector3 translation, float pitchDeg, float yawDeg, float rollDeg,
            float spinDeg = 0f)
        {
            // Spin is applied first in local space because System.Numerics uses row vectors: the
            // leftmost matrix acts first.
            var spin = Matrix4x4.CreateRotationZ(Deg(spinDeg));
            // Yaw turns about Y, pitch about X, roll about Z, all in radians after conversion.
            var twist = Matrix4x4.CreateFromYawPitchRoll(Deg(yawDeg), Deg(pitchDeg), Deg(rollDeg));
            return spin * twist * Matrix4x4.CreateTranslation(translation);
        }

        /// <summary>
        /// UV in [0,1] on the panel quad for a world-space intersection point, given the panel's world
        /// matrix and physical width/height in meters. Uses the panel's own local frame (returns NaN
        /// if it can't be inverted).
        /// </summary>
        public static (float u, float v, float signedDepth) ProjectToPanel(Vector3 worldPoint,
            in Matrix4x4 panelWorld, float panelWidthMeters, float panelHeightMeters)
        {
            if (!Matrix4x4.Invert(panelWorld, out var inv))
                return (float.NaN, float.NaN, float.NaN);
            // The inverse moves the point into panel space, where the quad is centred on the
            // origin in the XY plane.
            var local = Vector3.Transform(worldPoint, inv);
            // Example: on a 0.4 m wide panel, local X = 0.1 gives u = 0.25 + 0.5 = 0.75.
            var u = local.X / panelWidthMeters + 0.5f;
            var v = 0.5f - local.Y / panelHeightMeters; // top = v 0
            // Z is the signed distance from the panel plane, in meters when panelWorld carries no
            // scale.
            var depth = local.Z;
            return (u, v, depth);
        }

        private static float Deg(float d) => d * (System.MathF.PI / 180f);
    }
}
