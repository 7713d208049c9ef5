using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Lotus
{
    /// <summary>
    /// Each CreateNewInstance makes a separate native object, and nothing is cached. Dispose only
    /// destroys it: stopping the preview and closing the camera are separate calls.
    /// </summary>
    public class VideoSeeBackground : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]//C++ code using __stdcall
        public delegate void OnCameraProjectionAvaliableCallback(IntPtr projection, int size);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_create(int cameraId);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_destroy(int objId);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_openCamera(int objId);

        [DllImport("recognition-engine")]
        internal static extern bool video_see_background_supportedPreviewSize(int objId, out int width, out int height);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_setPreviewSize(int objId, int width, int height);

        [DllImport("recognition-engine")]
        internal static extern void video_see_background_setTexturePtr(int objId, IntPtr textureY, IntPtr textureUV, int w, int h, int format);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_startPreviewAsync(int objId, OnCameraProjectionAvaliableCallback callback);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_stopPreview(int objId);

        [DllImport("recognition-engine")]
        internal static extern int video_see_background_closeCamera(int objId);

        [DllImport("recognition-engine")]
        internal static extern IntPtr video_see_background_getRenderFun();

        public static VideoSeeBackground CreateNewInstance(int cameraId)
        {
            Debug.Log("VideoSeeBackground - CreateNewInstance");
            // The camera server is initialised before the native background object is created, as
            // in RecognitionEngine.Instance.
            CameraServer.Init();
            return new VideoSeeBackground(video_see_background_create(cameraId));
        }

        private int _cppObjId;

        public Texture2D _textureY;
        public Texture2D _textureUV;

        private VideoSeeBackground(int cppObjId)
        {
            _cppObjId = cppObjId;

            _textureY = null;
            _textureUV = null;
        }

        public void Dispose()
        {
            video_see_background_destroy(_cppObjId);
            // After this, -1 is passed to every native call made on this instance.
            _cppObjId = -1;
        }

        public int ObjID()
        {
           return _cppObjId;
        }

        /// <summary>
        /// Connect camera server
        /// </summary>
        /// <returns>Return 0 if camera started successfully, or error code.</returns>
        public int ConnectServer()
        {
            return video_see_background_openCamera(_cppObjId);
        }

        /// <summary>
        /// Supported preview size
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns>bool - true</returns>
        public bool SupportedPreviewSize(out int width, out int height)
        {
            return video_see_background_supportedPreviewSize(_cppObjId, out width, out height);
        }

        /// <summary>
        /// Start preview
        /// </summary>
        /// <param name="callback"></param>
        public int EnablePreview(OnCameraProjectionAvaliableCallback callback)
        {
            // The engine keeps calling this callback while the preview runs. The caller must keep
            // the delegate referenced until DisablePreview.
            return video_see_background_startPreviewAsync(_cppObjId, callback);
        }

        /// <summary>
        /// Stop preview
        /// </summary>
        public int DisablePreview()
        {
            return video_see_background_stopPreview(_cppObjId);
        }

        /// <summary>
        /// Closes the previously opened camera server and stop preview.
        /// </summary>
        public int DisconnectServer()
        {
            return video_see_background_closeCamera(_cppObjId);
        }

        /// <summary>
        /// Gets the function that needs to be called from <see cref="GL.IssuePluginEvent(IntPtr, int)"/>
        /// to update the video texture. In most cases, this function should be called once per frame.
        /// </summary>
        /// <returns>The function pointer needed to update the video texture.</returns>
        public IntPtr GetRenderFunCallback()
        {
            return video_see_background_getRenderFun();
        }

        public int SetPreviewSize(int width, int height)
        {
            return video_see_background_setPreviewSize(_cppObjId, width, height);
        }

        /// <summary>
        /// Create Texture and pass them to plugin.
        /// All image tracking plugins require a custom texture for binding the video source.
        /// This function helps create that texture and initialize the video source.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void CreateTextureAndPass2Plugin(int width, int height)
        {
            TextureFormat textureFormat = TextureFormat.Alpha8;
            TEXTURE_FORMAT format = TEXTURE_FORMAT.TEXTURE_RGB;

            // On Android the frame is split in two. Y is a full-size Alpha8 plane. UV is an RG16
            // plane at half width and half height with two bytes per texel, and format is YUV. For
            // example, 640x480 gives Y 640x480 and UV 320x240. Odd sizes round down: 641/2 = 320.
            if (Application.platform == RuntimePlatform.Android)
            {
                textureFormat = TextureFormat.Alpha8;
                _textureUV = new Texture2D(width / 2, height / 2, TextureFormat.RG16, false);
                _textureUV.filterMode = FilterMode.Bilinear;
                _textureUV.Apply();
                format = TEXTURE_FORMAT.TEXTURE_YUV;
            }
            else if (Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.WindowsEditor
                    || Application.platform == RuntimePlatform.WSAPlayerX86
                    || Application.platform == RuntimePlatform.WSAPlayerX64)
            {
                textureFormat = TextureFormat.BGRA32;
                // Windows uses one BGRA32 texture. The 0x0 UV texture exists only so a native
                // pointer can still be passed, and format is RGB. Other platforms keep Alpha8 and
                // format RGB, and pass a null UV pointer when _textureUV is not assigned.
                _textureUV = new Texture2D(0, 0);
                format = TEXTURE_FORMAT.TEXTURE_RGB;
            }

            _textureY = new Texture2D(width, height, textureFormat, false);
            _textureY.filterMode = FilterMode.Bilinear;
            _textureY.Apply();

            // The full frame width and height are passed, not the UV plane size, together with the
            // format flag chosen above.
            video_see_background_setTexturePtr(_cppObjId, _textureY.GetNativeTexturePtr(), _textureUV != null ? _textureUV.GetNativeTexturePtr() : IntPtr.Zero, width, height, (int)format);
        }
    }
}
