/*
 * Wraps the native camera calibration service in one shared instance that registers with the event
 * center when created. Init, Deinit and Calibration pass straight through to the native service,
 * and Init always uses a fixed 640x480 image size. OnEvent passes authentication results to
 * chessboardApproveAction along with the event data. It passes calibration results to
 * identificationAction without the data and ignores every other event.
 */
using System;
using System.Runtime.InteropServices;

namespace Lotus
{
    public class CameraCalibration : ILotusEventHandler
    {
        [DllImport("recognition-engine")]
        internal static extern void camera_calibration_service_init(int nImgW, int nImgH);

        [DllImport("recognition-engine")]
        internal static extern void camera_calibration_service_deinit();

        [DllImport("recognition-engine")]
        internal static extern void camera_calibration_service_calibration();

        /// <summary>
        /// Left null, authentication outcomes are silently dropped, because OnEvent checks for null
        /// before calling.
        /// </summary>
        public Action<LotusEvent, int> chessboardApproveAction;
        public Action<LotusEvent> identificationAction;

        private static CameraCalibration _instance;
        public static CameraCalibration Instance()
        {
            if (_instance == null)
            {
                _instance = new CameraCalibration();
            }

            return _instance;
        }

        private CameraCalibration()
        {
            LotusEventCenterBase.Instance().Register(this);
        }

        public void Init()
        {
            // The size passed here is fixed and does not come from any camera's preview size.
            camera_calibration_service_init(640, 480);
        }

        public void Deinit()
        {
            camera_calibration_service_deinit();
        }

        public void Calibration()
        {
            camera_calibration_service_calibration();
        }

        public void OnEvent(LotusEvent evt, int data)
        {
            switch (evt)
            {
                // Failure and success both go to the same delegate, so the listener must tell them
                // apart by evt.
                case LotusEvent.AuthenticationFailure:
                    if (chessboardApproveAction != null) { chessboardApproveAction(evt, data); }
                    break;
                case LotusEvent.SuccessfulAuthentication:
                    if (chessboardApproveAction != null) { chessboardApproveAction(evt, data); }
                    break;

                // Only the event is passed on; the data value is dropped for calibration outcomes.
                case LotusEvent.CalibrationFailure:
                    if (identificationAction != null) { identificationAction(evt); }
                    break;
                case LotusEvent.SuccessfulCalibration:
                    if (identificationAction != null) { identificationAction(evt); }
                    break;
            }
        }
    }
}
