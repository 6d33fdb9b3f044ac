// Stand-in for the game's engine (UnityEngine): a plain stand-in with only what the two mods and
// the example host call, so that the mods build and run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // The objects of the loaded scene, in creation order.
        private static readonly List<Object> _live = new();
        private bool _destroyed;

        public Object()
        {
            _live.Add(this);
        }

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            _live.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => _live.OfType<T>().ToArray();

        // Unity's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        protected static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;

        public override bool Equals(object obj) => base.Equals(obj);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class Camera : Object
    {
        // A headset's own field of view, used for an eye that has no override.
        private const float HeadsetFov = 100f;

        private readonly Dictionary<StereoscopicEye, Matrix4x4> _stereoOverrides = new();

        public enum StereoscopicEye
        {
            Left,
            Right
        }

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool stereoEnabled { get; set; }

        public void SetStereoProjectionMatrix(StereoscopicEye eye, Matrix4x4 matrix) => _stereoOverrides[eye] = matrix;

        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) =>
            _stereoOverrides.TryGetValue(eye, out var matrix)
                ? matrix
                : Matrix4x4.Perspective(HeadsetFov, aspect, nearClipPlane, farClipPlane);

        public void ResetStereoProjectionMatrices() => _stereoOverrides.Clear();

        // The non-stereo projection always follows fieldOfView here, so there is nothing to reset.
        public void ResetProjectionMatrix()
        {
        }
    }

    // Only the entries that a perspective projection fills; all others are zero.
    public readonly record struct Matrix4x4(float m00, float m11, float m22, float m23, float m32)
    {
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float cotangent = 1f / MathF.Tan(fov * MathF.PI / 360f);
            float depth = zNear - zFar;
            return new Matrix4x4(cotangent / aspect, cotangent, (zFar + zNear) / depth, 2f * zFar * zNear / depth, -1f);
        }
    }

    public readonly record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color blue => new(0f, 0f, 1f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color magenta => new(1f, 0f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public enum KeyCode
    {
        UpArrow = 273,
        DownArrow = 274,
        PageUp = 280,
        PageDown = 281,
        F9 = 290
    }

    public static class Input
    {
        // The host fills this for one frame and clears it after the frame.
        public static readonly HashSet<KeyCode> KeysDownThisFrame = new();

        public static bool GetKeyDown(KeyCode key) => KeysDownThisFrame.Contains(key);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Object
    {
        private float _intensity;

        // As in Unity, a destroyed light can no longer be changed.
        public float intensity
        {
            get => _intensity;
            set => _intensity = IsNull(this) ? throw new InvalidOperationException("The light has been destroyed.") : value;
        }

        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; }
        public static Color ambientLight { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }
}
