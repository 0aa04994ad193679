/*
 * Runs the main window of a multi-camera monitoring service, which also serves the camera images
 * over HTTP. The constructor starts the shared EdgeService, applies its settings and, unless
 * AutoRun is set, blocks until the "Run" property becomes true. Window_Loaded then creates one
 * LiveCamera per configured camera, copies the HTTP and timing settings into fields, and starts
 * two endless thread-pool loops. live_chk restarts any enabled camera whose chk_cnt has stopped
 * moving. HttpServer hands each request to HandleRequest, which serves HTML pages with
 * placeholders rewritten, or a JPEG of one camera, a 3x2 mosaic of six cameras, or a 2x2 grid of
 * such mosaics. Every read of a camera's MAT_ans frame here happens under Monitor.Enter on that
 * Mat.
 */
using OpenCvSharp;
using RTedge.EGDEFINE;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;


namespace EgRM
{
    public partial class MainWindow
    {
        /// <summary>
        /// Process-wide EdgeService instance from GetInstance. Startup, property reads, logging,
        /// error codes and tag writes in this window all go through it, and Window_Loaded copies
        /// its configuration values into the public fields below.
        /// </summary>
        private EdgeService EGS = EdgeService.GetInstance();
        /// <summary>
        /// Default host and port for the listener prefix. Window_Loaded replaces both with
        /// EGS.HttpHost and EGS.HttpPort before it queues HttpServer, so the listener is built from
        /// the configured values and not from these initial ones.
        /// </summary>
        public String HttpHost = "192.168.1.152";
        public String HttpPort = "8088";
        /// <summary>
        /// Text that replaces every literal "Browser_name" placeholder in the HTML pages
        /// HandleRequest serves. It stays empty until Window_Loaded copies EGS.Browser_name.
        /// </summary>
        public String Browser_name = "";   
        /// <summary>
        /// Interval of the live_chk watchdog in milliseconds; 100000 ms is 100 s between counter
        /// checks. Window_Loaded overwrites it with EGS.ReStart_cycle, and live_chk passes it
        /// straight to Thread.Sleep, so it must not be negative.
        /// </summary>
        public int ReStart_cycle = 100000; //(ms) 
        /// <summary>
        /// Delays in milliseconds added to HTTP image responses: Browser_cycle1 before a
        /// single-camera JPEG is encoded, Browser_cycle6 before a six-tile mosaic is encoded, and
        /// Browser_cycle24 near the end of the combined view. With 100 ms, each of these responses
        /// takes at least 100 ms, and the request's pool thread sleeps for that time.
        /// </summary>
        public int Browser_cycle1 = 100; //(ms)
        public int Browser_cycle6 = 100; //(ms)
        public int Browser_cycle24 = 100; //(ms)

        /// <summary>
        /// One LiveCamera per configured camera, at indices 0..CameraCnt-1. Camera index i appears
        /// to users as number i+1, both in tag names and in /SnapJpeg_N. The constructor binds it
        /// to listCam, Window_Loaded fills it, and live_chk and HandleRequest then read it on pool
        /// threads.
        /// </summary>
        public ObservableCollection<LiveCamera> cam;
        /// <summary>
        /// Becomes true only when every step of InitEndFunc has finished without throwing. If a
        /// step fails it keeps its default of false.
        /// </summary>
        public bool IsInitEndFlag;
        /// <summary>
        /// Camera count copied from EGS.CameraCnt in Window_Loaded. As a byte it ranges over
        /// 0..255. It picks the root page, bounds every camera loop and decides which mosaic tiles
        /// get filled, but the mosaic responses only draw camera indices 0..23.
        /// </summary>
        public byte CameraCnt;



        public MainWindow()
        {
            InitializeComponent();

            // The collection is created and bound as ItemsSource before startup. Cameras added
            // later in Window_Loaded then reach listCam through ObservableCollection change
            // notifications, without rebinding.
            cam = new ObservableCollection<LiveCamera>();
            listCam.ItemsSource = cam;


            // Startup receives this window and must run before InitEndFunc, because the property,
            // indicator and timer calls there all use the started service.
            EGS.Startup(this);

            // Initialisation errors are caught and logged inside InitEndFunc, so the constructor
            // always goes on to the run gate below, even after a failed initialisation.
            InitEndFunc();

            // With AutoRun off, the constructor blocks the UI thread and polls the "Run" property
            // once per second. When the property is absent the default is false. Until it reads
            // true, the constructor does not return, so the window is not shown and Window_Loaded,
            // the cameras and the HTTP server do not start. With AutoRun on, Run is set directly
            // and construction continues at once.
            if (EGS.AutoRun == false)
            {
                do
                {
                    // One-second poll period; the gate can open up to a second after "Run" becomes
                    // true.
                    Thread.Sleep(1000); 

                } while ((bool)EGS.GetPropertyOne(egTagDataType.DATATYPE_BOOL, "Run", false) == false);
            }
            else
            {
                EGS.Run = true;
            }

            // Logged only after the run gate has passed, so this start entry marks the point where
            // the service actually proceeds to load the window.
            EGS.PrintLog(1, LogSave.EXE_START, "OPE", "遠隔監視サービスが開始されました。");
        }




