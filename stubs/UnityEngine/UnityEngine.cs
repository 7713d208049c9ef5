// Stand-in for the Unity engine: only the members that the SDK's scripts use, doing the work for
// real on the calling thread, so the scripts run outside Unity. The host (the example, the tests)
// plays the engine's part: it creates components, calls Awake and issues the render events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using N = System.Numerics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>Runs the routine to its end on the calling thread.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public enum RuntimePlatform { WindowsEditor, WindowsPlayer, Android, WSAPlayerX86, WSAPlayerX64, IPhonePlayer }

    public static class Application
    {
        private static string _persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityPersistentData");

        /// <summary>A folder that exists. The host may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get { return Directory.CreateDirectory(_persistentDataPath).FullName; }
            set { _persistentDataPath = value; }
        }

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsEditor;

        /// <summary>Ends the process, as a player does.</summary>
        public static void Quit()
        {
            Environment.Exit(0);
        }
    }

    public enum TextureFormat { Alpha8, RG16, BGRA32 }

    public enum FilterMode { Bilinear }

    public class Texture2D
    {
        private readonly IntPtr _pixels;

        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.BGRA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            int bytesPerPixel = textureFormat == TextureFormat.Alpha8 ? 1 : textureFormat == TextureFormat.RG16 ? 2 : 4;
            // Engine textures live until they are destroyed, which this stand-in never does, so the
            // native plugin may keep writing into the memory it was handed.
            int size = Math.Max(1, width * height * bytesPerPixel);
            _pixels = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, _pixels, size);
        }

        public void Apply() { }

        /// <summary>The address of the pixel memory, which the native plugin writes into.</summary>
        public IntPtr GetNativeTexturePtr()
        {
            return _pixels;
        }
    }

    public static class GL
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEvent(int eventID);

        /// <summary>Calls the native render function, as the engine's render thread does.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventID);
        }
    }

    public class Random
    {
        public static int Range(int min, int max)
        {
            return System.Random.Shared.Next(min, max);
        }
    }

    /// <summary>A GET, or a POST with headers, that has finished when the constructor returns.</summary>
    public class WWW
    {
        private static readonly HttpClient Client = new HttpClient();

        public string text { get; private set; }
        public string error { get; private set; }

        public WWW(string url) : this(new HttpRequestMessage(HttpMethod.Get, url)) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
            : this(PostRequest(url, postData, headers)) { }

        private WWW(HttpRequestMessage request)
        {
            try
            {
                using (HttpResponseMessage response = Client.Send(request))
                {
                    text = response.Content.ReadAsStringAsync().Result;
                    error = response.IsSuccessStatusCode ? null : (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                text = string.Empty;
                error = e.Message;
            }
        }

        private static HttpRequestMessage PostRequest(string url, byte[] postData, Dictionary<string, string> headers)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new ByteArrayContent(postData);
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return request;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }

        internal N.Vector3 ToNumerics() { return new N.Vector3(x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        private Quaternion(N.Quaternion q)
        {
            x = q.X;
            y = q.Y;
            z = q.Z;
            w = q.W;
        }

        /// <summary>Degrees, applied about z, then x, then y.</summary>
        public static Quaternion Euler(Vector3 euler)
        {
            const float rad = MathF.PI / 180f;
            return new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, euler.y * rad)
                * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitX, euler.x * rad)
                * N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitZ, euler.z * rad));
        }

        /// <summary>The rotation whose z axis is forward and whose y axis is as near upwards as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            N.Vector3 z = N.Vector3.Normalize(forward.ToNumerics());
            N.Vector3 x = N.Vector3.Normalize(N.Vector3.Cross(upwards.ToNumerics(), z));
            N.Vector3 y = N.Vector3.Cross(z, x);
            // System.Numerics takes the images of the axes as rows.
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
        }

        internal N.Quaternion ToNumerics() { return new N.Quaternion(x, y, z, w); }
    }

    /// <summary>
    /// Column vectors, mRC is row R, column C. The math is System.Numerics' on the same entries;
    /// its rotations are for row vectors, so they are transposed here.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        private Matrix4x4(N.Matrix4x4 m)
        {
            m00 = m.M11; m01 = m.M12; m02 = m.M13; m03 = m.M14;
            m10 = m.M21; m11 = m.M22; m12 = m.M23; m13 = m.M24;
            m20 = m.M31; m21 = m.M32; m22 = m.M33; m23 = m.M34;
            m30 = m.M41; m31 = m.M42; m32 = m.M43; m33 = m.M44;
        }

        private N.Matrix4x4 ToNumerics()
        {
            return new N.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }

        public static Matrix4x4 identity { get { return new Matrix4x4(N.Matrix4x4.Identity); } }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            return new Matrix4x4(lhs.ToNumerics() * rhs.ToNumerics());
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            return new Matrix4x4(N.Matrix4x4.Transpose(N.Matrix4x4.CreateFromQuaternion(q.ToNumerics())));
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q) * new Matrix4x4(N.Matrix4x4.CreateScale(s.ToNumerics()));
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            return m;
        }
    }
}
