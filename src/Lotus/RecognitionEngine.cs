using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Lotus
{
    /// <summary>
    /// Client Recognition Engine Instance - multiple.
    /// </summary>
    public class RecognitionEngine : IDisposable
    {
        /// <summary>
        /// AddTargetCallback result.
        /// </summary>
        public enum AddTargetResult
        {
            TUnknow = 0x0,

            /// <summary>
            /// Add Target or Img successful.
            /// </summary>
            TSuccess = 0x1,

            /// <summary>
            /// Add Target or Img failed.
            /// </summary>
            TFail = 0x2,

            /// <summary>
            /// Target or Img already added.
            /// </summary>
            TAdded = 0x3,
        }

        /// <summary>
        /// Recognition Mode include single and continuousTracking.
        /// </summary>
        public enum RecognitionMode
        {
            Recognize = 0x0,

            ContinuousTracking = 0x1,
        }

        /// <summary>
        /// Recognition state
        /// </summary>
        public enum RecognitionState
        {
            /// <summary>
            /// Preparing recognition.
            /// </summary>
            Preparing = 0x0,

            /// <summary>
            /// Unauthorized to recognition server.
            /// </summary>
            Unauthorized = 0x1,

            /// <summary>
            /// Recognition started.
            /// </summary>
            Start = 0x2,

            /// <summary>
            /// Recognition stop.
            /// </summary>
            Stop = 0x3,

            /// <summary>
            /// Recognition time out(10s).
            /// </summary>
            TimeOut = 0x4,
        }

        /// <summary>
        /// recognition type
        /// </summary>
        public enum RecognitionType
        {
            Obj3D,
            Img2D
        }

        /// <summary>
        /// Callback for add target file to recognition engine.
        /// </summary>
        /// <param name="result">Add target result.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] //C++ code using __stdcall
        public delegate void OnAddTargetCallback(AddTargetResult result, int targetId);

        /// <summary>
        /// Callback for recognition result, img name
        /// </summary>
        /// <param name="imgName"></param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] //__stdcall C++
        public delegate void OnImgRecoResult(IntPtr imgName);

        /// <summary>
        /// Callback for recognition state change.
        /// </summary>
        /// <param name="result">Recognition result state.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] //C++ code using __stdcall
        public delegate void OnRecoStateChangeCallback(RecognitionState result);

        /// <summary>
        /// At most one engine per camera id is cached through Instance().
        /// </summary>
        private static Dictionary<int, RecognitionEngine> _recoEngineDic = new Dictionary<int, RecognitionEngine>();

        /// <summary>
        /// The camera id that Instance() cached this engine under. Dispose removes the dictionary
        /// entry under this value.
        /// </summary>
        private int _cameraId;

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_create(int cameraId, RecognitionType recognitionType);

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_destroy(int objId);

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_connectServer(int objId);

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_disconnectServer(int objId);

        [DllImport("recognition-engine")]
        internal static extern void recognition_engine_addTargetFileAsync(int objId, string targetFile, string OrbVoc, int targetId, OnAddTargetCallback callback);

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_removeTargetFile(int objId, int targetId);

        [DllImport("recognition-engine")]
        internal static extern byte recognition_engine_isTargetAdded(int objId, string targetFile, int targetId);

        [DllImport("recognition-engine")]
        internal static extern bool recognition_engine_supportedPreviewSize(int objId, out int width, out int height);

        [DllImport("recognition-engine")]
        internal static extern int recognition_engine_setPreviewSize(int objId, int width, int height);

        [DllImport("recognition-engine")]
        internal static extern void recognition_engine_setRecognitionFps(int objId, int fps);

        [DllImport("recognition-engine")]
        internal static extern void recognition_engine_startRecognitionAsync(int objId, string token, string key, int timeOut, RecognitionMode recognitionMode, OnRecoStateChangeCallback callback);

        [DllImport("recognition-engine")]
        internal static extern void recognition_engine_stopRecognition(int objId);
        
        [DllImport("recognition-engine")]
        internal static extern void recognition_engine_getRecognitionData(int objId,
                out float m00, out float m01, out float m02, out float m03,
                out float m10, out float m11, out float m12, out float m13,
                out float m20, out float m21, out float m22, out float m23,
                out float m30, out float m31, out float m32, out float m33,

                out float n00, out float n01, out float n02, out float n03,
                out float n10, out float n11, out float n12, out float n13,
                out float n20, out float n21, out float n22, out float n23,
                out float n30, out float n31, out float n32, out float n33,

                int id, OnImgRecoResult onImgRecoResult);

        /// <summary>
        /// A cached engine is returned as is. Its recognition type stays the one it was created
        /// with, and recognitionType is ignored.
        /// </summary>
        public static RecognitionEngine Instance(int cameraId, RecognitionType recognitionType)
        {
            if (_recoEngineDic.ContainsKey(cameraId))
            {
                Debug.Log("RecognitionEngine - GetInstance");
                return _recoEngineDic[cameraId];
            }

            Debug.Log("RecognitionEngine - CreateNewInstance");
            // The camera server is initialised before the native engine is created.
            CameraServer.Init();
            RecognitionEngine instance = new RecognitionEngine(recognition_engine_create(cameraId, recognitionType));
            instance._cameraId = cameraId;
            _recoEngineDic.Add(cameraId, instance);
            return instance;
        }

        private int _cppObjId;

        /// <summary>
        /// Connecting happens in the constructor. Building an engine directly does not add it to
        /// the cache.
        /// </summary>
        public RecognitionEngine(int cppObjId)
        {
            _cppObjId = cppObjId;
            ConnectServer();
        }

        /// <summary>
        /// Release Engine Instance.
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs before destroy, while the native id is still valid.
            DisconnectServer();
            recognition_engine_destroy(_cppObjId);

            if (_recoEngineDic.ContainsKey(_cameraId) && _recoEngineDic[_cameraId] == this)
            {
                Debug.Log("RecognitionEngine - RemoveInstance _cameraId-> " + _cameraId);
                _recoEngineDic.Remove(_cameraId);
            }

            // After this, -1 is passed to every native call made on this instance.
            _cppObjId = -1;
        }

        private int ConnectServer()
        {
            int result = recognition_engine_connectServer(_cppObjId);

            int width = 0, height = 0;
            // The preview size is set to whatever the engine reports as supported, whatever the
            // connect result.
            recognition_engine_supportedPreviewSize(_cppObjId, out width, out height);
            recognition_engine_setPreviewSize(_cppObjId, width, height);

            return result;
        }

        private int DisconnectServer()
        {
            return recognition_engine_disconnectServer(_cppObjId);
        }

        /// <summary>
        /// Add target or img start
        /// </summary>
        /// <param name="targetFile">Target file name.</param>
        /// <param name="targetId">Target id.</param>
        /// <param name="callback">Result callback.</param>
        public void AddTargetFileAsync(string targetFile, int targetId, OnAddTargetCallback callback)
        {
            // An empty vocabulary is passed for this overload.
            AddTargetFileAsync(targetFile, string.Empty, targetId, callback);
        }

        public void AddTargetFileAsync(string targetFile, string orbVoc, OnAddTargetCallback callback)
        {
            // This overload always passes -1 as the target id.
            AddTargetFileAsync(targetFile, orbVoc, -1, callback);
        }

        private void AddTargetFileAsync(string targetFile, string orbVoc, int targetId, OnAddTargetCallback callback)
        {
            // The engine calls the callback later from native code. The caller must keep the
            // delegate referenced until then, because the marshalled function pointer alone does
            // not keep it from being collected.
            recognition_engine_addTargetFileAsync(_cppObjId, targetFile, orbVoc, targetId, callback);
        }

        /// <summary>
        /// Remove img target file.
        /// </summary>
        /// <param name="targetId"></param>
        /// <returns></returns> 
        public int RemoveTargetFile(int targetId)
        {
            return recognition_engine_removeTargetFile(_cppObjId, targetId);
        }

        /// <summary>
        /// Add target or img success
        /// </summary>
        /// <param name="targetFile"></param>
        /// <returns>byte 1 this target added</returns>
        public byte IsTargetAdded(string targetFile, int targetId)
        {
            return recognition_engine_isTargetAdded(_cppObjId, targetFile, targetId);
        }

        /// <summary>
        /// Set single recognition fps
        /// </summary>
        /// <param name="fps"></param>
        public void SetRecognitionFps(int fps)
        {
            recognition_engine_setRecognitionFps(_cppObjId, fps);
        }

        /// <summary>
        /// Start recognition async.
        /// </summary>
        /// <param name="timeOut">time to stop - ms</param>
        /// <param name="recognitionMode">recognition mode</param>
        /// <param name="callback">recognition result callback</param>
        public void StartAsync(int timeOut, RecognitionMode recognitionMode, OnRecoStateChangeCallback callback)
        {
            // Recognition starts only once the token and key arrive. This method returns before
            // that happens.
            LotusApplicationBase.Instance().GetTokenAndKeyAsync((token, key) =>
            {
                recognition_engine_startRecognitionAsync(_cppObjId, token, key, timeOut, recognitionMode, callback);
            });
        }

        public void StartAsync(string token, string key, int timeOut, RecognitionMode recognitionMode, OnRecoStateChangeCallback callback)
        {
            recognition_engine_startRecognitionAsync(_cppObjId, token, key, timeOut, recognitionMode, callback);
        }

        /// <summary>
        /// Stop recognition, this recognition async will call recognitionCallback. 
        /// </summary>
        public void Stop()
        {
            recognition_engine_stopRecognition(_cppObjId);
        }

        /// <summary>
        /// Uses target id -1 and no HoloLens correction. The matrices are discarded, so only the
        /// onImgRecoResult callback carries a result.
        /// </summary>
        public void TryGetRecognitionResule(ARDeviceType deviceType, OnImgRecoResult onImgRecoResult)
        {
            Matrix4x4 target2rgbcamera = new Matrix4x4();
            Matrix4x4 rgbcamera2world = new Matrix4x4();

            Target2RGBCamera(out target2rgbcamera, out rgbcamera2world, -1, deviceType, new Vector3(), onImgRecoResult);
        }

        /// <summary>
        /// Try to get target result.
        /// </summary>
        /// <param name="target2rgbcamera">Extrinsic.</param>
        /// <param name="rgbcamera2world">World matrix.</param>
        public void TryGetRecognitionResule(out Matrix4x4 target2rgbcamera, out Matrix4x4 rgbcamera2world,
            int targetId, ARDeviceType deviceType, Vector3 _hololensDeviceDeviationCorrectionEuler)
        {
            Target2RGBCamera(out target2rgbcamera, out rgbcamera2world, targetId, deviceType, _hololensDeviceDeviationCorrectionEuler, null);
        }

        private void Target2RGBCamera(out Matrix4x4 target2rgbcamera, out Matrix4x4 rgbcamera2world,
            int targetId, ARDeviceType deviceType, Vector3 _hololensDeviceDeviationCorrectionEuler, OnImgRecoResult onImgRecoResult)
        {
            // Each native value is written into the Unity field of the same row/column name (mRC =
            // row R, column C).
            recognition_engine_getRecognitionData(_cppObjId,
            out target2rgbcamera.m00, out target2rgbcamera.m01, out target2rgbcamera.m02, out target2rgbcamera.m03,
            out target2rgbcamera.m10, out target2rgbcamera.m11, out target2rgbcamera.m12, out target2rgbcamera.m13,
            out target2rgbcamera.m20, out target2rgbcamera.m21, out target2rgbcamera.m22, out target2rgbcamera.m23,
            out target2rgbcamera.m30, out target2rgbcamera.m31, out target2rgbcamera.m32, out target2rgbcamera.m33,

            out rgbcamera2world.m00, out rgbcamera2world.m01, out rgbcamera2world.m02, out rgbcamera2world.m03,
            out rgbcamera2world.m10, out rgbcamera2world.m11, out rgbcamera2world.m12, out rgbcamera2world.m13,
            out rgbcamera2world.m20, out rgbcamera2world.m21, out rgbcamera2world.m22, out rgbcamera2world.m23,
            out rgbcamera2world.m30, out rgbcamera2world.m31, out rgbcamera2world.m32, out rgbcamera2world.m33,

            targetId, onImgRecoResult);

            Matrix4x4 right2left;
            Right2Left(out right2left);
            // Left-multiplying converts the engine's right-handed pose into Unity's left-handed
            // frame.
            target2rgbcamera = right2left * target2rgbcamera;

            //on hololens, z axis is opposite in left coordinate.
            if (ARDeviceType.Hololense == deviceType)
            {
                // Negating column 2 flips the z basis axis of the camera-to-world matrix. The
                // translation column 3 is untouched.
                rgbcamera2world.m02 *= -1;
                rgbcamera2world.m12 *= -1;
                rgbcamera2world.m22 *= -1;
                rgbcamera2world.m32 *= -1;

                // Quaternion.Euler takes degrees. The correction is applied after the handedness
                // change, and only on HoloLens.
                Matrix4x4 deviceDeviation = Matrix4x4.Rotate(Quaternion.Euler(_hololensDeviceDeviationCorrectionEuler));
                target2rgbcamera = deviceDeviation * target2rgbcamera;
            }
        }

        /// <summary>
        /// The result has determinant -1, so it changes handedness. The rotation is 180° about z,
        /// taking (x,y,z) to (-x,-y,z). xMirror then negates x. For example, (1,2,3) becomes
        /// (-1,-2,3) and then (1,-2,3), so the net effect flips y.
        /// </summary>
        private void Right2Left(out Matrix4x4 right2left)
        {
            //right-hand -> left-hand
            Matrix4x4 xMirror = Matrix4x4.identity;
            xMirror.m00 *= -1;

            Vector3 upVector = new Vector3(0, -1, 0);
            Quaternion rot = Quaternion.LookRotation(new Vector3(0, 0, 1), upVector);

            Matrix4x4 zRotation = Matrix4x4.TRS(Vector3.zero, rot, Vector3.one);

            right2left = xMirror * zRotation;
        }
    }
}
