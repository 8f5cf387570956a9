// Stand-in for the Print iD Touch printer, a device that is not rebuilt here. It answers the HTTP
// API that ThinClient uses (login, about, input registration and frames) on http://ADDRESS:80/, so
// that a row's IP is a plain loopback address (127.0.0.2, 127.0.0.3 ...) as with a real printer.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

public class Printer
{
    string address;
    string serial;
    string firmware;
    string session;
    HttpListener listener = new HttpListener();

    /// <summary>
    /// Where the printer sends its input, as registered through /kds/v1/config.
    /// </summary>
    public string InputAddress;
    public int InputPort;
    public string InputURL;
    /// <summary>
    /// The newest frame received and how many have come.
    /// </summary>
    public byte[] Frame;
    public int Frames;

    public Printer(string address, string serial, string firmware)
    {
        this.address = address;
        this.serial = serial;
        this.firmware = firmware;
        listener.Prefixes.Add("http://" + address + ":80/");
    }

    public void Start()
    {
        listener.Start();
        // Requests are answered one at a time until Stop closes the listener.
        new Thread(() => { try { while (true) Handle(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    void Handle(HttpListenerContext context)
    {
        string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
        Console.WriteLine(address + " - " + request);
        byte[] body;
        using (var ms = new MemoryStream())
        {
            context.Request.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }

        int status = 200;
        JObject reply = new JObject();
        switch (request)
        {
            case "POST /api/v1/login":
                JObject login = JObject.Parse(Encoding.UTF8.GetString(body));
                if ((string)login["user"] == "admin" && (string)login["password"] == "admin")
                {
                    session = Guid.NewGuid().ToString("N");
                    reply["session"] = session;
                }
                else status = 401;
                break;
            case "GET /api/v1/about":
                if (session != null && context.Request.Headers["Authorization"] == session)
                {
                    reply["serial_no"] = serial;
                    reply["fw_version"] = firmware;
                }
                else status = 401;
                break;
            case "POST /kds/v1/config":
                JObject config = JObject.Parse(Encoding.UTF8.GetString(body));
                InputAddress = context.Request.RemoteEndPoint.Address.ToString();
                InputPort = (int)config["port"];
                InputURL = (string)config["inputURL"];
                reply["result"] = "ok";
                break;
            case "POST /kds/v1/image":
                Frame = body;
                Frames++;
                File.WriteAllBytes(address + ".jpg", body);
                reply["result"] = "ok";
                break;
            default:
                status = 404;
                break;
        }

        byte[] answer = Encoding.UTF8.GetBytes(reply.ToString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }
}