        /// <summary>
        /// 設定ファイル読込後から使用する処理を行います。
        /// </summary>
        public void InitEndFunc()
        {
            // Steps run in a fixed order: clear the error code, create indicators, load
            // properties, apply the log level from those properties, start the live-indicator
            // refresh, then fnInitInstance. LogLevelReset needs GetProperty to have run first,
            // because it reads a property value. If any step throws, the remaining steps are
            // skipped and IsInitEndFlag stays false.
            try
            {
                // Starts from error code 0 under first argument 0. The catch block below writes
                // 0x00010000 under the same first argument if any later step throws.
                EGS.SetErrorID(0,0x00000000);

                //インジケータ作成
                EGS.CreateIndicater();

                //プロパティ取得
                EGS.GetProperty();

                //ログレベル再設定
                LogLevelReset();

                //LIVEインジケータ更新開始
                EGS.ServiceIndLiveTimer.RefleshStart();

                // fnInitInstance has an empty body, so this call has no effect. Code added there
                // runs after the log level and live timer are set, and before IsInitEndFlag
                // becomes true.
                fnInitInstance();

                IsInitEndFlag = true;

            }
            catch (Exception err)
            {
                // Failure path: it records error 0x00010000 and writes a FATAL entry at level 2
                // with the current method's name, taken by reflection, and the exception message.
                EGS.SetErrorID(0, 0x00010000);
                EGS.PrintLog(2, LogSave.TryCatch_Err, "ERR", "FATAL ERROR : {0}", MethodBase.GetCurrentMethod().Name + " : " + err.Message);
            }
        }


        /// <summary>
        /// サービスインスタンスの初期化を行います。
        /// </summary>
        public void fnInitInstance()
        {
        }

        /// <summary>
        /// プロパティ（診断・プロセスログ出力レベル）による動作設定
        /// </summary>
        public void LogLevelReset()
        {
            // Reads LogLevel as UInt16. When the property is not set, the default is 0b0000000111,
            // which is 7. The value is stored on EGS so that the filter and later code share it.
            EGS.LogLevel = (UInt16)EGS.GetPropertyOne(egTagDataType.DATATYPE_UINT16, "LogLevel", (UInt16)0b_0000000111);
            // The filter is reset right after LogLevel is stored, so the PrintLog calls that
            // follow, including the debug line below, are judged against the new level.
            EGS.logSave.ResetLevelFilter(EGS.LogLevel);
            // Level-8 debug entry that records source file, line and the level just applied.
            // Whether it is written depends on the filter set on the line above.
            EGS.PrintLog(8, LogSave.Function_StartEnd, "DBG", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",LogLevelReset,LogLevel:" + EGS.LogLevel);

        }



        /// <summary>
        /// Runs when the window has loaded, which happens only after the constructor's run gate.
        /// The order of steps matters. ReStart_cycle and CameraCnt must be copied and the cameras
        /// created before live_chk is queued. The HTTP fields must be set before HttpServer is
        /// queued. Both loops read these fields and index cam as soon as they start.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // live_chk reads only this field, so later changes to EGS.ReStart_cycle do not reach
            // the running loop.
            ReStart_cycle = EGS.ReStart_cycle;

            CameraCnt = EGS.CameraCnt;
            // Cameras receive 0-based numbers. With CameraCnt 0 the collection stays empty, and
            // live_chk has nothing to check.
            for (uint i = 0; i < CameraCnt; i++)
            {
                cam.Add(new LiveCamera(i));
            }

            // Create is called on each camera in index order, after the whole collection has been
            // built.
            foreach (LiveCamera c in cam)
            {
                c.Create();
            }


            // HTTP and delay settings are copied once. HttpServer and HandleRequest use these
            // fields from then on, and a later change on EGS does not affect a running listener.
            HttpHost = EGS.HttpHost;
            HttpPort = EGS.HttpPort;
            Browser_name = EGS.Browser_name;
            Browser_cycle1 = EGS.Browser_cycle1;
            Browser_cycle6 = EGS.Browser_cycle6;
            Browser_cycle24 = EGS.Browser_cycle24;


            // Both loops run without end on thread-pool threads. HttpServer holds one pool thread
            // blocked in GetContext, and live_chk holds another blocked in Thread.Sleep, for the
            // life of the process.
            ThreadPool.QueueUserWorkItem(new WaitCallback(HttpServer));
            ThreadPool.QueueUserWorkItem(new WaitCallback(live_chk));

            // Monitor value 0 hides the main window. The camera list is then not visible, while
            // the HTTP server and the watchdog keep running.
            if (EGS.Monitor == 0)
            {
                System.Windows.Application.Current.MainWindow.Hide();
            }
        }

