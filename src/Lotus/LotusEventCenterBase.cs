/*
 * Pulls queued events from the native recognition-engine library and passes each one to registered
 * C# handlers. A caller polls DispatchEvents; each call drains the native queue, copies its event
 * codes and data values into managed arrays, and walks them in order. Event codes are cast
 * straight to LotusEvent, so the enum's numbering must match the native side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Lotus
{
    /// <summary>
    /// Lotus Event type.
    /// </summary>
    public enum LotusEvent
    {
        /// <summary>
        /// Numbering starts at 0 and rises by one, so CameraPreviewSizeChange is 1 and RecogSuccess
        /// is 5.
        /// </summary>
        Unknow = 0,

        CameraPreviewSizeChange, //摄像头预览大小发生改变
        CameraStartPreview, //摄像头开始预览
        CameraStopPreview, //摄像头预览停止
        CameraTextureDataSizeChange, //摄像头纹理数据大小发生改变
        RecogSuccess, //识别成功
        RecogTracking,//跟踪中
        RecogLost,//跟踪丢失
        CameraRuntimeError,//摄像头启动时发送错误
        AuthenticationFailure,
        SuccessfulAuthentication, 
        CalibrationFailure,
        SuccessfulCalibration, 
        OnceFrameRender,
        CameraIntrinsicAvaliable,
        
    }

    /// <summary>
    /// 事件发生时通知的接口
    /// </summary>
    public interface ILotusEventHandler
    {
        void OnEvent(LotusEvent evt, int data);
    }

    /// <summary>
    /// 识别状态改变时通知的接口
    /// </summary>
    public interface IRecognitionServiceListener
    {
        void OnStateChange(RecognitionEngine.RecognitionState recoState);
    }

    /// <summary>
    /// Lotus Event Center Base.
    /// </summary>
    public class LotusEventCenterBase
    {
        private static LotusEventCenterBase _instance;
        
        public static LotusEventCenterBase Instance()
        {
            // Created lazily on the first call and shared by every caller after that.
            if (_instance == null)
            {
                _instance = new LotusEventCenterBase();
            }

            return _instance;
        }
        private List<ILotusEventHandler> _handlers = null;

        /// <summary>
        /// Protected so only this class or a subclass can create an instance.
        /// </summary>
        protected LotusEventCenterBase()
        {
            _handlers = new List<ILotusEventHandler>();
        }

        [DllImport(RecognitionEngineLib.recognition_engine,
            EntryPoint = "event_center_getEventsAndClear")]
        internal static extern void event_center_getEventsAndClear(ref IntPtr events, ref IntPtr datas, ref Int32 count);

        public void Register(ILotusEventHandler handler)
        {
            // List.Add allows duplicates, so a handler registered twice receives each event twice.
            _handlers.Add(handler);
        }
        public void UnRegister(ILotusEventHandler handler)
        {
            // Removes only the first matching registration.
            _handlers.Remove(handler);
        }

        public void DispatchEvents()
        {
            IntPtr events = IntPtr.Zero;
            IntPtr datas = IntPtr.Zero;
            Int32 count = 0;
            
            event_center_getEventsAndClear(ref events, ref datas, ref count);
            // With no events the native pointers are never read.
            if (count > 0)
            {
                int[] nEvents = new int[count];
                int[] nDatas = new int[count];
                
                // Example: count 2, codes [5, 6] become RecogSuccess then RecogTracking, each
                // paired with the data value at the same index.
                Marshal.Copy(events, nEvents, 0, count);
                Marshal.Copy(datas, nDatas, 0, count);

                for (int i = 0; i < nEvents.Length; ++i)
                {
                    // Every handler sees every event in native order. A copy of the list is walked,
                    // so a handler may register or unregister inside OnEvent.
                    foreach (ILotusEventHandler handler in _handlers.ToArray())
                    {
                        handler.OnEvent((LotusEvent)nEvents[i], nDatas[i]);
                    }    
                }
            }
        }
    }

    /// <summary>
    /// Explicit values 0 and 1 give each format a fixed integer.
    /// </summary>
    internal enum TEXTURE_FORMAT
    {
        TEXTURE_RGB = 0,
        TEXTURE_YUV = 1
    }


    public class RecognitionEngineLib
    {
        /// <summary>
        /// Library name used by the DllImport declarations in this namespace.
        /// </summary>
        public const string recognition_engine = "recognition-engine";
    }
}
