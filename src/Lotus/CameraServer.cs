using System.Runtime.InteropServices;

namespace Lotus
{
    /// <summary>
    /// The plugin's camera server. Init must run before a camera object is created.
    /// </summary>
    public class CameraServer
    {
        [DllImport(RecognitionEngineLib.recognition_engine)]
        internal static extern void camera_server_init();

        public static void Init()
        {
            camera_server_init();
        }
    }
}
