// Stand-in for the maker's online platform: an HTTP server on 127.0.0.1 that answers the requests the game sends.
// Accounts come from accounts.json and the program's version from version.txt beside it; sessions and progress live
// in memory. The licence server always refuses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace CodingBlock.Platform
{
    public sealed class PlatformServer : IDisposable
    {
        public sealed class Account
        {
            public string MemberId { get; set; }
            public string Password { get; set; }
            public int MemberIdx { get; set; }
            public string MemberName { get; set; }
            public int Credit { get; set; }
        }

        static readonly JsonSerializerOptions accountFile = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly Regex programPath = new Regex("^/api/v[^/]+/programs/([^/]+)$");

        readonly object gate = new object();
        readonly List<Account> accounts;
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly Dictionary<string, string> progress = new Dictionary<string, string>();
        readonly List<string> requests = new List<string>();
        HttpListener listener;

        /// <summary>The version the platform gives for the program (version.txt unless set).</summary>
        public string Version { get; set; }

        public string Url { get; private set; }

        public int OpenSessions
        {
            get
            {
                lock (gate)
                {
                    return sessions.Count;
                }
            }
        }

        /// <summary>The requests answered so far, as "METHOD /path".</summary>
        public string[] Requests
        {
            get
            {
                lock (gate)
                {
                    return requests.ToArray();
                }
            }
        }

        public PlatformServer()
        {
            string dir = AppContext.BaseDirectory;
            accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(dir, "accounts.json")), accountFile);
            Version = File.ReadAllText(Path.Combine(dir, "version.txt")).Trim();
        }

        /// <summary>Listens on 127.0.0.1 (a free port when 0) and returns the base URL.</summary>
        public string Start(int port = 0)
        {
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{p}/");
                try
                {
                    listener.Start();
                    Url = $"http://127.0.0.1:{p}";
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    listener.Close();
                }
            }
            Task.Run(Serve);
            return Url;
        }

        public void Stop()
        {
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
                listener.Close();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int p = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return p;
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(ctx);
                }
                catch (Exception e)
                {
                    Reply(ctx, 500, new { alert_message = e.Message });
                }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query);
            NameValueCollection form = new NameValueCollection();
            if (req.HasEntityBody)
            {
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
            }

            lock (gate)
            {
                requests.Add(req.HttpMethod + " " + path);
                if (path == "/api/v1.1/sessions" && req.HttpMethod == "POST")
                {
                    Login(ctx, form["member_id"], form["member_password"]);
                }
                else if (path == "/api/v1.1/sessions" && req.HttpMethod == "DELETE")
                {
                    Cookie sid = req.Cookies["globe_sid"];
                    if (sid != null)
                    {
                        sessions.Remove(sid.Value);
                    }
                    Reply(ctx, 200, new { data = new { } });
                }
                else if (path == "/api/v1.1/licenses")
                {
                    Reply(ctx, 403, new { alert_message = "사용 가능한 라이선스가 없습니다. 라이선스를 등록해주세요." });
                }
                else if (path == "/api/v1.1/coding/progress" && req.HttpMethod == "POST")
                {
                    string member = form["member_id"], content = form["content_id"], step = form["current_step"];
                    if (string.IsNullOrEmpty(member) || string.IsNullOrEmpty(content) || string.IsNullOrEmpty(step))
                    {
                        Reply(ctx, 400, new { alert_message = "진행 정보를 입력해주세요." });
                        return;
                    }
                    progress[member + "\n" + content] = step;
                    Reply(ctx, 200, new { data = new { current_step = step } });
                }
                else if (path == "/api/v1.1/coding/progress" && req.HttpMethod == "GET")
                {
                    if (progress.TryGetValue(query["member_id"] + "\n" + query["content_id"], out string step))
                    {
                        Reply(ctx, 200, new { data = new { current_step = step } });
                    }
                    else
                    {
                        Reply(ctx, 200, new { data = new { } });
                    }
                }
                else if (path == "/api/v1.1/credits" && req.HttpMethod == "GET")
                {
                    Account account = accounts.Find(a => a.MemberIdx.ToString() == query["member_idx"]);
                    if (account == null)
                    {
                        Reply(ctx, 404, new { alert_message = "회원 정보를 찾을 수 없습니다." });
                    }
                    else
                    {
                        Reply(ctx, 200, new { data = new { member_idx = account.MemberIdx, credit = account.Credit } });
                    }
                }
                else if (programPath.IsMatch(path) && req.HttpMethod == "GET")
                {
                    string name = programPath.Match(path).Groups[1].Value;
                    Reply(ctx, 200, new { data = new { programInfo = new[] { new { name, versions = new[] { new { version = Version } } } } } });
                }
                else
                {
                    Reply(ctx, 404, new { alert_message = "요청한 주소를 찾을 수 없습니다." });
                }
            }
        }

        void Login(HttpListenerContext ctx, string id, string password)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(password))
            {
                Reply(ctx, 400, new { alert_message = "아이디와 비밀번호를 입력해주세요." });
                return;
            }
            Account account = accounts.Find(a => a.MemberId == id && a.Password == password);
            if (account == null)
            {
                Reply(ctx, 401, new { alert_message = "아이디 또는 비밀번호가 일치하지 않습니다." });
                return;
            }
            string sid = Guid.NewGuid().ToString("N");
            sessions[sid] = account.MemberId;
            ctx.Response.AppendHeader("Set-Cookie", $"globe_sid={sid}; Path=/; HttpOnly");
            Reply(ctx, 200, new { data = new { member = new { member_idx = account.MemberIdx, member_name = account.MemberName } } });
        }

        static void Reply(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, json));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
