/*
 * Drives one remote display device and the local program whose window it shows. StartProcess
 * launches the program, and StartMonitoring then starts two threads that share the run flag. The
 * monitor thread captures the window listed by WindowManager and fits each changed frame into a
 * 1280x720 JPEG. It publishes the frame through sharedMS and the newImage event, and the printer
 * thread registers with the device and posts each frame. StopAll clears the flag, joins both
 * threads and ends the program; key and mouse input goes to the last captured window.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PrintiDTouch_TC
{
    public class ThinClient
    {
        public string IP { get; set; }
        public string SWPath { get; set; }
        /// <summary>
        /// Reflects only the run flag set by StartMonitoring and cleared by StopAll, not whether
        /// the threads are still alive.
        /// </summary>
        public string HWStatus { get { if (run == false) return "Parado"; else return "Rodando"; } }
        public string SWStatus { get { if (IsSWRunning() == false) return "Parado"; else return "OK - FPS: " + monitorFPS.ToString("N1"); } }

        //Monitoring
        bool run;
        Thread tMonitor;
        Thread tPrinter;
        double monitorFPS;

        //Software process
        IntPtr hWnd;
        /// <summary>
        /// Replaced by the capture thread on every changed frame and copied by the printer thread,
        /// both while holding sharedMSLocker.
        /// </summary>
        MemoryStream sharedMS = new MemoryStream();
        /// <summary>
        /// Guards both the swap of sharedMS in RunMonitor and the copy in RunPrinter.
        /// </summary>
        object sharedMSLocker = new object();
        /// <summary>
        /// Auto-reset: several frames published between two waits wake the printer once, and it
        /// then sends only the newest one.
        /// </summary>
        AutoResetEvent newImage = new AutoResetEvent(false);
        /// <summary>
        /// Filled by each capture call and handed to CaptureWindow.SendMouse along with the mouse
        /// coordinates.
        /// </summary>
        RECT rc;
        public Process process;

        //Printer client
        System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

        //Construtores
        public ThinClient()
        {
            this.IP = "192.168.200.27";
            this.SWPath = "C:\\Windows\\System32\\cmd.exe";
        }
        public ThinClient(string _IP, string _SWPath)
        {
            this.IP = _IP;
            this.SWPath = _SWPath;
        }
        public ThinClient(ThinClient _tc)
        {
            this.IP = _tc.IP;
            this.SWPath = _tc.SWPath;
        }

        /// <summary>
        /// The working directory is the program's own folder. A start failure is only logged and
        /// leaves process unchanged, so IsSWRunning then decides what RunMonitor does.
        /// </summary>
        public void StartProcess()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = Path.GetDirectoryName(SWPath);
            startInfo.FileName = SWPath;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Logger.Log(IP + " - Erro iniciando software: " + e.Message);
            }
        }
        public bool IsSWRunning()
        {
            if (process != null && process.HasExited == false) return true;
            else return false;
        }

        /// <summary>
        /// run must be true before the threads start, or both loops would exit at once.
        /// StartProcess should come first: RunMonitor gives up immediately when the program is not
        /// running, while the printer thread still runs.
        /// </summary>
        public void StartMonitoring()
        {
            run = true;
            tMonitor = new Thread(() => { this.RunMonitor(); });
            tMonitor.Start();
            tPrinter = new Thread(() => { this.RunPrinter().Wait(); });
            tPrinter.Start();
        }

        /// <summary>
        /// Clearing run lets each loop end at its next check: the printer's comes at most every 100
        /// ms, or after a 1 s retry. Both threads are joined before the program is killed.
        /// </summary>
        public void StopAll()
        {
            run = false;
            if (tMonitor != null) tMonitor.Join();
            if (tPrinter != null) tPrinter.Join();
            KillProcess();
            Logger.Log(IP + " - Processo e thread terminados");
        }

        private void KillProcess()
        {
            Logger.Log(IP + " - Encerrando processo...");
            try
            {
                if (IsSWRunning())
                {
                    process.Kill();
                }
                Logger.Log(IP + " - Processo encerrado!");
            }
            catch (Exception e)
            {
                Logger.Log(IP + " - Erro matando processo: " + e.Message);
            }
        }

        /// <summary>
        /// Logs in, sends the returned session value as the Authorization header, and reads the
        /// device's serial and firmware from the about endpoint. Any failure, such as a 500 ms
        /// timeout or a body that is not JSON, is logged and gives false. The header is always
        /// cleared so later requests on the shared client do not carry it.
        /// </summary>
        public async Task<bool> ValidatePrinter()
        {
            // HttpClient refuses a Timeout change once it has sent a request, so the value is
            // assigned only when it differs.
            if (client.Timeout != TimeSpan.FromMilliseconds(500)) client.Timeout = TimeSpan.FromMilliseconds(500);
            client.DefaultRequestHeaders.ExpectContinue = false;
            try
            {
                using (StringContent loginContent = new StringContent("{\"user\":\"admin\",\"password\":\"admin\"}"))
                {
                    loginContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    var loginResponse = await client.PostAsync("http://" + IP + "/api/v1/login", loginContent);
                    string loginResponseString = await loginResponse.Content.ReadAsStringAsync();
                    JObject loginObj = JObject.Parse(loginResponseString);
                    // A missing session field gives null, the header constructor then throws, and
                    // the catch turns that into false.
                    string sessionKey = (string)loginObj["session"];
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(sessionKey);
                    var response = await client.GetAsync("http://" + IP + "/api/v1/about");
                    string responseBodyAsText = await response.Content.ReadAsStringAsync();
                    JObject infoObj = JObject.Parse(responseBodyAsText);
                    Logger.Log(IP + " - Comunicação ok! Serial: " + (string)infoObj["serial_no"] + " Firmware: " + (string)infoObj["fw_version"]);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(IP + " - Erro comunicando com impressora: " + e.Message);
                return false;
            }
            finally
            {
                client.DefaultRequestHeaders.Authorization = null;
            }
        }

        /// <summary>
        /// hWnd is the window RunMonitor captured last; before the first capture it is IntPtr.Zero.
        /// </summary>
        public void SendKeyToSW(int keyCode)
        {
            Logger.Log("Tecla: " + keyCode.ToString() + " para o IP: " + IP);
            CaptureWindow.SendKey(hWnd, keyCode);
        }

        public void SendMouseToSW(int button, double x, double y)
        {
            Logger.Log("Mouse: " + button.ToString() + " - " + x.ToString() + " - " + y.ToString() + " para o IP: " + IP);
            CaptureWindow.SendMouse(hWnd, button, x, y, rc);
        }

        /// <summary>
        /// Static, so window captures from all ThinClient instances run one at a time.
        /// </summary>
        static object _locker = new object();

        /// <summary>
        /// Runs until run is cleared or the program exits. Each pass captures the window,
        /// republishes the frame only when its bytes changed, frees the native handles and
        /// throttles itself to about 25 passes per second.
        /// </summary>
        void RunMonitor()
        {
            Thread.CurrentThread.Name = IP + "-Monitor";

            if (!IsSWRunning())
            {
                Logger.Log(IP + " - Erro inicializando SW");
                return;
            }

            Logger.Log(IP + " - SW inicializado!");

            hWnd = IntPtr.Zero;
            IntPtr win = IntPtr.Zero;
            IntPtr bitmap = IntPtr.Zero;
            IntPtr buff = IntPtr.Zero;
            // mat and the handles are passed by ref so the capture call can fill or replace them;
            // oldMat holds the bytes of the last published frame.
            byte[] mat = new byte[1];
            byte[] oldMat = null;

            int failCounter = 0;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            long t = sw.ElapsedMilliseconds;
            while (run && IsSWRunning())
            {
                try
                {
                    lock (WindowManager.processWindows)
                    {
                        // Last() takes the most recently added window for this process. A missing
                        // process entry or an empty list throws and is handled as a failed
                        // capture.
                        hWnd = WindowManager.processWindows[process.Id].Last();
                    }
                    lock (_locker)
                    {
                        CaptureWindow.CaptureWindowByHandle(hWnd, ref rc, ref win, ref bitmap, ref buff, ref mat);
                    }
                    failCounter = 0;
                }
                catch (Exception e)
                {
                    Logger.Log(IP + " - Condicao 1 capturando tela: " + e.Message);
                    CaptureWindow.FreePointers(ref win, ref bitmap, ref buff);
                    Logger.Log(IP + " - Falha capturando tela!");
                    failCounter++;
                    // From the third failure in a row, each further failure waits one second; one
                    // success resets the count.
                    if (failCounter >= 3) Thread.Sleep(1000);
                    continue;
                }

                if (CaptureWindow.ByteArrayCompare(mat, oldMat) == false)
                {
                    // Copied because mat may be reused by the next capture, which would otherwise
                    // change oldMat too.
                    oldMat = mat.ToArray();
                    using (var currImage = Image.FromHbitmap(bitmap))
                    {
                        using (var newImage = new Bitmap(1280, 720))
                        {
                            // Frames that fit are centered unscaled: 800x600 is drawn at (240,
                            // 60).
                            if (currImage.Width <= 1280 && currImage.Height <= 720)
                            {
                                using (var graphics = Graphics.FromImage(newImage))
                                {
                                    graphics.DrawImage(currImage, new Rectangle((newImage.Width - currImage.Width) / 2, (newImage.Height - currImage.Height) / 2, currImage.Width, currImage.Height));
                                }
                            }
                            else
                            {
                                double scaleX = Convert.ToDouble(currImage.Width) / 1280;
                                double scaleY = Convert.ToDouble(currImage.Height) / 720;
                                // The larger ratio makes both sides fit: 1920x1200 gives 1.5 and
                                // 1.667, so it is drawn 1152x720 at (64, 0).
                                double scale = scaleX > scaleY ? scaleX : scaleY;
                                using (var graphics = Graphics.FromImage(newImage))
                                {
                                    graphics.DrawImage(currImage, new Rectangle((int)((newImage.Width - currImage.Width / scale) / 2), (int)((newImage.Height - currImage.Height / scale) / 2), (int)(currImage.Width / scale), (int)(currImage.Height / scale)));
                                }
                            }

                            using (var ms = new MemoryStream())
                            {
                                newImage.Save(ms, ImageFormat.Jpeg);
                                lock (sharedMSLocker)
                                {
                                    // RunPrinter copies sharedMS only under this same lock, so it
                                    // never sees the disposed stream.
                                    if (sharedMS != null) sharedMS.Dispose();
                                    sharedMS = new MemoryStream(ms.ToArray());
                                    this.newImage.Set();
                                }
                            }
                        }
                    }
                }
                // Freed only after Image.FromHbitmap has used bitmap; failed captures free them in
                // the catch instead.
                CaptureWindow.FreePointers(ref win, ref bitmap, ref buff);
                long t2 = sw.ElapsedMilliseconds;
                // The elapsed time covers this pass without the previous sleep, since t is read
                // after sleeping. A 15 ms pass gives 66.7 FPS and a 25 ms sleep; a 0 ms pass gives
                // infinity and a 40 ms sleep.
                monitorFPS = 1000.0 / (t2 - t);
                if (monitorFPS > 25) System.Threading.Thread.Sleep((int)(40 - (t2 - t)));
                t = sw.ElapsedMilliseconds;
            }
            Logger.Log("Fim do monitor do IP: " + IP);
        }
        /// <summary>
        /// tPrinter waits on the returned task, so joining it waits for both loops to end. After the
        /// first await the rest runs on thread-pool threads, and an exception that escapes the try
        /// blocks ends the program from tPrinter.
        /// </summary>
        async Task RunPrinter()
        {
            Thread.CurrentThread.Name = IP + "-Printer";

            var _ms = new MemoryStream();
            if (client.Timeout != TimeSpan.FromMilliseconds(500)) client.Timeout = TimeSpan.FromMilliseconds(500);
            // Repeats the configuration POST every second until it returns 200 OK or run is
            // cleared. A non-OK status is thrown so it takes the same logged retry path, and
            // Thread.Sleep blocks whichever thread runs this continuation.
            while (run)
            {
                //Configurar o cliente no computador:
                /*
                URL: http://192.168.200.101/kds/v1/config
                JSON body: {"port":55555,"inputURL":"/input"}
                Metodo: POST
                */
                using (var content = new StringContent("{\"port\":55555,\"inputURL\":\"/input\"}"))
                {
                    content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    client.DefaultRequestHeaders.ExpectContinue = false;
                    try
                    {
                        var response = await client.PostAsync("http://" + IP + "/kds/v1/config", content);
                        string responseBodyAsText = await response.Content.ReadAsStringAsync();
                        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new Exception("Código de retorno errado: " + response.StatusCode.ToString());
                        Logger.Log(IP + " - Configuração realizada com sucesso: " + responseBodyAsText);
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.Log(IP + " - Erro configurando impressora: " + e.Message);
                        Thread.Sleep(1000);
                        continue;
                    }
                }
            }
            while (run)
            {
                //Enviar conteudo para o cliente: http://192.168.200.101/kds/v1/image
                if (newImage.WaitOne(100))
                {
                    lock (sharedMSLocker)
                    {
                        if (_ms != null) _ms.Dispose();
                        // Copied under the lock so the POST below runs without it while the
                        // monitor publishes newer frames.
                        _ms = new MemoryStream(sharedMS.ToArray());
                    }
                    //converter memorystream para streamcontent
                    using (var sc = new StreamContent(_ms))
                    {
                        sc.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("image/jpeg");
                        sc.Headers.ContentLength = _ms.Length;
                        client.DefaultRequestHeaders.ExpectContinue = false;
                        try
                        {
                            var response = await client.PostAsync("http://" + IP + "/kds/v1/image", sc);
                            string responseBodyAsText = await response.Content.ReadAsStringAsync();
                            if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new Exception("Código de retorno errado: " + response.StatusCode.ToString());
                            Logger.Log(IP + " - Sucesso!");
                        }
                        catch (Exception e)
                        {
                            // A failed frame is not resent; the next published frame takes its
                            // place.
                            Logger.Log(IP + " - Erro comunicando com impressora: " + e.Message);
                        }
                    }
                }
            }
        }
    }
}
