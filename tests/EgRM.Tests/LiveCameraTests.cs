/*
 * Tests LiveCamera against the files TestFiles writes: Camera01 plays a 64x48 file, Camera02 is
 * unused and Camera03 points to a file that does not exist. Each capture case is checked by
 * chk_cnt and by MAT_ans.
 */
using Xunit;

namespace EgRM.Tests
{
    public class LiveCameraTests
    {
        public LiveCameraTests()
        {
            TestFiles.Ready();
        }

        [Fact]
        public void Create_TakesFramesIntoMAT_ans_AndCameraStartTakesThemAgainAfterTheEnd()
        {
            var cam = new LiveCamera(0);
            var ans = cam.MAT_ans; // MainWindow はこの Mat でロックするので、差し替えてはならない
            cam.Create();

            Assert.True(TestFiles.WaitFor(() => cam.chk_cnt == TestFiles.FrameCount));
            Assert.Same(ans, cam.MAT_ans);
            lock (cam.MAT_ans)
            {
                Assert.Equal(64, cam.MAT_ans.Width);
                Assert.Equal(48, cam.MAT_ans.Height);
            }

            cam.camera_Start();
            // chk_cnt carries over from the first pass, so a second full pass shows as twice
            // FrameCount.
            Assert.True(TestFiles.WaitFor(() => cam.chk_cnt == 2 * TestFiles.FrameCount));
        }

        [Theory]
        [InlineData(1u)] // Camera02: Camera_Use=0
        [InlineData(2u)] // Camera03: 開けない映像元
        public void Create_TakesNoFrames_WhenUnusedOrUnopenable(uint no)
        {
            var cam = new LiveCamera(no);
            cam.Create();

            System.Threading.Thread.Sleep(1000);
            Assert.Equal(0, cam.chk_cnt);
            Assert.True(cam.MAT_ans.Empty());
        }
    }
}
