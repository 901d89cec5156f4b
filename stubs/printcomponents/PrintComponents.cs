// Stand-in for the platforms' local print components (Cainiao, PDD, JD, Douyin, Kuaishou, Vipshop,
// Meituan, ...): outside programs that the client reaches over WebSocket on loopback ports. It
// prints each request as one line "COMPONENT <port><path> <request json>" and answers with the
// envelope the client's services read (src/LorreZo/Service/ExternalPrintServiceFactory.cs and
// PrintService.cs); it drives no printer and renders no preview.
//   mono PrintComponents.exe [--ports LIST] [--fail LIST] [--error TEXT] [--preview URL]
//                            [--version V] [--cert FILE.pfx]
// --ports: ports or platform names to serve (default all); --fail: platform names or commands
// (print, login, preview, PRE_View, ...) answered with an error carrying --error's text;
// --preview: the image URL put in preview answers (JD's carries it as its base64 content);
// --version: the version the NorviTo helper's login answer gives; --cert: a PKCS#12 file for
// Meituan's wss port, which is left out without one. Mono reads only the older PKCS#12 ciphers:
//   openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -keyout k.pem -out c.pem
//   openssl pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass: \
//     -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PrintComponents
{
    public static class Program
    {
        // The ports and paths the client's services connect to.
        static readonly (string Name, int Port, string Path)[] Platforms =
        {
            ("cainiao", 13528, "/"), ("pdd", 5000, "/"), ("yunji", 56322, "/"), ("jd", 9113, "/"),
            ("douyin", 13888, "/"), ("kuaishou", 16888, "/ks/printer"), ("weipinhui", 12233, "/print"),
            ("huiju", 1213, "/"), ("norvito", 53528, "/"), ("huawei", 5009, "/"), ("xiaohongshu", 14528, "/"),
            ("wxvideo", 12705, "/"), ("dewu", 23825, "/"), ("akc", 2750, "/"), ("meituan", 28613, "/websocket"),
        };

        static readonly HashSet<string> Fail = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static string error = "component error";
        static string preview = "preview.png";
        static string version = "1.0.0";
        static readonly object output = new object();

        public static void Main(string[] args)
        {
            // The requests carry Chinese text; without a UTF-8 locale Mono would print it as '?'.
            Console.OutputEncoding = new UTF8Encoding(false);
            string ports = null, cert = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--ports": ports = v; break;
                    case "--fail": Fail.UnionWith(v.Split(',')); break;
                    case "--error": error = v; break;
                    case "--preview": preview = v; break;
                    case "--version": version = v; break;
                    case "--cert": cert = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }
            var wanted = ports == null ? null : new HashSet<string>(ports.Split(','), StringComparer.OrdinalIgnoreCase);
            foreach (var p in Platforms)
            {
                if (wanted != null && !wanted.Contains(p.Name) && !wanted.Contains(p.Port.ToString())) continue;
                bool secure = p.Name == "meituan";
                if (secure && cert == null) continue;
                var server = new WebSocketServer(IPAddress.Loopback, p.Port, secure);
                if (secure) server.SslConfiguration.ServerCertificate = new X509Certificate2(cert, "");
                server.Log.Output = (data, file) => Console.Error.WriteLine(data.Message);
                var name = p.Name;
                var where = p.Port + p.Path;
                server.AddWebSocketService<Component>(p.Path, c => { c.Name = name; c.Where = where; });
                server.Start();
                Print("LISTENING " + where + " " + name);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        internal static void Print(string line)
        {
            lock (output)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        static JObject J(params object[] kv)
        {
            var o = new JObject();
            for (int i = 0; i < kv.Length; i += 2)
            {
                if (kv[i + 1] != null) o[(string)kv[i]] = JToken.FromObject(kv[i + 1]);
            }
            return o;
        }

        /// <summary>The answers to one request, in the shape the platform's client service reads.</summary>
        internal static IEnumerable<JObject> Answer(string name, JObject req)
        {
            // Each protocol names its command in its own field.
            string cmd = new[] { "cmd", "Cmd", "command", "method", "esubrc", "type", "actionType", "orderType" }
                .Select(k => req[k] as JValue).Where(v => v?.Type == JTokenType.String).Select(v => (string)v).FirstOrDefault() ?? string.Empty;
            bool fail = Fail.Contains(name) || Fail.Contains(cmd);
            string requestId = (string)(req["requestID"] ?? req["requestId"]);
            string taskId = (string)req["task"]?["taskID"];
            bool isPreview = (bool?)req["task"]?["preview"] == true || cmd == "preview" || cmd == "PREVIEW" || cmd == "PRE_View";
            bool showImage = isPreview && !fail;
            string status = fail ? "failed" : "success";
            switch (name)
            {
                case "pdd":
                    yield return J("cmd", cmd, "requestID", requestId, "taskID", taskId, "status", status, "msg", fail ? error : null);
                    if (isPreview)
                    {
                        yield return J("cmd", "PrintResultNotify", "taskID", taskId, "status", status, "previewURL", showImage ? preview : null);
                    }
                    break;
                case "douyin":
                    yield return J("cmd", cmd, "requestID", requestId, "taskID", taskId, "Status", fail ? "Failed" : "Success", "Msg", fail ? error : null);
                    break;
                case "yunji":
                    yield return J("code", fail ? "1" : "0", "msg", fail ? error : "准备打印中");
                    break;
                case "jd":
                    yield return J("key", (string)req["key"], "code", showImage ? "8" : "0", "success", fail ? "false" : "true",
                        "message", fail ? error : "success", "content", showImage ? preview : null);
                    break;
                case "weipinhui":
                    yield return J("traceId", (string)req["traceId"], "code", fail ? 500 : 200, "msg", fail ? error : "success");
                    break;
                case "huiju":
                    yield return J("event", fail ? "apiError" : "apiSuccess", "reqId", (string)req["reqId"], "msg", fail ? error : null);
                    break;
                case "norvito":
                    yield return J("cmd", cmd, "requestID", requestId, "status", status, "message", fail ? error : null,
                        "version", cmd == "login" && !fail ? version : null);
                    break;
                case "huawei":
                    yield return J("requestId", requestId, "resultCode", fail ? "1" : "0", "resultInfo", fail ? error : "success");
                    break;
                case "wxvideo":
                    yield return J("command", cmd, "requestID", requestId,
                        "results", new[] { J("success", !fail, "failureReason", fail ? error : null) });
                    break;
                case "dewu":
                    yield return J("cmd", cmd, "requestID", requestId, "taskID", taskId, "status", status, "msg", fail ? error : null,
                        "previewUrl", showImage ? preview : null);
                    break;
                case "akc":
                    yield return J("code", fail ? "99999" : "00000", "message", fail ? error : "success");
                    break;
                default: // cainiao, kuaishou, xiaohongshu, meituan
                    yield return J("cmd", cmd, "requestID", requestId, "taskID", taskId, "status", status, "msg", fail ? error : "no error",
                        "previewImage", showImage ? new[] { preview } : null);
                    break;
            }
        }
    }

    class Component : WebSocketBehavior
    {
        public string Name, Where;

        protected override void OnMessage(MessageEventArgs e)
        {
            Program.Print("COMPONENT " + Where + " " + e.Data);
            JObject req;
            try
            {
                req = JObject.Parse(e.Data);
            }
            catch (JsonException)
            {
                req = new JObject();
            }
            // A real component takes a moment; the client drops a signal that comes before it waits.
            Thread.Sleep(50);
            foreach (var answer in Program.Answer(Name, req))
            {
                Send(answer.ToString(Formatting.None));
            }
        }
    }
}
