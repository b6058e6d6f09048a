// Stand-in for the Unity engine (UnityEngine): only the members the add-on and the example's host
// reach. No engine runs here; the game's stand-in (KSP.cs) fills these values in.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float length = (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            double half = degrees * Math.PI / 360.0; float s = (float)Math.Sin(half) / length;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }
        // The rotation matrix of a unit quaternion applied to the vector.
        public static Vector3 operator *(Quaternion q, Vector3 p)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f, xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2, wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3((1f - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
                (xy + wz) * p.x + (1f - (xx + zz)) * p.y + (yz - wx) * p.z,
                (xz - wy) * p.x + (yz + wx) * p.y + (1f - (xx + yy)) * p.z);
        }
    }

    public static class Mathf
    {
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public const float Rad2Deg = 57.29578f;
    }

    /// <summary>
    /// This is an empty class here, so no engine sends Awake as Unity does. That is why the
    /// example's Host calls Awake itself by reflection.
    /// </summary>
    public class MonoBehaviour { }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 up { get { return rotation * Vector3.up; } }
    }

    public class GameObject
    {
        public Transform transform;
        public GameObject(Transform transform) { this.transform = transform; }
    }

    public enum WrapMode { Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum WeightedMode { None, Both = 3 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public WeightedMode weightedMode;
        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; weightedMode = WeightedMode.None;
        }
    }

    // Holds keys and wrap modes only: the add-on copies them and evaluates its own curve.
    public class AnimationCurve
    {
        /// <summary>
        /// This is a public array field here, so writing keys[1].weightedMode changes the curve
        /// itself. Unity's keys property hands back a copy instead.
        /// </summary>
        public Keyframe[] keys;
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }
}
