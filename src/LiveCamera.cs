/*
 * Captures frames from one video source on a background thread and keeps a copy of the newest
 * frame in MAT_ans. Create reads this camera's settings and starts capture only when Camera_Use is
 * 1. camera_Start retires any running loop by bumping Generation, then starts capture_Loop with
 * the new value. A loop runs only while its value is still current, copies each frame into MAT_ans
 * under lock(MAT_ans), and counts it in chk_cnt.
 */
using OpenCvSharp;
using RTedge.EGDEFINE;
using System;
using System.Globalization;
using System.Threading;


namespace EgRM
{
    /// <summary>
    /// カメラ 1 台分の映像取込み。最新フレームを MAT_ans に置きます。
    /// </summary>
    public class LiveCamera
    {
        private EdgeService EGS = EdgeService.GetInstance();
        private uint No;
        private String URL = "";
        private Thread CaptureThread;
        private int Generation;

        public int Camera_Use;
        /// <summary>
        /// Allocated once and never replaced, because readers lock on this object; CopyTo only
        /// refills its buffer.
        /// </summary>
        public Mat MAT_ans = new Mat();
        /// <summary>
        /// Not reset by camera_Start, so two full passes of a 20-frame file leave it at 40.
        /// </summary>
        public Int64 chk_cnt;
        public int ReStart_cnt;


        public LiveCamera(uint no)
        {
            No = no;
        }


        /// <summary>
        /// 設定を読み、使用するカメラなら取込みを開始します。
        /// </summary>
        public void Create()
        {
            // No is zero-based but the setting names are one-based, so No 0 reads
            // Camera01.Camera_Use and Camera01.URL.
            String Name = "Camera" + (No + 1).ToString("00");
            Camera_Use = (int)EGS.GetPropertyOne(egTagDataType.DATATYPE_INT32, Name + ".Camera_Use", 0);
            URL = (String)EGS.GetPropertyOne(egTagDataType.DATATYPE_STRING, Name + ".URL", "");

            if (Camera_Use == 1)
            {
                camera_Start();
            }
        }


        /// <summary>
        /// 前回の取込みを終了し、映像元を開き直して取込みを開始します。
        /// </summary>
        public void camera_Start()
        {
            Thread old = CaptureThread;
            // Incrementing before the Join lets the old loop see a changed Generation at its next
            // check and leave, so the Join can end early.
            int gen = Interlocked.Increment(ref Generation);
            if (old != null)
            {
                //止まった映像元で待ち続けないよう、待つのは 3 秒まで
                old.Join(3000);
            }

            CaptureThread = new Thread(capture_Loop);
            CaptureThread.IsBackground = true;
            CaptureThread.Start(gen);
        }


        private void capture_Loop(object state)
        {
            int gen = (int)state;
            // NumberStyles.None accepts plain digits only, so "0" opens device 0, while "-1", " 1"
            // or "cam.avi" are opened as a path or address.
            int device;
            try
            {
                //数字だけならデバイス番号、それ以外はファイルまたはストリームのアドレス
                using (VideoCapture capture = int.TryParse(URL, NumberStyles.None, CultureInfo.InvariantCulture, out device) ? new VideoCapture(device) : new VideoCapture(URL))
                using (Mat frame = new Mat())
                {
                    // An unopenable source is logged once and the thread ends without retrying,
                    // leaving chk_cnt at 0 and MAT_ans empty.
                    if (capture.IsOpened() == false)
                    {
                        EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "カメラ{0:00}を開けません。URL:{1}", No + 1, URL);
                        return;
                    }

                    // Ends on a newer generation, a failed read or an empty frame, such as the end
                    // of a file.
                    while (gen == Generation && capture.Read(frame) && frame.Empty() == false)
                    {
                        lock (MAT_ans)
                        {
                            frame.CopyTo(MAT_ans);
                        }
                        chk_cnt = chk_cnt + 1;
                    }

                    // Only a loop that is still current logs the break; one ended by camera_Start
                    // leaves without logging.
                    if (gen == Generation)
                    {
                        EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "カメラ{0:00}の映像が途切れました。URL:{1}", No + 1, URL);
                    }
                }
            }
            catch (Exception e)
            {
                EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:capture_Loop,メッセージ内容:" + e.Message);
            }
        }
    }
}
