/*
 * Drives the recognition engine, the video background, frame capture, calibration and the event
 * center through the native plugin, with the stub engine standing in for Unity. Plugin events are
 * queued and reach handlers only when the event center dispatches. So tests call Dispatch first to
 * drain what earlier tests left, and again to read what their own calls queued. Render events are
 * issued by hand through GL.IssuePluginEvent, as the engine's render thread would. Texture
 * contents are read back from the memory the stub textures hand to the plugin. Engine tests use
 * distinct camera ids, because engines are kept one per camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Lotus;
using UnityEngine;
using Xunit;
using static Lotus.RecognitionEngine;

namespace Lotus.Tests
{
    public class PluginTests
    {
        static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample-target.txt");

        class Recorder : ILotusEventHandler
        {
            public readonly List<string> Events = new List<string>();

            public void OnEvent(LotusEvent evt, int data) { Events.Add(evt + " " + data); }
        }

        /// <summary>Dispatches what the plugin queued and returns what a handler saw of it.</summary>
        static List<string> Dispatch()
        {
            // The recorder is registered only around this one dispatch. It therefore sees just the
            // events queued since the previous dispatch, and it does not linger to see later ones.
            Recorder recorder = new Recorder();
            LotusEventCenterBase.Instance().Register(recorder);
            LotusEventCenterBase.Instance().DispatchEvents();
            LotusEventCenterBase.Instance().UnRegister(recorder);
            return recorder.Events;
        }

        /// <summary>
        /// Connects a background on camera 0 and starts its preview at the given size, with a
        /// projection callback that does nothing.
        /// </summary>
        static VideoSeeBackground Previewing(int width, int height)
        {
            VideoSeeBackground background = VideoSeeBackground.CreateNewInstance(0);
            background.ConnectServer();
            background.SetPreviewSize(width, height);
            background.EnablePreview((projection, size) => { });
            return background;
        }

        /// <summary>
        /// Copies the first size bytes of the texture's memory. The caller gives the size as width
        /// times height times bytes per pixel.
        /// </summary>
        static byte[] Pixels(Texture2D texture, int size)
        {
            byte[] pixels = new byte[size];
            Marshal.Copy(texture.GetNativeTexturePtr(), pixels, 0, size);
            return pixels;
        }

        [Fact]
        public void EachCameraHasOneEngineUntilDispose()
        {
            RecognitionEngine first = RecognitionEngine.Instance(10, RecognitionType.Img2D);
            RecognitionEngine other = RecognitionEngine.Instance(11, RecognitionType.Img2D);
            Assert.NotSame(first, other);
            // An existing engine is returned for its camera id even when a different recognition
            // type is asked for.
            Assert.Same(other, RecognitionEngine.Instance(11, RecognitionType.Obj3D));

            first.Dispose();
            // After Dispose, the same camera id gets a new engine, while the other camera's engine
            // is left as it was.
            RecognitionEngine again = RecognitionEngine.Instance(10, RecognitionType.Img2D);
            Assert.NotSame(first, again);
            Assert.Same(other, RecognitionEngine.Instance(11, RecognitionType.Img2D));
            again.Dispose();
            other.Dispose();
        }

        [Fact]
        public void TargetsAreAddedOnceAndRemoved()
        {
            RecognitionEngine engine = RecognitionEngine.Instance(20, RecognitionType.Img2D);
            List<string> results = new List<string>();
            OnAddTargetCallback added = (result, id) => results.Add(result + " " + id);
            engine.AddTargetFileAsync(Sample, 1, added);
            engine.AddTargetFileAsync(Sample, 1, added);
            engine.AddTargetFileAsync(Sample + ".missing", 2, added);
            engine.AddTargetFileAsync(Sample, string.Empty, added);
            // The expected results trace each add. The first add gives TSuccess. The same file and
            // id again gives TAdded. A missing file gives TFail with its id. An empty id string
            // still succeeds but reports id -1.
            Assert.Equal(new[] { "TSuccess 1", "TAdded 1", "TFail 2", "TSuccess -1" }, results);

            // IsTargetAdded gives 1 for an added target and 0 for one that is not.
            // RemoveTargetFile gives 0 on success and -1 when the id is already gone.
            Assert.Equal(1, engine.IsTargetAdded(Sample, 1));
            Assert.Equal(0, engine.RemoveTargetFile(1));
            Assert.Equal(0, engine.IsTargetAdded(Sample, 1));
            Assert.Equal(-1, engine.RemoveTargetFile(1));
            engine.Dispose();
        }

        [Fact]
        public void RecognitionStartsWithTheAppsTokenAndKey()
        {
            using (Host host = new Host())
            {
                RecognitionEngine engine = RecognitionEngine.Instance(30, RecognitionType.Img2D);
                engine.AddTargetFileAsync(Sample, 3, (result, id) => { });
                engine.SetRecognitionFps(30);
                // Drains the events queued by adding the target, so the next Dispatch holds only
                // the recognition events.
                Dispatch();
                List<RecognitionState> states = new List<RecognitionState>();
                // This overload takes no token or key. The running Host's app supplies them, and
                // recognition reaches Start with the state callback called twice.
                engine.StartAsync(1000, RecognitionMode.Recognize, states.Add);
                Assert.Equal(new[] { RecognitionState.Preparing, RecognitionState.Start }, states);
                // Recognizing the sample raises one RecogSuccess event carrying the target id, 3.
                Assert.Equal(new[] { "RecogSuccess 3" }, Dispatch());

                engine.Stop();
                Assert.Equal(RecognitionState.Stop, states.Last());
                engine.Dispose();
            }
        }

        [Fact]
        public void RecognitionWithoutTokenIsUnauthorized()
        {
            RecognitionEngine engine = RecognitionEngine.Instance(31, RecognitionType.Img2D);
            List<RecognitionState> states = new List<RecognitionState>();
            // An empty token stops recognition after Preparing with the Unauthorized state.
            engine.StartAsync(string.Empty, "key", 1000, RecognitionMode.Recognize, states.Add);
            Assert.Equal(new[] { RecognitionState.Preparing, RecognitionState.Unauthorized }, states);
            engine.Dispose();
        }

        [Fact]
        public void PoseComesBackLeftHandedWithTheTargetsName()
        {
            RecognitionEngine engine = RecognitionEngine.Instance(40, RecognitionType.Img2D);
            engine.AddTargetFileAsync(Sample, 4, (result, id) => { });
            // The explicit token and key need no Host, because only a non-empty token is checked
            // before recognition starts.
            engine.StartAsync("token", "key", 1000, RecognitionMode.Recognize, state => { });
            string name = null;
            engine.TryGetRecognitionResule(ARDeviceType.VideoSee, imgName => name = Marshal.PtrToStringUTF8(imgName));
            // The name comes back as a UTF-8 native string holding the target file's name.
            Assert.Equal("sample-target.txt", name);

            Matrix4x4 pose, world;
            engine.TryGetRecognitionResule(out pose, out world, 4, ARDeviceType.VideoSee, Vector3.zero);
            // The sample is 30 degrees about z, moved by (0.1, 0.2, 0.5): y comes back negated.
            Assert.Equal(new[] { 0.866025f, -0.5f, 0.1f, -0.5f, -0.866025f, -0.2f, 1f, 0.5f },
                new[] { pose.m00, pose.m01, pose.m03, pose.m10, pose.m11, pose.m13, pose.m22, pose.m23 });
            // For VideoSee, the camera-to-world matrix is identity.
            Assert.Equal(Matrix4x4.identity, world);
            engine.Dispose();
        }

        [Fact]
        public void HoloLensNegatesWorldZAndAppliesTheCorrection()
        {
            RecognitionEngine engine = RecognitionEngine.Instance(41, RecognitionType.Img2D);
            engine.AddTargetFileAsync(Sample, 4, (result, id) => { });
            Matrix4x4 pose, world;
            // The correction of 90 degrees about z is applied to the pose, and world z is negated:
            // m22 becomes -1.
            engine.TryGetRecognitionResule(out pose, out world, 4, ARDeviceType.Hololense, new Vector3(0, 0, 90));
            Assert.Equal(new[] { 1f, 1f, -1f, 0f }, new[] { world.m00, world.m11, world.m22, world.m23 });
            // 90 degrees about z takes the left-handed position (0.1, -0.2, 0.5) to (0.2, 0.1, 0.5).
            Assert.Equal(0.2f, pose.m03, 5);
            Assert.Equal(0.1f, pose.m13, 5);
            Assert.Equal(0.5f, pose.m23, 5);
            engine.Dispose();
        }

        [Fact]
        public void PreviewHandsOverTheProjectionAndStops()
        {
            Dispatch();
            VideoSeeBackground background = VideoSeeBackground.CreateNewInstance(0);
            VideoSeeBackground other = VideoSeeBackground.CreateNewInstance(0);
            // Two backgrounds on the same camera still get distinct object ids.
            Assert.NotEqual(background.ObjID(), other.ObjID());
            Assert.Equal(0, background.ConnectServer());
            int width, height;
            Assert.True(background.SupportedPreviewSize(out width, out height));
            Assert.Equal(0, background.SetPreviewSize(width, height));
            float[] projection = null;
            VideoSeeBackground.OnCameraProjectionAvaliableCallback onProjection = (values, size) =>
            {
                projection = new float[size];
                Marshal.Copy(values, projection, 0, size);
            };
            Assert.Equal(0, background.EnablePreview(onProjection));
            Assert.Equal(16, projection.Length);
            // The x scale equals the y scale times height over width. For a 640 by 480 preview,
            // projection[0] would be 0.75 of projection[5].
            Assert.Equal(projection[5] * height / width, projection[0], 5);

            Assert.Equal(0, background.DisablePreview());
            Assert.Equal(0, background.DisconnectServer());
            // Once disconnected, EnablePreview fails with -1.
            Assert.Equal(-1, background.EnablePreview(onProjection));
            // Starting and stopping the preview each queue one event with data 0, and these reach
            // the next dispatch.
            Assert.Equal(new[] { "CameraStartPreview 0", "CameraStopPreview 0" }, Dispatch());
            background.Dispose();
            other.Dispose();
            // After Dispose, ObjID reports -1.
            Assert.Equal(-1, background.ObjID());
        }

        [Fact]
        public void TexturesFollowThePlatformAndGetFrames()
        {
            // Application.platform is static and shared by every test, so it is set back to
            // WindowsEditor before the test ends.
            Application.platform = RuntimePlatform.Android;
            VideoSeeBackground android = Previewing(640, 480);
            android.CreateTextureAndPass2Plugin(640, 480);
            // Other platforms, such as iOS, get an Alpha8 texture and no UV texture.
            Application.platform = RuntimePlatform.IPhonePlayer;
            VideoSeeBackground other = VideoSeeBackground.CreateNewInstance(0);
            other.CreateTextureAndPass2Plugin(640, 480);
            Assert.Equal(TextureFormat.Alpha8, other._textureY.format);
            other.Dispose();
            Application.platform = RuntimePlatform.WindowsEditor;
            VideoSeeBackground windows = Previewing(640, 480);
            windows.CreateTextureAndPass2Plugin(640, 480);
            // On Android, the Y plane is Alpha8 at full size. The UV plane is RG16 at half the
            // width and half the height: 320 by 240 for 640 by 480.
            Assert.Equal((TextureFormat.Alpha8, 640, 480), (android._textureY.format, android._textureY.width, android._textureY.height));
            Assert.Equal((TextureFormat.RG16, 320, 240), (android._textureUV.format, android._textureUV.width, android._textureUV.height));
            // On Windows, one BGRA32 texture holds the frame, and the UV texture is left at 0 by
            // 0.
            Assert.Equal((TextureFormat.BGRA32, 640, 480), (windows._textureY.format, windows._textureY.width, windows._textureY.height));
            Assert.Equal((0, 0), (windows._textureUV.width, windows._textureUV.height));

            Dispatch();
            GL.IssuePluginEvent(windows.GetRenderFunCallback(), 5);
            Assert.Equal(new[] { "OnceFrameRender 5" }, Dispatch());
            // The last row of each plane is written.
            Assert.Contains(Pixels(android._textureY, 640 * 480).Skip(640 * 479), b => b != 0);
            Assert.Contains(Pixels(android._textureUV, 320 * 240 * 2).Skip(640 * 239), b => b != 0);
            // The last byte of a BGRA32 texture is the alpha of its last pixel, and the frame sets
            // it to 255.
            Assert.Equal(255, Pixels(windows._textureY, 640 * 480 * 4).Last());
            android.Dispose();
            windows.Dispose();
        }

        [Fact]
        public async Task PhotographIsCopiedOnceAtTheNextFrame()
        {
            CaptureFrameBase capture = CaptureFrameBase.Instance();
            HashSet<int> ids = new HashSet<int>();
            for (int i = 0; i < 100; i++)
            {
                int id = capture.CreateTextureID();
                // Each of 100 fresh ids lies in 0 to 1023 and differs from all the others.
                Assert.InRange(id, 0, 1023);
                Assert.True(ids.Add(id));
            }

            VideoSeeBackground background = Previewing(320, 240);
            capture.Photograph(ids.First());
            Texture2D photo = capture._texture;
            // The photo texture takes the preview's 320 by 240 size in BGRA32, and it stays zeroed
            // until a frame is rendered.
            Assert.Equal((TextureFormat.BGRA32, 320, 240), (photo.format, photo.width, photo.height));
            int size = 320 * 240 * 4;
            Assert.Equal(0, Pixels(photo, size).Last());

            GL.IssuePluginEvent(background.GetRenderFunCallback(), 0);
            Dispatch();
            // The copy happens at the next render event and its dispatch, which fill the photo's
            // last byte.
            Assert.Equal(255, Pixels(photo, size).Last());

            Marshal.Copy(new byte[size], 0, photo.GetNativeTexturePtr(), size);
            GL.IssuePluginEvent(background.GetRenderFunCallback(), 0);
            Dispatch();
            // After the photo is zeroed by hand, another frame leaves it zeroed, so each
            // Photograph copies only once.
            Assert.Equal(0, Pixels(photo, size).Last());
            background.Dispose();

            // Past 1024 ids over the app's lifetime, ids whose copy is done are handed out again.
            await Task.Run(() => { for (int i = 0; i < 1024; i++) capture.CreateTextureID(); }).WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void CalibrationEventsReachTheirActions()
        {
            CameraCalibration calibration = CameraCalibration.Instance();
            Dispatch();
            List<string> seen = new List<string>();
            calibration.chessboardApproveAction = (evt, data) => seen.Add(evt + " " + data);
            calibration.identificationAction = evt => seen.Add(evt.ToString());
            calibration.Init();
            calibration.Calibration();
            Dispatch();
            calibration.Deinit();
            calibration.Calibration();
            Dispatch();
            // After Init, calibrating raises the success pair, and after Deinit it raises the
            // failure pair. Approval events reach the two-argument action, and identification
            // events reach the one-argument action.
            Assert.Equal(new[] { "SuccessfulAuthentication 0", "SuccessfulCalibration", "AuthenticationFailure 0", "CalibrationFailure" }, seen);
        }

        [Fact]
        public void EveryRegisteredHandlerGetsEveryEventOnce()
        {
            Dispatch();
            Recorder first = new Recorder(), second = new Recorder(), gone = new Recorder();
            LotusEventCenterBase center = LotusEventCenterBase.Instance();
            center.Register(first);
            center.Register(second);
            center.Register(gone);
            // A handler that is unregistered before dispatch receives nothing.
            center.UnRegister(gone);
            VideoSeeBackground background = Previewing(640, 480);
            GL.IssuePluginEvent(background.GetRenderFunCallback(), 7);
            center.DispatchEvents();
            // A second dispatch adds nothing, so each queued event reaches each registered handler
            // exactly once.
            center.DispatchEvents();
            center.UnRegister(first);
            center.UnRegister(second);

            Assert.Equal(new[] { "CameraStartPreview 0", "OnceFrameRender 7" }, first.Events);
            Assert.Equal(first.Events, second.Events);
            Assert.Empty(gone.Events);
            background.Dispose();
        }
    }
}
