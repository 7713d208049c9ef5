// Plays the Unity host for one scene: the engine's part (the component and its Awake, the render
// event and the event dispatch of each frame) and the calls of one scene script, a line a step.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Lotus;
using UnityEngine;

/// <summary>
/// Acts as the host's event handler as well: Main registers an instance, and OnEvent prints each
/// event the event center hands it whenever DispatchEvents runs.
/// </summary>
class Program : ILotusEventHandler
{
    static void Main(string[] args)
    {
        // The first argument, when given, names the target file. Otherwise sample-target.txt
        // beside the binary is used, and the recognized name comes back as that file name.
        string targetFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-target.txt");

        // The host: the authorization server, the data folder, the component and its Awake.
        Stubs.AuthServer server = new Stubs.AuthServer("example-key", "example-secret");
        server.Start();
        // The stub getter creates this folder on every read, so the SDK's token and key files land
        // under the build output rather than the temp folder.
        Application.persistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        LotusApplicationBase app = new LotusApplicationBase { domainHost = server.Url, appKey = "example-key", appSecret = "example-secret" };
        // Awake is non-public and no engine runs here to call it, so it is invoked through
        // reflection before any other call on the app.
        typeof(LotusApplicationBase).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, null);
        Console.WriteLine("app: " + app.GetDomainHost() + ", data in " + Application.persistentDataPath);
        LotusEventCenterBase.Instance().Register(new Program());

        // The scene script.
        app.GetTokenAndKeyAsync((token, key) => Console.WriteLine("token: " + token + ", key: " + key.Split('\n')[0]));

        VideoSeeBackground background = VideoSeeBackground.CreateNewInstance(0);
        Console.WriteLine("camera opened: " + background.ConnectServer());
        int width, height;
        background.SupportedPreviewSize(out width, out height);
        background.SetPreviewSize(width, height);
        background.CreateTextureAndPass2Plugin(width, height);
        // The plugin hands over a native float array and its length. The tests see 16 values, so
        // this prints a 4 by 4 projection.
        VideoSeeBackground.OnCameraProjectionAvaliableCallback onProjection = (projection, size) =>
        {
            float[] values = new float[size];
            Marshal.Copy(projection, values, 0, size);
            Console.WriteLine("projection: " + string.Join(" ", values));
        };
        Console.WriteLine("preview " + width + "x" + height + ": " + background.EnablePreview(onProjection));

        RecognitionEngine engine = RecognitionEngine.Instance(0, RecognitionEngine.RecognitionType.Img2D);
        engine.AddTargetFileAsync(targetFile, 1, (result, id) => Console.WriteLine("target " + id + ": " + result));
        engine.SetRecognitionFps(30);
        engine.StartAsync(10000, RecognitionEngine.RecognitionMode.Recognize, state => Console.WriteLine("recognition: " + state));

        for (int frame = 0; frame < 2; frame++)
        {
            // The frame number is passed as the event id. It comes back as the data of the
            // OnceFrameRender event at the dispatch on the next line.
            GL.IssuePluginEvent(background.GetRenderFunCallback(), frame);
            LotusEventCenterBase.Instance().DispatchEvents();
            engine.TryGetRecognitionResule(ARDeviceType.VideoSee, name => Console.WriteLine("recognized: " + Marshal.PtrToStringUTF8(name)));
            Matrix4x4 pose, cameraToWorld;
            // Id 1 is the one given to AddTargetFileAsync above. Vector3.zero passes no correction
            // angles.
            engine.TryGetRecognitionResule(out pose, out cameraToWorld, 1, ARDeviceType.VideoSee, Vector3.zero);
            Console.WriteLine("pose: " + pose.m00 + " " + pose.m01 + " " + pose.m02 + " " + pose.m03 + " | "
                + pose.m10 + " " + pose.m11 + " " + pose.m12 + " " + pose.m13 + " | "
                + pose.m20 + " " + pose.m21 + " " + pose.m22 + " " + pose.m23);
        }

        engine.Stop();
        background.DisablePreview();
        background.DisconnectServer();
        background.Dispose();
        engine.Dispose();
        // This last dispatch delivers events queued during shutdown, such as CameraStopPreview
        // from DisablePreview.
        LotusEventCenterBase.Instance().DispatchEvents();
        server.Stop();
        Console.WriteLine("quit");
        // The stub Quit calls Environment.Exit(0), so the line after it never prints.
        app.Quit();
        Console.WriteLine("not reached: Quit ends the process");
    }

    public void OnEvent(LotusEvent evt, int data)
    {
        Console.WriteLine("event: " + evt + " " + data);
    }
}