        /// <summary>
        /// Watchdog loop. Every ReStart_cycle ms it compares each camera's chk_cnt with the value
        /// seen on the previous pass. An enabled camera (Camera_Use == 1) whose counter has not
        /// changed gets camera_Start again. Example: a camera whose counter stops at 500 is
        /// restarted on the first check where it still reads 500, and again on every later check
        /// while it stays at 500, because the stored value changes only when the counter moves. A
        /// camera that never leaves 0 is restarted on the very first pass.
        /// </summary>
        public virtual void live_chk(object state)
        {
            // Last seen chk_cnt for each camera index. The 99 entries cover indices 0..98, and C#
            // initialises them all to 0.
            Int64[] chk_cnt_bak = new Int64[99];
            String TagName = "";

            // Sets entries from index 1 upward to 0. Entry 0 keeps its default of 0, so every
            // camera's reference value starts at 0 either way.
            for (int i = 1; i < CameraCnt; i++)
            {
                chk_cnt_bak[i] = 0;

            }

            while (true)
            {
                // Sleeping before the first comparison gives each camera a full interval to move
                // its counter away from the initial reference of 0.
                Thread.Sleep(ReStart_cycle);
                for (int i = 0; i < CameraCnt; i++)
                {
                    // Equal values mean the counter did not move during the last interval.
                    if (cam[i].chk_cnt == chk_cnt_bak[i])
                    {
                        // Disabled cameras are never restarted. Their reference value also stays
                        // as it is while their counter stands still.
                        if (cam[i].Camera_Use == 1)
                        {
                            // The one-second pauses before and after camera_Start stall the whole
                            // loop. Restarting k cameras in one pass adds 2k seconds before the
                            // next interval starts; for example, three stalled cameras add 6 s.
                            Thread.Sleep(1000);
                            cam[i].camera_Start();
                            // ReStart_cnt counts up over the life of the process and is published
                            // after each restart.
                            cam[i].ReStart_cnt = cam[i].ReStart_cnt + 1;

                            // The tag name uses the 1-based camera number padded to two digits.
                            // Index 0 gives "Camera01.ReStart_cnt" and index 11 gives
                            // "Camera12.ReStart_cnt"; numbers above 99 would print three digits.
                            TagName = "Camera" + (i + 1).ToString("00") + ".ReStart_cnt";
                            EGS.TagWriteValue(cam[i].ReStart_cnt, TagName);

                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        // The counter moved, so its current value becomes the reference for the
                        // next interval.
                        chk_cnt_bak[i] = cam[i].chk_cnt;
                    }




                    // Once a counter passes 2147483640, this watchdog thread sets it back to 0.
                    // The reset happens after this pass's comparison. On the next pass the small
                    // new value differs from the large stored one, so it is recorded as movement
                    // and does not trigger a restart.
                    if (cam[i].chk_cnt > 2147483640)
                    {
                        cam[i].chk_cnt = 0;
                    }
                }

            }
        }


        //サーバー
        public virtual void HttpServer(object state)
        {
            // Listens on one prefix built from HttpHost and HttpPort and does not return while the
            // listener works. Each accepted context goes to HandleRequest on its own pool thread.
            // Responses that sleep Browser_cycle* ms therefore do not delay accepting the next
            // request.
            try
            {
                HttpListener Server = new HttpListener();
                Server.Prefixes.Add("http://" + HttpHost + ":" + HttpPort +  "/");
                // Start can throw, for example when the port is taken or the process may not
                // register the prefix. Any exception, here or later in the loop, goes to the catch
                // below. This method does not try again, so the server stays down.
                Server.Start();
                while (true)
                {
                    // GetContext blocks this pool thread until a request arrives. It throws if the
                    // listener is stopped or closed, which also leads to the catch.
                    HttpListenerContext context = Server.GetContext(); 
                    // The lambda captures the context variable declared inside the loop body, so
                    // each queued work item handles its own request.
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        HandleRequest(context);
                    });
                }
            }
            catch (Exception)
            {
                // Failure path: it writes error code 0x00000005 under first argument 2 and logs a
                // server start failure at level 4.
                EGS.SetErrorID(2, 0x00000005); //共有メモリにエラー情報を書出し
                EGS.PrintLog(4, 0x00000000, "ERR", "サーバーの起動に失敗しました。"); //[ｴﾗｰ]ログファイルへエラー情報を書出し
            }
        }

                
        /// <summary>
        /// Routes by RawUrl in a fixed order: the exact path "/", then any URL containing
        /// "/image_", then any URL containing "/SnapJpeg"; everything else gets 404. HTML routes
        /// read a page file and rewrite its placeholders. /SnapJpeg routes lock camera frames,
        /// build a JPEG in ms and send it. Each route catches its own exceptions, logs them and
        /// answers 404.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                //リクエストとレスポンス取得
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                //URL取得
                string filePath = request.RawUrl;

                //カメラ番号
                int cam_no = 0;

                //ストリーム
                MemoryStream ms = new MemoryStream();
                // imgBuf holds the encoded JPEG bytes, which are copied into ms. If no branch
                // encodes anything, ms stays empty and the /SnapJpeg response is 200 with an empty
                // body.
                byte[] imgBuf = null;

                // frame_all is the 3x2 mosaic canvas. At 1920x960 it holds six 640x480 tiles,
                // three across and two down. It starts black, so missing, disabled or frameless
                // cameras show as black tiles.
                Mat frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);
                // frame_all2 is the 2x2 grid used for more than six cameras. Each 640x480 quadrant
                // holds a whole 1920x960 mosaic shrunk down, so four groups of six give room for
                // up to 24 cameras.
                Mat frame_all2 = new Mat(new OpenCvSharp.Size(1280, 960), MatType.CV_8UC3, Scalar.Black);
                // Mat_1 is the shared resize target. Each Cv2.Resize below overwrites it
                // completely before it is copied into a tile, so it never needs clearing between
                // cameras.
                Mat Mat_1 = new Mat();

                // The root page depends on camera count: 1 gives livecam_No.html, 0 and 2..6 give
                // livecam_Mid.html, and 7 or more give livecam.html. CameraCnt is unsigned, so 0
                // also passes the < 7 test.
                if (filePath == "/")
                {
                    try
                    { 
                        string IndexFile = ""; 

                        if (CameraCnt ==1)
                        {
                            IndexFile = "livecam_No.html"; 
                        }
                        else if (CameraCnt < 7)
                        {
                            IndexFile = "livecam_Mid.html"; 
                        }
                        else
                        {
                            IndexFile = "livecam.html";
                        } 

                        
                        // Page files are opened by relative name, so they are looked up in the
                        // process's current directory. A missing file throws and the request is
                        // answered with 404.
                        using (var stream = new FileStream(IndexFile, FileMode.Open))
                        using (var reader = new StreamReader(stream))
                        {
                            string response_str =  reader.ReadToEnd();

                            // Replace changes every occurrence. Each literal "Browser_name" gets
                            // the configured name. Each "/SnapJpeg" becomes "/SnapJpeg_all", so
                            // the root page always asks for the combined image. "camera_cnt=1"
                            // becomes the real count, for example "camera_cnt=8" with eight
                            // cameras.
                            response_str = response_str.Replace("Browser_name", Browser_name);
                            response_str = response_str.Replace("/SnapJpeg", "/SnapJpeg_all");
                            response_str = response_str.Replace("camera_cnt=1", "camera_cnt=" + CameraCnt.ToString());


                            // Status must be set before the first OutputStream write, because
                            // HttpListener sends the headers with the first body bytes.
                            response.StatusCode = 200;
                            // The page body is sent as UTF-8 bytes, whatever encoding StreamReader
                            // detected when it read the file.
                            var buffer = System.Text.Encoding.UTF8.GetBytes(response_str);
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            // Closing finishes the response and sends the body to the client.
                            response.Close();
                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure on this page route, such as a missing file, is logged with
                        // file and line and answered with 404.
                        EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:HandleRequest,メッセージ内容:" + e.Message);
                        response.StatusCode = 404;
                        response.Close();
                    }
                }

                else if (filePath.Contains("/image_"))
                {                 
                    try
                    {        
                        // last is everything after "/image_" (seven characters), query string
                        // included. "/image_mid2" gives "mid2" and "/image_5" gives "5".
                        String last = filePath.Substring(filePath.IndexOf("/image_") + 7);

                        // Suffixes of three or more characters select the "all" or "mid" pages.
                        // Shorter ones, such as a camera number "5" or "12", go to the
                        // single-camera page below.
                        if (last.Length > 2)
                        {
                            if (last.Substring(0, 3) == "all")
                            {
                                // Same rewrites as the root page but always with livecam.html, so
                                // /image_all gives the combined view whatever the camera count.
                                string IndexFile = "livecam.html";

                                using (var stream = new FileStream(IndexFile, FileMode.Open))
                                using (var reader = new StreamReader(stream))
                                {

                                    string response_str = reader.ReadToEnd();

                                    response_str = response_str.Replace("camera_cnt=1", "camera_cnt=" + CameraCnt.ToString());
                                    response_str = response_str.Replace("/SnapJpeg", "/SnapJpeg_all");
                                    response_str = response_str.Replace("Browser_name", Browser_name);

                                    response.StatusCode = 200;
                                    var buffer = System.Text.Encoding.UTF8.GetBytes(response_str);
                                    response.OutputStream.Write(buffer, 0, buffer.Length);
                                    response.Close();
                                }
                            }

                            // The page number is the fourth character of last. "mid2" sets
                            // image_cnt=2 and points the page at /SnapJpeg_mid2, which the
                            // /SnapJpeg branch answers with cameras 7..12. A suffix of exactly
                            // "mid" makes Substring(3, 1) throw, which ends in 404.
                            if (last.Substring(0, 3) == "mid") 
                            { 
                                using (var stream = new FileStream("livecam_Mid.html", FileMode.Open)) 
                                using (var reader = new StreamReader(stream)) 
                                { 
                                    string response_str = reader.ReadToEnd(); 

                                    // This character comes from the request URL, so it is
                                    // percent-escaped before it goes into the page text.
                                    response_str = response_str.Replace("image_cnt=1", "image_cnt=" + Uri.EscapeDataString(last.Substring(3, 1)));

                                    response_str = response_str.Replace("camera_cnt=1", "camera_cnt=" + CameraCnt.ToString());

                                    // Each "/SnapJpeg" becomes "/SnapJpeg_" followed by the
                                    // escaped full suffix, for example "/SnapJpeg_mid2". Any
                                    // characters after the fourth are carried along too.
                                    response_str = response_str.Replace("/SnapJpeg", "/SnapJpeg_" + Uri.EscapeDataString(last));
                                    response_str = response_str.Replace("Browser_name", Browser_name);

                                    response.StatusCode = 200;
                                    var buffer = System.Text.Encoding.UTF8.GetBytes(response_str);
                                    response.OutputStream.Write(buffer, 0, buffer.Length);
                                    response.Close();
                                }
                            }

                        }

                        else
                        {
                            String num = filePath.Substring(filePath.IndexOf("back") + 4, 1);
                            // Single-camera page: livecam_No.html with its /SnapJpeg links pointed
                            // at /SnapJpeg_N. For example, /image_3 yields /SnapJpeg_3, which the
                            // /SnapJpeg branch maps to cam[2]. The camera_cnt placeholder is not
                            // rewritten on this page.
                            using (var stream = new FileStream("livecam_No.html", FileMode.Open))
                            using (var reader = new StreamReader(stream))
                            {
                                string response_str = reader.ReadToEnd();

                                response_str = response_str.Replace("/SnapJpeg", "/SnapJpeg_" + Uri.EscapeDataString(last));
                                response_str = response_str.Replace("Browser_name", Browser_name);
                                response.StatusCode = 200;
                                var buffer = System.Text.Encoding.UTF8.GetBytes(response_str);
                                response.OutputStream.Write(buffer, 0, buffer.Length);
                                response.Close();
                            }

                        }

                    }
                    catch (Exception e)
                    {
                        // Failures on any /image_ page, including a short or malformed suffix, are
                        // logged and answered with 404.
                        EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:HandleRequest,メッセージ内容:" + e.Message);
                        response.StatusCode = 404;
                        response.Close();
                    }
                }

                else if (filePath.Contains("/SnapJpeg"))
                {
                    // "/SnapJpeg_" is ten characters long, so Substring(10) gives the suffix after
                    // it. "/SnapJpeg_all?t=1" gives "all?t=1" and "/SnapJpeg_3?t=1" gives "3?t=1".
                    // This assumes the path starts with that prefix; a path shorter than ten
                    // characters throws and gets 404.
                    try
                    {
                        //カメラ番号を取得
                        String last = filePath.Substring(10);

                        // last needs at least three characters for this test. A bare "/SnapJpeg_3"
                        // gives "3", Substring(0, 3) throws and the reply is 404.
                        // "/SnapJpeg_3?t=1" passes and reaches the single-camera branch.
                        if (last.Substring(0, 3) == "all")
                        {


                            // Group 1, cameras 0..5, fills frame_all. A camera is drawn only if it
                            // exists, has Camera_Use == 1 and has a non-empty MAT_ans; otherwise
                            // its tile stays black.
                            if (CameraCnt > 0)
                            {
                                if (cam[0].Camera_Use == 1)
                                {
                                    // MAT_ans stays locked through the emptiness check, the resize
                                    // and the copy, and finally releases it even if Resize throws.
                                    // Code that writes the frame under the same lock cannot change
                                    // it during this read.
                                    Monitor.Enter(this.cam[0].MAT_ans);
                                    try
                                    {


                                        if (cam[0].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[0].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // The indexer order is rowStart, rowEnd, colStart,
                                            // colEnd, with exclusive ends, so slot 0 covers rows
                                            // 0..480 and columns 0..640. Slot k of six sits at row
                                            // k/3 and column k%3. Its region starts at row
                                            // 480*(k/3) and column 640*(k%3), and the assignment
                                            // copies the 480x640 Mat_1 into it.
                                            frame_all[0, 480, 0, 640] = Mat_1;

                                        }

                                    }

                                    finally
                                    {
                                        Monitor.Exit(this.cam[0].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 1)
                            {
                                if (cam[1].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[1].MAT_ans);
                                    try
                                    {
                                        if (cam[1].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[1].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 1: top row, middle column (columns 640..1280).
                                            frame_all[0, 480, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[1].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 2)
                            {
                                
                                if (cam[2].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[2].MAT_ans);
                                    try
                                    {
                                        if (cam[2].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[2].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 2: top row, right column (columns 1280..1920).
                                            frame_all[0, 480, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[2].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 3)
                            {
                                if (cam[3].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[3].MAT_ans);
                                    try
                                    {
                                        if (cam[3].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[3].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 3: bottom row, left column (rows 480..960).
                                            frame_all[480, 960, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[3].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 4)
                            {
                                if (cam[4].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[4].MAT_ans);
                                    try
                                    {
                                        if (cam[4].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[4].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 4: bottom row, middle column.
                                            frame_all[480, 960, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[4].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 5)
                            {
                                
                                if (cam[5].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[5].MAT_ans);
                                    try
                                    {
                                        if (cam[5].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[5].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 5: bottom row, right column; the canvas is now
                                            // full.
                                            frame_all[480, 960, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[5].MAT_ans);
                                    }
                                }
                            }

                            // More than six cameras switch to the grid. The group-1 mosaic,
                            // finished or partial, is shrunk 3x across and 2x down to 640x480 and
                            // placed in the top-left quadrant of frame_all2. frame_all is then
                            // replaced with a fresh black canvas for group 2. Each camera
                            // therefore ends up about 213x240 pixels in the final 1280x960 image,
                            // so its aspect ratio changes.
                            if (CameraCnt > 6)
                            {
                                Cv2.Resize(frame_all, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                frame_all2[0, 480, 0, 640] = Mat_1;
                                frame_all.Dispose();
                                frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                                Monitor.Enter(this.cam[6].MAT_ans);
                                try
                                {
                                    // Camera 6 goes into slot 0 of the group-2 canvas. Here the
                                    // lock is taken before Camera_Use is checked, which leaves the
                                    // tile black for a disabled camera just as in the other
                                    // blocks.
                                    if (cam[6].Camera_Use == 1 && cam[6].MAT_ans.Empty() == false)
                                    {
                                        //cam画像を縮小
                                        Cv2.Resize(cam[6].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                        frame_all[0, 480, 0, 640] = Mat_1;
                                    }
                                }
                                finally
                                {
                                    Monitor.Exit(this.cam[6].MAT_ans);
                                }
                            }
                            else 
                            { 
                                // With six or fewer cameras, the 1920x960 mosaic is encoded now
                                // and becomes the response. Every later group check is then false,
                                // but the Browser_cycle24 sleep below still delays the reply.
                                imgBuf = frame_all.ImEncode(".jpg");
                                ms.Write(imgBuf, 0, imgBuf.Length);
                            }


                            // Group 2 continues: cameras 7..11 take slots 1..5 of the second
                            // canvas, at the same positions as cameras 1..5.
                            if (CameraCnt > 7)
                            {
                                if (cam[7].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[7].MAT_ans);
                                    try
                                    {
                                        if (cam[7].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[7].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 1 of group 2: top middle tile.
                                            frame_all[0, 480, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[7].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 8)
                            {
                                
                                if (cam[8].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[8].MAT_ans);
                                    try
                                    {
                                        if (cam[8].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[8].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 2 of group 2: top right tile.
                                            frame_all[0, 480, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[8].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 9)
                            {
                                if (cam[9].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[9].MAT_ans);
                                    try
                                    {
                                        if (cam[9].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[9].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 3 of group 2: bottom left tile.
                                            frame_all[480, 960, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[9].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 10)
                            {
                                if (cam[10].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[10].MAT_ans);
                                    try
                                    {
                                        if (cam[10].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[10].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 4 of group 2: bottom middle tile.
                                            frame_all[480, 960, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[10].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 11)
                            {

                                if (cam[11].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[11].MAT_ans);
                                    try
                                    {
                                        if (cam[11].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[11].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 5 of group 2: bottom right tile.
                                            frame_all[480, 960, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[11].MAT_ans);
                                    }
                                }
                            }


                            // The group-2 mosaic goes to the top-right quadrant of frame_all2
                            // (rows 0..480, columns 640..1280), and the canvas is reset for group
                            // 3. With 7..12 cameras the two bottom quadrants stay black.
                            if (CameraCnt > 6)
                            {
                                Cv2.Resize(frame_all, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                frame_all2[0, 480, 640, 1280] = Mat_1;
                                frame_all.Dispose();
                                frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                            }


                            // Group 3 begins with camera 12 in slot 0. The canvas has already been
                            // reset just above, so recreating it again here still leaves a black
                            // 1920x960 canvas.
                            if (CameraCnt > 12)
                            {
                                
                                if (cam[12].Camera_Use == 1)
                                {
                                    frame_all.Dispose();
                                    frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                                    Monitor.Enter(this.cam[12].MAT_ans);
                                    try
                                    {
                                        if (cam[12].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[12].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            frame_all[0, 480, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[12].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 13)
                            {

                                if (cam[13].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[13].MAT_ans);
                                    try
                                    {
                                        if (cam[13].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[13].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 1 of group 3: top middle tile, camera 13.
                                            frame_all[0, 480, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[13].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 14)
                            {
                                if (cam[14].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[14].MAT_ans);
                                    try
                                    {
                                        if (cam[14].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[14].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 2 of group 3: top right tile, camera 14.
                                            frame_all[0, 480, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[14].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 15)
                            {
                                if (cam[15].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[15].MAT_ans);
                                    try
                                    {
                                        if (cam[15].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[15].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 3 of group 3: bottom left tile, camera 15.
                                            frame_all[480, 960, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[15].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 16)
                            {
                                if (cam[16].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[16].MAT_ans);
                                    try
                                    {

                                        if (cam[16].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[16].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 4 of group 3: bottom middle tile, camera 16.
                                            frame_all[480, 960, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[16].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 17)
                            {
                                if (cam[17].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[17].MAT_ans);
                                    try
                                    {
                                        if (cam[17].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[17].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 5 of group 3: bottom right tile, camera 17.
                                            frame_all[480, 960, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[17].MAT_ans);
                                    }
                                }
                            }
                            
                            // The group-3 mosaic goes to the bottom-left quadrant (rows 480..960,
                            // columns 0..640), and the canvas is reset for group 4.
                            if (CameraCnt > 12)
                            {
                                Cv2.Resize(frame_all, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                frame_all2[480, 960, 0, 640] = Mat_1;
                                frame_all.Dispose();
                                frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                            }



                            // Group 4 begins with camera 18 in slot 0 of a freshly created canvas.
                            if (CameraCnt > 18)
                            {
                                if (cam[18].Camera_Use == 1)
                                {
                                    frame_all.Dispose();
                                    frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                                    Monitor.Enter(this.cam[18].MAT_ans);
                                    try
                                    {
                                        if (cam[18].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[18].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            frame_all[0, 480, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[18].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 19)
                            {
                                if (cam[19].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[19].MAT_ans);
                                    try
                                    {
                                        if (cam[19].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[19].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 1 of group 4: top middle tile, camera 19.
                                            frame_all[0, 480, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[19].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 20)
                            {  
                                if (cam[20].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[20].MAT_ans);
                                    try
                                    {
                                        if (cam[20].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[20].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 2 of group 4: top right tile, camera 20.
                                            frame_all[0, 480, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[20].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 21)
                            {
                                if (cam[21].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[21].MAT_ans);
                                    try
                                    {
                                        if (cam[21].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[21].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 3 of group 4: bottom left tile, camera 21.
                                            frame_all[480, 960, 0, 640] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[21].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 22)
                            {
                                if (cam[22].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[22].MAT_ans);
                                    try
                                    {
                                        if (cam[22].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[22].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 4 of group 4: bottom middle tile, camera 22.
                                            frame_all[480, 960, 640, 1280] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[22].MAT_ans);
                                    }
                                }
                            }


                            if (CameraCnt > 23)
                            {
                                if (cam[23].Camera_Use == 1)
                                {
                                    Monitor.Enter(this.cam[23].MAT_ans);
                                    try
                                    {
                                        if (cam[23].MAT_ans.Empty() == false)
                                        {
                                            //cam画像を縮小
                                            Cv2.Resize(cam[23].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                            // Slot 5 of group 4: bottom right tile, camera 23.
                                            // This is the last index the combined view draws;
                                            // cameras 24 and above never appear in it.
                                            frame_all[480, 960, 1280, 1920] = Mat_1;
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(this.cam[23].MAT_ans);
                                    }
                                }
                            }


                            // The group-4 mosaic goes to the bottom-right quadrant (rows 480..960,
                            // columns 640..1280), completing the 2x2 grid.
                            if (CameraCnt > 18)
                            {
                                Cv2.Resize(frame_all, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                frame_all2[480, 960, 640, 1280] = Mat_1;
                                frame_all.Dispose();
                                frame_all = new Mat(new OpenCvSharp.Size(1920, 960), MatType.CV_8UC3, Scalar.Black);

                            }



                            // Every "all" request sleeps Browser_cycle24 ms here, after the tiles
                            // have been copied. The images sent therefore show the frames as they
                            // were read before the pause.
                            Thread.Sleep(Browser_cycle24);

                            if (CameraCnt > 6)
                            {
                                // Encodes the 1280x960 grid. For more than six cameras this is the
                                // only encode on the "all" path.
                                imgBuf = frame_all2.ImEncode(".jpg");
                                ms.Write(imgBuf, 0, imgBuf.Length);
                            }

                        }
                        else if (last.Substring(0, 3) == "mid")
                        {
                            // The fourth character picks one group of six for a single 1920x960
                            // mosaic: mid1 = cameras 0..5, mid2 = 6..11, mid3 = 12..17, mid4 =
                            // 18..23. Each group fills slots 0..5 as on the "all" path. A suffix
                            // of exactly "mid" throws here and gets 404.
                            switch (last.Substring(0, 4) )
                            {
                                case "mid1":
                                    // In mid1 the checks for cameras 1..5 sit inside the camera-0
                                    // block. The result is the same as separate checks, because
                                    // each larger count implies CameraCnt > 0.
                                    if (CameraCnt > 0)
                                    {
                                        if (cam[0].Camera_Use == 1)
                                        {
                                            Monitor.Enter(this.cam[0].MAT_ans);
                                            try
                                            {
                                                if (cam[0].MAT_ans.Empty() == false)
                                                {
                                                    //cam画像を縮小
                                                    Cv2.Resize(cam[0].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                    frame_all[0, 480, 0, 640] = Mat_1;
                                                }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(this.cam[0].MAT_ans);
                                            }
                                        }


                                        if (CameraCnt > 1)
                                        {
                                            if (cam[1].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[1].MAT_ans);
                                                try
                                                {
                                                    if (cam[1].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[1].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 1: top middle tile, camera 1.
                                                        frame_all[0, 480, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[1].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 2)
                                        {
                                            if (cam[2].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[2].MAT_ans);
                                                try
                                                {
                                                    if (cam[2].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[2].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 2: top right tile, camera 2.
                                                        frame_all[0, 480, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[2].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 3)
                                        {
                                            if (cam[3].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[3].MAT_ans);
                                                try
                                                {
                                                    if (cam[3].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[3].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 3: bottom left tile, camera 3.
                                                        frame_all[480, 960, 0, 640] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[3].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 4)
                                        {
                                            if (cam[4].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[4].MAT_ans);
                                                try
                                                {
                                                    if (cam[4].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[4].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 4: bottom middle tile, camera 4.
                                                        frame_all[480, 960, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[4].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 5)
                                        {
                                            if (cam[5].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[5].MAT_ans);
                                                try
                                                {
                                                    if (cam[5].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[5].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 5: bottom right tile, camera 5.
                                                        frame_all[480, 960, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[5].MAT_ans);
                                                }
                                            }
                                        }
                                    }

                                    // The pause comes before encoding, so the frames copied into
                                    // the canvas are at least Browser_cycle6 ms old when sent.
                                    Thread.Sleep(Browser_cycle6);

                                    // A group that is empty or only partly filled still yields a
                                    // full 1920x960 JPEG with black tiles.
                                    imgBuf = frame_all.ImEncode(".jpg");
                                    ms.Write(imgBuf, 0, imgBuf.Length);
                                    break;

                                case "mid2":
                                    // Group 2 reuses the same canvas positions, so camera 6 is
                                    // slot 0 here and not slot 6.
                                    if (CameraCnt > 6)
                                    {    
                                        if (cam[6].Camera_Use == 1)
                                        {
                                            Monitor.Enter(this.cam[6].MAT_ans);
                                            try
                                            {
                                                if (cam[6].MAT_ans.Empty() == false)
                                                {
                                                    //cam画像を縮小
                                                    Cv2.Resize(cam[6].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                    frame_all[0, 480, 0, 640] = Mat_1;
                                                }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(this.cam[6].MAT_ans);
                                            }
                                        }
                                       

                                        if (CameraCnt > 7)
                                        {
                                            if (cam[7].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[7].MAT_ans);
                                                try
                                                {
                                                    if (cam[7].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[7].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 1: top middle tile, camera 7.
                                                        frame_all[0, 480, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[7].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 8)
                                        {
                                            if (cam[8].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[8].MAT_ans);
                                                try
                                                {
                                                    if (cam[8].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[8].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 2: top right tile, camera 8.
                                                        frame_all[0, 480, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[8].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 9)
                                        {
                                            if (cam[9].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[9].MAT_ans);
                                                try
                                                {
                                                    if (cam[9].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[9].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 3: bottom left tile, camera 9.
                                                        frame_all[480, 960, 0, 640] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[9].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 10)
                                        {
                                            if (cam[10].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[10].MAT_ans);
                                                try
                                                {
                                                    if (cam[10].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[10].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 4: bottom middle tile, camera 10.
                                                        frame_all[480, 960, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[10].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 11)
                                        {
                                            if (cam[11].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[11].MAT_ans);
                                                try
                                                {
                                                    if (cam[11].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[11].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 5: bottom right tile, camera 11.
                                                        frame_all[480, 960, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[11].MAT_ans);
                                                }
                                            }
                                        }
                                    }

                                    Thread.Sleep(Browser_cycle6);

                                    imgBuf = frame_all.ImEncode(".jpg");
                                    ms.Write(imgBuf, 0, imgBuf.Length);
                                    break;

                                case "mid3":
                                    // mid3 draws cameras 12..17 into slots 0..5. With 12 or fewer
                                    // cameras the image is all black.
                                    if (CameraCnt > 12)
                                    {

                                        if (cam[12].Camera_Use == 1)
                                        {
                                            Monitor.Enter(this.cam[12].MAT_ans);
                                            try
                                            {
                                                if (cam[12].MAT_ans.Empty() == false)
                                                {
                                                    //cam画像を縮小
                                                    Cv2.Resize(cam[12].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                    frame_all[0, 480, 0, 640] = Mat_1;
                                                }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(this.cam[12].MAT_ans);
                                            }
                                        }
                                        

                                        if (CameraCnt > 13)
                                        {

                                            if (cam[13].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[13].MAT_ans);
                                                try
                                                {
                                                    if (cam[13].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[13].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 1: top middle tile, camera 13.
                                                        frame_all[0, 480, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[13].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 14)
                                        {
                                            if (cam[14].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[14].MAT_ans);
                                                try
                                                {
                                                    if (cam[14].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[14].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 2: top right tile, camera 14.
                                                        frame_all[0, 480, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[14].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 15)
                                        {
                                            if (cam[15].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[15].MAT_ans);
                                                try
                                                {
                                                    if (cam[15].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[15].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 3: bottom left tile, camera 15.
                                                        frame_all[480, 960, 0, 640] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[15].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 16)
                                        {
                                            if (cam[16].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[16].MAT_ans);
                                                try
                                                {

                                                    if (cam[16].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[16].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 4: bottom middle tile, camera 16.
                                                        frame_all[480, 960, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[16].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 17)
                                        {
                                            if (cam[17].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[17].MAT_ans);
                                                try
                                                {
                                                    if (cam[17].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[17].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 5: bottom right tile, camera 17.
                                                        frame_all[480, 960, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[17].MAT_ans);
                                                }
                                            }
                                        }
                                    }


                                    Thread.Sleep(Browser_cycle6);
                                    imgBuf = frame_all.ImEncode(".jpg");
                                    ms.Write(imgBuf, 0, imgBuf.Length);
                                    break;

                                case "mid4":
                                    // mid4 draws cameras 18..23 into slots 0..5. With 18 or fewer
                                    // cameras the image is all black.
                                    if (CameraCnt > 18)
                                    {

                                        if (cam[18].Camera_Use == 1)
                                        {
                                            Monitor.Enter(this.cam[18].MAT_ans);
                                            try
                                            {
                                                if (cam[18].MAT_ans.Empty() == false)
                                                {
                                                    //cam画像を縮小
                                                    Cv2.Resize(cam[18].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                    frame_all[0, 480, 0, 640] = Mat_1;
                                                }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(this.cam[18].MAT_ans);
                                            }
                                        }


                                        if (CameraCnt > 19)
                                        {
                                            if (cam[19].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[19].MAT_ans);
                                                try
                                                {
                                                    if (cam[19].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[19].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 1: top middle tile, camera 19.
                                                        frame_all[0, 480, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[19].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 20)
                                        {
                                            if (cam[20].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[20].MAT_ans);
                                                try
                                                {
                                                    if (cam[20].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[20].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 2: top right tile, camera 20.
                                                        frame_all[0, 480, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[20].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 21)
                                        {
                                            if (cam[21].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[21].MAT_ans);
                                                try
                                                {
                                                    if (cam[21].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[21].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 3: bottom left tile, camera 21.
                                                        frame_all[480, 960, 0, 640] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[21].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 22)
                                        {
                                            if (cam[22].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[22].MAT_ans);
                                                try
                                                {
                                                    if (cam[22].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[22].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 4: bottom middle tile, camera 22.
                                                        frame_all[480, 960, 640, 1280] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[22].MAT_ans);
                                                }
                                            }
                                        }


                                        if (CameraCnt > 23)
                                        {

                                            if (cam[23].Camera_Use == 1)
                                            {
                                                Monitor.Enter(this.cam[23].MAT_ans);
                                                try
                                                {
                                                    if (cam[23].MAT_ans.Empty() == false)
                                                    {
                                                        //cam画像を縮小
                                                        Cv2.Resize(cam[23].MAT_ans, Mat_1, new OpenCvSharp.Size(640, 480), 0, 0, InterpolationFlags.Cubic);

                                                        // Slot 5: bottom right tile, camera 23.
                                                        frame_all[480, 960, 1280, 1920] = Mat_1;
                                                    }
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(this.cam[23].MAT_ans);
                                                }
                                            }
                                        }
                                    }

                                    Thread.Sleep(Browser_cycle6);

                                    imgBuf = frame_all.ImEncode(".jpg");
                                    ms.Write(imgBuf, 0, imgBuf.Length);
                                    break;
                            }
                        }
                        else
                        {
                            // Single-camera request: the part before any '?' is the 1-based camera
                            // number, so "3?t=1" gives 3 and then index 2. Text that is not a
                            // number throws FormatException. A number outside 1..CameraCnt makes
                            // cam[...] throw. Both end in 404. This path does not look at
                            // Camera_Use, so whatever MAT_ans holds is served.
                            cam_no = int.Parse(last.Split('?')[0]);
                            cam_no = cam_no - 1;
                            Monitor.Enter(this.cam[cam_no].MAT_ans);
                            try
                            {
                                if (cam[cam_no].MAT_ans.Empty() == false)
                                {
                                    // The sleep happens while the frame lock is held. Any code
                                    // that locks the same MAT_ans waits at least Browser_cycle1 ms
                                    // for each single-camera request.
                                    Thread.Sleep(Browser_cycle1);

                                    // The frame is encoded at its own size with no resizing,
                                    // unlike the tiled views.
                                    imgBuf = cam[cam_no].MAT_ans.ImEncode(".jpg");
                                    ms.Write(imgBuf, 0, imgBuf.Length);
                                }
                            }
                            finally
                            {
                                Monitor.Exit(this.cam[cam_no].MAT_ans);
                            }
                        }

                        // Mat_1 is freed here, before the response is written. The two canvases
                        // are disposed at the end of the method.
                        Mat_1.Release();
                        Mat_1.Dispose();

                        // The whole JPEG is buffered in ms and written in one call with its
                        // length. An empty ms still gives status 200 with no body.
                        response.StatusCode = 200;
                        response.OutputStream.Write(ms.ToArray(), 0, (int)ms.Length);
                        response.Close();
                    }
                    catch (Exception e)
                    {
                        // Any exception on an image route, such as a bad suffix or an out-of-range
                        // camera number, is logged and answered with 404.
                        EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:HandleRequest,メッセージ内容:" + e.Message);
                        response.StatusCode = 404;
                        response.Close();
                    }
                }
                else
                {
                    // Any other path, for example /favicon.ico, is logged as an unexpected command
                    // and answered with 404.
                    EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:HandleRequest,メッセージ内容:予期しないコマンド取得");
                    response.StatusCode = 404;
                    response.Close();
                }

                // Both canvases are disposed on every route that returns normally, including the
                // HTML routes that never draw on them.
                frame_all.Dispose();
                frame_all2.Dispose();
            }
            catch (Exception e)
            {
                // Handles failures outside the route branches, such as while allocating the
                // canvases, and only logs them.
                EGS.PrintLog(4, LogSave.TryCatch_Err, "ERR", "ファイル名:" + CommonFunc.GetFileName() + ",Line:" + CommonFunc.GetLine() + ",Try-catch,関数名:HandleRequest,メッセージ内容:" + e.Message);
            }
        }

        /// <summary>
        /// Unloading the main window shuts down the WPF application. The watchdog and HTTP loops
        /// run on thread-pool threads, which are background threads and do not keep the process
        /// alive.
        /// </summary>
        private void Window_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
