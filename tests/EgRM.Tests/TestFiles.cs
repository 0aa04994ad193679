/*
 * Ready runs Write at most once per process through a Lazy, so each test class can call it from
 * its constructor. HttpPort is chosen once and goes into both the ini and the test client's
 * address. WaitFor lets tests poll for the camera threads and the server, which start
 * asynchronously.
 */
using OpenCvSharp;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EgRM.Tests
{
    /// <summary>
    /// 作業フォルダに、カメラの代わりの動画 2 本と設定ファイル EgRM.ini を一度だけ書きます。
    /// </summary>
    public static class TestFiles
    {
        /// <summary>
        /// One pass of either file gives exactly this many frames, which the tests compare with
        /// chk_cnt.
        /// </summary>
        public const int FrameCount = 20;
        /// <summary>
        /// FreePort runs once during type initialization, so every use sees the same port.
        /// </summary>
        public static readonly int HttpPort = FreePort();
        private static readonly Lazy<bool> written = new Lazy<bool>(Write);

        public static void Ready()
        {
            _ = written.Value;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 50 ms until the deadline, then checks once more, so a condition that
            // turns true at the last moment still passes.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            {
                if (condition()) return true;
            }
            return condition();
        }

        private static bool Write()
        {
            // EdgeService opens EgRM.ini, EgRM.log and EgRM.tag by relative path, so the current
            // directory must be set before anything reads settings.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            WriteVideo("cam.avi", new Size(64, 48));
            WriteVideo("cam12.avi", new Size(32, 24));
            File.WriteAllLines("EgRM.ini", new[]
            {
                "AutoRun=true", "ReStart_cycle=300", "CameraCnt=12", "HttpHost=localhost", "HttpPort=" + HttpPort,
                "Browser_name=TestCams", "Browser_cycle1=10", "Browser_cycle6=10", "Browser_cycle24=10", "Monitor=1",
                "Camera01.Camera_Use=1", "Camera01.URL=cam.avi",
                "Camera02.Camera_Use=0", "Camera02.URL=cam.avi",
                "Camera03.Camera_Use=1", "Camera03.URL=missing.avi",
                "Camera07.Camera_Use=0", "Camera07.URL=cam.avi",
                "Camera12.Camera_Use=1", "Camera12.URL=cam12.avi",
            });
            return true;
        }

        private static void WriteVideo(String path, Size size)
        {
            using (var writer = new VideoWriter(path, FourCC.MJPG, 10, size))
            {
                for (int i = 0; i < FrameCount; i++)
                {
                    // Frame i has blue i*10, from 0 to 190 over 20 frames, with green 100 and red
                    // 200 in OpenCV's BGR order.
                    using (var frame = new Mat(size, MatType.CV_8UC3, new Scalar(i * 10, 100, 200)))
                    {
                        writer.Write(frame);
                    }
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the operating system pick a free loopback port, which is read and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
