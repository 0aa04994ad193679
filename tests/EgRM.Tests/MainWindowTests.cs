/*
 * Checks the running window's HTTP pages, JPEG snapshots and restart of stalled cameras against
 * the settings TestFiles writes. xUnit builds one RunningWindow through IClassFixture and hands it
 * to every test here, so all tests share one window, one server and the same camera threads. The
 * constructor returns only once two cameras have frames and the server answers "/". Expected
 * values such as camera_cnt=12 and the title TestCams come from CameraCnt and Browser_name in the
 * ini.
 */
using OpenCvSharp;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace EgRM.Tests
{
    /// <summary>
    /// WPF が呼ぶとおりに MainWindow を作り Window_Loaded を呼んで、カメラ・監視・HTTP サーバーを一度だけ起動します。
    /// </summary>
    public class RunningWindow
    {
        public readonly MainWindow Window;
        public readonly HttpClient Client = new HttpClient();

        public RunningWindow()
        {
            TestFiles.Ready();
            Window = new MainWindow();
            // Window_Loaded is private, so it is found by reflection and called with null sender
            // and arguments.
            typeof(MainWindow).GetMethod("Window_Loaded", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Window, new object[] { null, null });
            Client.BaseAddress = new System.Uri("http://localhost:" + TestFiles.HttpPort + "/");
            // cam[11] is Camera12 and cam[0] is Camera01, the two used cameras with readable
            // files; Camera03's file is missing, so its count never rises.
            Assert.True(TestFiles.WaitFor(() => Window.cam[11].chk_cnt > 0 && Window.cam[0].chk_cnt > 0 && Answers()));
        }

        private bool Answers()
        {
            try
            {
                // Blocking on Result wraps a refused connection in AggregateException, which
                // counts here as the server not answering yet.
                return Client.GetAsync("/").Result.StatusCode == HttpStatusCode.OK;
            }
            catch (System.AggregateException)
            {
                return false;
            }
        }
    }

    public class MainWindowTests : IClassFixture<RunningWindow>
    {
        private readonly RunningWindow run;

        public MainWindowTests(RunningWindow run)
        {
            this.run = run;
        }

        [Fact]
        public async Task Pages_AreServedWithTheirTextReplaced_AndUnknownAddressesAre404()
        {
            string all = await run.Client.GetStringAsync("/");
            Assert.Contains("<title>TestCams</title>", all);
            Assert.Contains("camera_cnt=12;", all);
            Assert.Contains("\"/SnapJpeg_all?\"", all);

            string mid = await run.Client.GetStringAsync("/image_mid2");
            Assert.Contains("camera_cnt=12;", mid);
            Assert.Contains("image_cnt=2;", mid);
            Assert.Contains("\"/SnapJpeg_mid2?\"", mid);

            string one = await run.Client.GetStringAsync("/image_12");
            Assert.Contains("\"/SnapJpeg_12?\"", one);

            Assert.Equal(HttpStatusCode.NotFound, (await run.Client.GetAsync("/nothing")).StatusCode);
        }

        [Theory]
        [InlineData("/SnapJpeg_12?1", 32, 24)]   // カメラ12 だけの画像 (2 桁の番号)
        [InlineData("/SnapJpeg_mid1?1", 1920, 960)]
        [InlineData("/SnapJpeg_all?1", 1280, 960)]   // カメラ7 を使わなくても画像は 1 枚
        public async Task SnapJpeg_GivesTheJpegOfOneCameraAGroupOrAll(string address, int width, int height)
        {
            byte[] jpeg = await run.Client.GetByteArrayAsync(address);

            using (Mat image = Cv2.ImDecode(jpeg, ImreadModes.Color))
            {
                Assert.Equal(width, image.Width);
                Assert.Equal(height, image.Height);
            }
        }

        [Fact]
        public async Task SnapJpeg_LeavesTheSlotsWithoutAPictureBlack()
        {
            // 使わないカメラ2 の枠と、カメラ13 以降の無い下半分は、何度読んでも黒のまま
            for (int i = 0; i < 20; i++)
            {
                // Rect(640, 0, 640, 480) is the right half of the top row; a sum of channel means
                // under 2 out of a possible 765 counts as black.
                Assert.True(await Brightness("/SnapJpeg_mid1?" + i, new Rect(640, 0, 640, 480)) < 2);
                Assert.True(await Brightness("/SnapJpeg_all?" + i, new Rect(0, 480, 1280, 480)) < 2);
            }
        }

        private async Task<double> Brightness(string address, Rect slot)
        {
            using (Mat image = Cv2.ImDecode(await run.Client.GetByteArrayAsync(address), ImreadModes.Color))
            using (Mat part = new Mat(image, slot))
            {
                Scalar mean = Cv2.Mean(part);
                // B, G and R means added: 0 for pure black, 765 for pure white.
                return mean.Val0 + mean.Val1 + mean.Val2;
            }
        }

        [Fact]
        public void LiveChk_RestartsAUsedCameraWhoseFramesStandStill()
        {
            // ReStart_cycle is 300 in the ini. Once Camera01's 20-frame file ends, its chk_cnt
            // stops rising. The test waits for a restart and then for the count to pass 20.
            Assert.True(TestFiles.WaitFor(() => run.Window.cam[0].ReStart_cnt > 0));
            Assert.True(TestFiles.WaitFor(() => run.Window.cam[0].chk_cnt > TestFiles.FrameCount));
            // Camera02 has Camera_Use=0, so its chk_cnt standing still must not lead to a restart.
            Assert.Equal(0, run.Window.cam[1].ReStart_cnt);
        }
    }
}
