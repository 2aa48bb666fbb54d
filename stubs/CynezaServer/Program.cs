// Stand-in for the Cyneza cloud service (sign-in, deployed workflows, API keys, file upload, workflow
// execution), which can't be had here. It is not the real service: a small HttpListener server on 127.0.0.1
// that answers the calls CynezaAuth, CynezaAccountComponent and CynezaApi make. Accounts, workflows and keys
// come from data.json beside it (plus sign-ups); sessions, uploads and results live in memory, and every
// answer is computed from the request. Run: mono CynezaServer.exe <port>
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace CynezaServer
{
    public static class Program
    {
        private sealed class Workflow
        {
            public string Id = "", Name = "", Kind = "", ApiKey = "";
        }

        private static readonly object Gate = new();
        private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly Dictionary<string, (string Name, string Password)> Accounts = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Sessions = new();
        private static readonly List<Workflow> Workflows = new();
        private static string AccountKey = "";

        /// <summary>Stored files by URL path ("/files/{id}/{name}"): uploads and generated results.</summary>
        public static readonly Dictionary<string, (byte[] Bytes, string Type)> Files = new();
        /// <summary>Request bodies recorded by /api/waitlist and /api/auth/forget-password.</summary>
        public static readonly List<string> Waitlist = new();
        public static readonly List<string> PasswordResets = new();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5077;
            Start(port);
            Console.WriteLine($"Cyneza service stand-in on http://127.0.0.1:{port} (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Loads data.json and serves http://127.0.0.1:{port}/ on a background thread.</summary>
        public static void Start(int port)
        {
            using (var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"))))
            {
                var root = data.RootElement;
                foreach (var a in root.GetProperty("accounts").EnumerateArray())
                    Accounts[a.GetProperty("email").GetString()!] = (a.GetProperty("name").GetString()!, a.GetProperty("password").GetString()!);
                foreach (var w in root.GetProperty("workflows").EnumerateArray())
                    Workflows.Add(new Workflow { Id = w.GetProperty("id").GetString()!, Name = w.GetProperty("name").GetString()!, Kind = w.GetProperty("kind").GetString()!, ApiKey = w.GetProperty("apiKey").GetString()! });
                AccountKey = root.GetProperty("accountKey").GetString()!;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath.TrimEnd('/');
                string origin = "http://" + req.Url.Authority;
                var ms = new MemoryStream();
                req.InputStream.CopyTo(ms);
                byte[] raw = ms.ToArray();
                string[] seg = path.Split('/');

                if (req.HttpMethod == "GET" && path.StartsWith("/files/"))
                {
                    (byte[] Bytes, string Type) file;
                    bool found;
                    lock (Gate) found = Files.TryGetValue(path, out file);
                    if (!found) { Send(res, 404, new { error = "File not found" }); return; }
                    res.ContentType = file.Type;
                    res.ContentLength64 = file.Bytes.Length;
                    res.OutputStream.Write(file.Bytes, 0, file.Bytes.Length);
                    res.Close();
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/api/files/upload")
                {
                    if (SessionEmail(req) == null) { Send(res, 401, new { error = "Unauthorized" }); return; }
                    var parts = ParseMultipart(raw, req.ContentType ?? "");
                    if (!parts.TryGetValue("file", out var part) || part.FileName == null) { Send(res, 400, new { error = "file is required" }); return; }
                    Send(res, 200, new { url = origin + Store(Path.GetFileName(part.FileName), part.Data, part.Type) });
                    return;
                }

                JsonElement body = default;
                if (req.HttpMethod == "POST")
                {
                    try { body = JsonDocument.Parse(raw).RootElement; }
                    catch { Send(res, 400, new { message = "Invalid JSON body", error = "Invalid JSON body" }); return; }
                }

                switch (req.HttpMethod + " " + path)
                {
                    case "POST /api/auth/sign-up/email":
                    {
                        string? name = Str(body, "name"), email = Str(body, "email"), password = Str(body, "password");
                        if (name == null || email == null || password == null) { Send(res, 400, new { message = "Name, email and password are required" }); return; }
                        lock (Gate)
                        {
                            if (Accounts.ContainsKey(email)) { Send(res, 422, new { message = "User already exists" }); return; }
                            Accounts[email] = (name, password);
                        }
                        Send(res, 200, new { user = new { name, email } });
                        return;
                    }
                    case "POST /api/auth/sign-in/email":
                    {
                        string? email = Str(body, "email"), password = Str(body, "password");
                        if (email == null || password == null) { Send(res, 400, new { message = "Email and password are required" }); return; }
                        (string Name, string Password) account;
                        lock (Gate)
                            if (!Accounts.TryGetValue(email, out account) || account.Password != password) { Send(res, 401, new { message = "Invalid email or password" }); return; }
                        string token = Guid.NewGuid().ToString("N");
                        lock (Gate) Sessions[token] = email;
                        res.AppendHeader("Set-Cookie", $"session_token={token}; Path=/; HttpOnly");
                        Send(res, 200, new { user = new { name = account.Name, email } });
                        return;
                    }
                    case "POST /api/auth/forget-password":
                        if (Str(body, "email") == null || Str(body, "redirectTo") == null) { Send(res, 400, new { message = "Email and redirectTo are required" }); return; }
                        lock (Gate) PasswordResets.Add(body.GetRawText());
                        Send(res, 200, new { status = true });
                        return;
                    case "POST /api/waitlist":
                        if (Str(body, "name") == null || Str(body, "email") == null) { Send(res, 400, new { message = "Name and email are required" }); return; }
                        lock (Gate) Waitlist.Add(body.GetRawText());
                        Send(res, 200, new { success = true });
                        return;
                }

                Workflow? wf = seg.Length == 5 && seg[1] == "api" && seg[2] == "workflows" ? Workflows.FirstOrDefault(w => w.Id == seg[3]) : null;
                if (req.HttpMethod == "POST" && wf != null && seg[4] == "execute")
                {
                    string key = req.Headers["X-API-Key"] ?? "";
                    if (key != wf.ApiKey && key != AccountKey) { Send(res, 401, new { error = "Invalid API key" }); return; }
                    Send(res, 200, Execute(wf, body, origin));
                    return;
                }

                if (req.HttpMethod == "GET" && (path == "/api/workflows/deployed" || path == "/api/users/me/api-keys" || (wf != null && seg[4] == "deploy")))
                {
                    if (SessionEmail(req) == null) { Send(res, 401, new { message = "Unauthorized" }); return; }
                    if (path == "/api/workflows/deployed")
                        Send(res, 200, new { workflows = Workflows.Select(w => new { id = w.Id, name = w.Name }) });
                    else if (path == "/api/users/me/api-keys")
                        Send(res, 200, new { keys = new[] { new { key = AccountKey } } });
                    else
                        Send(res, 200, new { apiKey = wf!.ApiKey });
                    return;
                }

                Send(res, 404, new { error = "Not found" });
            }
            catch (Exception ex)
            {
                try { Send(res, 500, new { error = ex.Message }); } catch { }
            }
        }

        // ── execute: every answer is computed from the body ─────────────────────
        private static object Execute(Workflow wf, JsonElement body, string origin)
        {
            string prompt = Str(body, "input") ?? Str(body, "request") ?? "";
            string? viewport = Str(body, "viewport");
            var fileUrls = new List<string>();
            if (body.TryGetProperty("files", out var files))
            {
                foreach (var f in files.ValueKind == JsonValueKind.Array ? files.EnumerateArray().ToArray() : new[] { files })
                    fileUrls.Add((f.ValueKind == JsonValueKind.Object ? Str(f, "url") : f.ValueKind == JsonValueKind.String ? f.GetString() : null) ?? "");
            }
            string said = $"{wf.Name} got \"{prompt}\" with {fileUrls.Count} file(s) and {(viewport != null ? "a viewport image" : "no viewport")}.";

            if (wf.Kind == "solver")
                return Solve(body, prompt);

            if (wf.Kind == "model")
            {
                var n = Numbers(prompt);
                double w = n.Count > 0 ? n[0] : 1, d = n.Count > 1 ? n[1] : w, h = n.Count > 2 ? n[2] : d;
                var obj = new StringBuilder("o box\n");
                for (int i = 0; i < 8; i++)
                    obj.Append(FormattableString.Invariant($"v {(i & 1) * w} {(i >> 1 & 1) * d} {(i >> 2 & 1) * h}\n"));
                obj.Append("f 1 3 4 2\nf 5 6 8 7\nf 1 2 6 5\nf 3 7 8 4\nf 1 5 7 3\nf 2 4 8 6\n");
                string url = origin + Store("box.obj", Encoding.ASCII.GetBytes(obj.ToString()), "model/obj");
                return new { text = said + FormattableString.Invariant($" The model is a box of {w} x {d} x {h}."), model = url };
            }

            // The image comes from the viewport or the first attached image, else it is drawn from the prompt.
            Bitmap? source = new[] { viewport }.Concat(fileUrls).Select(LoadImage).FirstOrDefault(b => b != null);
            string how = source != null ? "the input image inverted" : "a picture of the prompt";
            using var picture = source != null ? Invert(source) : DrawPrompt(prompt);
            if (wf.Kind == "video")
                return new { text = $"{said} The video turns {how}.", video = origin + Store("turntable.avi", Avi(picture), "video/x-msvideo") };
            var png = new MemoryStream();
            picture.Save(png, ImageFormat.Png);
            return new { text = $"{said} The image is {how}.", image = origin + Store("result.png", png.ToArray(), "image/png") };
        }

        /// <summary>Moves each parameter to the value the request names ("Width 7") or halfway toward the middle
        /// of its range, clamped; done once step reaches total_steps.</summary>
        private static object Solve(JsonElement body, string request)
        {
            var suggestion = new Dictionary<string, double>();
            if (body.TryGetProperty("parameters", out var ps) && ps.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in ps.EnumerateArray())
                {
                    string name = Str(p, "name") ?? "";
                    double value = Num(p, "value"), min = Num(p, "min"), max = Num(p, "max");
                    var asked = Regex.Match(request, Regex.Escape(name) + @"\s*(?:=|:|to)?\s*(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
                    double target = asked.Success && name.Length > 0
                        ? double.Parse(asked.Groups[1].Value, CultureInfo.InvariantCulture)
                        : value + ((min + max) / 2 - value) / 2;
                    target = Math.Max(min, Math.Min(max, target));
                    if (p.TryGetProperty("decimals", out var dec) && dec.ValueKind == JsonValueKind.Number)
                        target = Math.Round(target, Math.Max(0, Math.Min(15, dec.GetInt32())));
                    suggestion[name] = target;
                }
            }
            int step = body.TryGetProperty("step", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 1;
            int total = body.TryGetProperty("total_steps", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : 1;
            return new { parameters = suggestion, done = step >= total };
        }

        // ── helpers ─────────────────────────────────────────────────────────────
        private static void Send(HttpListenerResponse res, int status, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            res.StatusCode = status;
            res.ContentType = "application/json";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private static string? Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

        private static double Num(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        private static List<double> Numbers(string text) =>
            Regex.Matches(text, @"\d+(?:\.\d+)?").Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();

        private static string? SessionEmail(HttpListenerRequest req)
        {
            foreach (var pair in (req.Headers["Cookie"] ?? "").Split(';'))
            {
                var kv = pair.Trim().Split(new[] { '=' }, 2);
                lock (Gate)
                    if (kv.Length == 2 && kv[0] == "session_token" && Sessions.TryGetValue(kv[1], out var email))
                        return email;
            }
            return null;
        }

        private static string Store(string name, byte[] bytes, string type)
        {
            string path = $"/files/{Guid.NewGuid():N}/{Uri.EscapeDataString(name)}";
            lock (Gate) Files[path] = (bytes, type);
            return path;
        }

        private static Dictionary<string, (string? FileName, string Type, byte[] Data)> ParseMultipart(byte[] raw, string contentType)
        {
            // Latin-1 maps bytes to chars one to one, so the parts can be cut as text and turned back into bytes.
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            var parts = new Dictionary<string, (string?, string, byte[])>();
            var boundary = Regex.Match(contentType, @"boundary=""?([^"";]+)");
            if (!boundary.Success) return parts;
            foreach (var section in latin1.GetString(raw).Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int split = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                string head = section.Substring(0, split), data = section.Substring(split + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                var file = Regex.Match(head, @"filename=""?([^"";\r\n]+)");
                var type = Regex.Match(head, @"Content-Type:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
                parts[Regex.Match(head, @"\bname=""?([^"";\r\n]+)").Groups[1].Value] =
                    (file.Success ? file.Groups[1].Value : null, type.Success ? type.Groups[1].Value.Trim() : "application/octet-stream", latin1.GetBytes(data));
            }
            return parts;
        }

        private static Bitmap? LoadImage(string? src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            try
            {
                byte[]? bytes = null;
                if (src!.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    bytes = Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1));
                else
                    lock (Gate)
                        if (Files.TryGetValue(new Uri(src).AbsolutePath, out var f)) bytes = f.Bytes;
                if (bytes == null)
                    using (var web = new WebClient()) bytes = web.DownloadData(src);
                using var image = Image.FromStream(new MemoryStream(bytes));
                return new Bitmap(image);
            }
            catch { return null; }
        }

        private static Bitmap Invert(Bitmap source)
        {
            var bmp = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
            source.Dispose();
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var px = new byte[data.Stride * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
            for (int i = 0; i < px.Length; i += 4) { px[i] ^= 255; px[i + 1] ^= 255; px[i + 2] ^= 255; }
            System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
            bmp.UnlockBits(data);
            return bmp;
        }

        private static Bitmap DrawPrompt(string prompt)
        {
            var bmp = new Bitmap(512, 512);
            int hash = prompt.Aggregate(17, (h, c) => h * 31 + c);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(255, hash & 127, (hash >> 8) & 127, (hash >> 16) & 127));
            using var font = new Font(FontFamily.GenericSansSerif, 28);
            g.DrawString(prompt, font, Brushes.White, new RectangleF(24, 24, 464, 464));
            return bmp;
        }

        /// <summary>An uncompressed AVI of the picture turning once around its centre (16 frames, 160x120).</summary>
        private static byte[] Avi(Bitmap picture)
        {
            const int w = 160, h = 120, frames = 16, size = w * h * 3;
            var ms = new MemoryStream();
            var o = new BinaryWriter(ms);
            void Tag(string s) => o.Write(Encoding.ASCII.GetBytes(s));
            void Ints(params int[] v) { foreach (var x in v) o.Write(x); }
            Tag("RIFF"); Ints(4 + 12 + 64 + 12 + 64 + 48 + 12 + frames * (8 + size) + 8 + frames * 16); Tag("AVI ");
            Tag("LIST"); Ints(4 + 64 + 12 + 64 + 48); Tag("hdrl");
            Tag("avih"); Ints(56, 125000, size * 8, 0, 0x10, frames, 0, 1, size, w, h, 0, 0, 0, 0);
            Tag("LIST"); Ints(4 + 64 + 48); Tag("strl");
            Tag("strh"); Ints(56); Tag("vids"); Tag("DIB "); Ints(0, 0, 0, 1, 8, 0, frames, size, -1, 0); o.Write((short)0); o.Write((short)0); o.Write((short)w); o.Write((short)h);
            Tag("strf"); Ints(40, 40, w, h); o.Write((short)1); o.Write((short)24); Ints(0, size, 0, 0, 0, 0);
            Tag("LIST"); Ints(4 + frames * (8 + size)); Tag("movi");
            using var frame = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            for (int i = 0; i < frames; i++)
            {
                using (var g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.Black);
                    g.TranslateTransform(w / 2f, h / 2f);
                    g.RotateTransform(i * 360f / frames);
                    g.DrawImage(picture, -w / 3f, -h / 3f, w * 2 / 3f, h * 2 / 3f);
                }
                frame.RotateFlip(RotateFlipType.RotateNoneFlipY); // DIB rows run bottom-up
                var data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var px = new byte[size];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, size);
                frame.UnlockBits(data);
                Tag("00db"); Ints(size); o.Write(px);
            }
            Tag("idx1"); Ints(frames * 16);
            for (int i = 0; i < frames; i++) { Tag("00db"); Ints(0x10, 4 + i * (8 + size), size); }
            o.Flush();
            return ms.ToArray();
        }
    }
}
