// Stand-in for the Pollinations, Gemini, OpenAI, Stability and Grok (xAI) image APIs, which can't be
// reached here. It serves {BaseUrl}/{original host}{original path and query} on 127.0.0.1 and answers
// with pictures drawn from each request's own prompt (colour words and word hashes), never canned ones.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace StandIn
{
    public class ImageService : IDisposable
    {
        // Colour words (figure/hair/background) and skin words, as "word R G B".
        private static readonly Dictionary<string, SKColor> Colours = Table("red 200 40 40,crimson 160 20 50,orange 235 130 30,yellow 240 220 60,"
            + "gold 212 175 55,blonde 232 205 125,blond 232 205 125,green 50 150 60,teal 30 128 128,blue 40 80 200,navy 20 30 90,purple 120 50 160,"
            + "violet 150 90 210,pink 240 150 180,brown 110 70 35,auburn 140 50 30,ginger 200 90 40,black 20 20 22,white 240 240 240,gray 128 128 128,"
            + "grey 128 128 128,silver 192 192 200");
        private static readonly Dictionary<string, SKColor> Skins = Table("pale 245 225 210,fair 240 210 185,tan 205 160 115,olive 190 150 100,dark 105 70 48");
        // Plain JSON like the real services send (no \u002B escapes inside base64 strings).
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly string apiKey;
        private readonly HttpListener listener = new HttpListener();

        public string BaseUrl { get; }
        public List<string> Requests { get; } = new List<string>();

        public ImageService(string apiKey, int port = 0)
        {
            this.apiKey = apiKey;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Task.Run(Loop);
        }

        public void Dispose() { try { listener.Close(); } catch (ObjectDisposedException) { } }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    try { Route(ctx); }
                    catch (Exception e) { try { Send(ctx, 500, new { error = "Stand-in failure: " + e.Message }); } catch (Exception) { } }
                });
            }
        }

        private void Route(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string raw = req.RawUrl ?? "/";
            lock (Requests) { Requests.Add(req.HttpMethod + " " + raw); }
            string path = raw.Split('?')[0];
            string host = path.TrimStart('/').Split('/')[0];
            string rest = path.Substring(Math.Min(path.Length, host.Length + 1));
            bool get = req.HttpMethod == "GET", post = req.HttpMethod == "POST";
            var q = req.QueryString;
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();

            if (host == "image.pollinations.ai" && get && (rest == "/prompt" || rest.StartsWith("/prompt/")))
            {
                string prompt = rest.Length > 8 ? Uri.UnescapeDataString(rest.Substring(8)).Trim() : "";
                string model = q["model"] ?? "flux";
                if (model != "flux" && model != "turbo") { Send(ctx, 404, new { error = "Model not found: " + model }); return; }
                if (prompt == "") { Send(ctx, 400, new { error = "Bad request", message = "Prompt must not be empty" }); return; }
                Write(ctx, 200, "image/jpeg", Render(prompt, model + (q["seed"] ?? ""), Dim(q["width"], 1024), Dim(q["height"], 1024), SKEncodedImageFormat.Jpeg));
                return;
            }
            if (host == "generativelanguage.googleapis.com")
            {
                string key = q["key"] ?? req.Headers["x-goog-api-key"];
                if (string.IsNullOrEmpty(key) || key != apiKey) { Send(ctx, 400, new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } }); return; }
                if (get && rest == "/v1beta/models")
                {
                    Send(ctx, 200, new { models = new[] { "gemini-2.5-flash-image", "gemini-2.0-flash-preview-image-generation", "gemini-2.5-flash" }
                        .Select(n => new { name = "models/" + n, displayName = n, supportedGenerationMethods = new[] { "generateContent" } }) });
                    return;
                }
                // Any model named in the path gets an image here, including the text model
                // gemini-2.5-flash from the list above; the real service answers a text-only model
                // with text and no inlineData part.
                if (post && rest.StartsWith("/v1beta/models/") && rest.EndsWith(":generateContent"))
                {
                    JsonElement doc = ParseJson(body), cs = default;
                    bool ok = doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("contents", out cs) && cs.ValueKind == JsonValueKind.Array;
                    var texts = ok ? cs.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object && c.TryGetProperty("parts", out var ps) && ps.ValueKind == JsonValueKind.Array)
                        .SelectMany(c => c.GetProperty("parts").EnumerateArray()).Select(p => Str(p, "text")) : Enumerable.Empty<string>();
                    string prompt = string.Join(" ", texts.Where(t => t != null)).Trim();
                    if (prompt == "") { Send(ctx, 400, new { error = new { code = 400, message = "contents: a text prompt is required", status = "INVALID_ARGUMENT" } }); return; }
                    string b64 = Convert.ToBase64String(Render(prompt, "", 1024, 1024, SKEncodedImageFormat.Png));
                    var parts = new object[] { new { text = "Here is the portrait." }, new { inlineData = new { mimeType = "image/png", data = b64 } } };
                    Send(ctx, 200, new { candidates = new[] { new { content = new { role = "model", parts }, finishReason = "STOP" } } });
                    return;
                }
            }
            if (host == "api.openai.com" || host == "api.x.ai")
            {
                bool xai = host == "api.x.ai";
                string key = Bearer(req);
                if (string.IsNullOrEmpty(key) || key != apiKey)
                {
                    string shown = key == null ? "(none)" : key.Substring(0, Math.Min(3, key.Length)) + "***";
                    if (xai) { Send(ctx, 400, new { code = "Client specified an invalid argument", error = "Incorrect API key provided: " + shown + ". You can obtain an API key from https://console.x.ai." }); }
                    else { Send(ctx, 401, new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } }); }
                    return;
                }
                if (get && rest == "/v1/models")
                {
                    Send(ctx, 200, new { @object = "list", data = (xai ? new[] { "grok-2-image", "grok-2-image-1212", "grok-3" } : new[] { "dall-e-2", "dall-e-3", "gpt-image-1" }).Select(id => new { id, @object = "model", created = 1700000000, owned_by = xai ? "xai" : "system" }) });
                    return;
                }
                if (post && rest == "/v1/images/generations")
                {
                    JsonElement doc = ParseJson(body);
                    string prompt = (Str(doc, "prompt") ?? "").Trim();
                    if (prompt == "" && xai) { Send(ctx, 400, new { code = "Client specified an invalid argument", error = "prompt must not be empty" }); return; }
                    if (prompt == "") { Send(ctx, 400, new { error = new { message = "Missing or empty 'prompt'.", type = "invalid_request_error", param = "prompt", code = (string)null } }); return; }
                    // Any WxH is accepted, with each side clamped by Dim to 16–2048, while the
                    // real OpenAI endpoint answers 400 for a size the model doesn't support.
                    string[] size = (Str(doc, "size") ?? "").Split('x');
                    int w = size.Length == 2 ? Dim(size[0], 1024) : 1024, h = size.Length == 2 ? Dim(size[1], 1024) : (xai ? 768 : 1024);
                    var fmt = xai ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
                    // Always exactly one image, as b64_json, whatever n or response_format ask
                    // for; for the dall-e models the real endpoint gives a URL unless
                    // response_format asks for b64_json.
                    var data = new[] { new { b64_json = Convert.ToBase64String(Render(prompt, "", w, h, fmt)), revised_prompt = prompt } };
                    Send(ctx, 200, new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data });
                    return;
                }
            }
            if (host == "api.stability.ai")
            {
                string key = Bearer(req);
                if (string.IsNullOrEmpty(key) || key != apiKey) { Send(ctx, 401, new { name = "unauthorized", errors = new[] { "Incorrect API key provided" } }); return; }
                // A fixed 42.5 credits, whatever the account.
                if (get && rest == "/v1/user/balance") { Send(ctx, 200, new { credits = 42.5 }); return; }
                if (post && rest.StartsWith("/v2beta/stable-image/generate/"))
                {
                    var f = Multipart(req.ContentType, body);
                    string prompt = f.GetValueOrDefault("prompt", "").Trim();
                    if (prompt == "") { Send(ctx, 400, new { name = "bad_request", errors = new[] { "prompt: cannot be empty" } }); return; }
                    string of = f.GetValueOrDefault("output_format", "png");
                    if (of != "jpeg" && of != "png") { Send(ctx, 400, new { name = "bad_request", errors = new[] { "output_format: unsupported value '" + of + "'" } }); return; }
                    var fmt = of == "jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
                    Write(ctx, 200, "image/" + of, Render(prompt, f.GetValueOrDefault("style_preset", ""), Dim(f.GetValueOrDefault("width"), 1024), Dim(f.GetValueOrDefault("height"), 1024), fmt));
                    return;
                }
            }
            Send(ctx, 404, new { error = "Not found: " + req.HttpMethod + " " + path });
        }

        private static string Bearer(HttpListenerRequest req) =>
            (req.Headers["Authorization"] ?? "").StartsWith("Bearer ") ? req.Headers["Authorization"].Substring(7).Trim() : null;

        private static int Dim(string s, int def) => int.TryParse(s, out int v) ? Math.Clamp(v, 16, 2048) : def;

        private static JsonElement ParseJson(byte[] body)
        {
            try { return JsonDocument.Parse(body).RootElement; } catch (JsonException) { return default; }
        }

        private static string Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static Dictionary<string, string> Multipart(string contentType, byte[] body)
        {
            var fields = new Dictionary<string, string>();
            var m = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!m.Success) return fields;
            string text = Encoding.Latin1.GetString(body);
            foreach (string part in text.Split("--" + m.Groups[1].Value))
            {
                int split = part.IndexOf("\r\n\r\n");
                var name = Regex.Match(split < 0 ? "" : part.Substring(0, split), @"\bname=""?([^"";\r\n]*)""?");
                if (!name.Success) continue;
                string value = part.Substring(split + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                fields[name.Groups[1].Value] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
            }
            return fields;
        }

        private static void Send(HttpListenerContext ctx, int code, object body) =>
            Write(ctx, code, "application/json", JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions));

        private static void Write(HttpListenerContext ctx, int code, string type, byte[] data)
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private static Dictionary<string, SKColor> Table(string t) => t.Split(',').Select(e => e.Split(' '))
            .ToDictionary(e => e[0], e => new SKColor(byte.Parse(e[1]), byte.Parse(e[2]), byte.Parse(e[3])));

        private static uint Hash(string s) => s.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619);

        private static SKColor HashColour(uint h) => new SKColor((byte)h, (byte)(h >> 8), (byte)(h >> 16));

        // Draws a head-and-shoulders figure coloured by the prompt's colour words over word-seeded circles and bands.
        private static byte[] Render(string prompt, string seed, int w, int h, SKEncodedImageFormat fmt)
        {
            string[] words = Regex.Split(prompt.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(x => x != "").ToArray();
            var found = words.Where(Colours.ContainsKey).ToList();
            string hairWord = words.Where((x, i) => Colours.ContainsKey(x) && i + 1 < words.Length && words[i + 1].StartsWith("hair")).FirstOrDefault()
                ?? found.FirstOrDefault(x => "blonde blond brown auburn ginger black gray grey silver white red".Split(' ').Contains(x));
            found.Remove(hairWord ?? "");
            uint all = Hash(seed + "|" + prompt);
            SKColor skin = words.Where(Skins.ContainsKey).Select(x => Skins[x]).DefaultIfEmpty(Skins.Values.ElementAt((int)(all % Skins.Count))).First();
            SKColor hair = hairWord != null ? Colours[hairWord] : HashColour(all >> 7);
            SKColor clothes = found.Count > 0 ? Colours[found[0]] : HashColour(all);
            SKColor bg = found.Count > 1 ? Colours[found[1]] : HashColour(all >> 13);
            using var bmp = new SKBitmap(w, h);
            using (var cv = new SKCanvas(bmp))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                cv.Clear(new SKColor((byte)(bg.Red / 2), (byte)(bg.Green / 2), (byte)(bg.Blue / 2)));
                for (int i = 0; i < words.Length && i < 32; i++)
                {
                    uint hv = Hash(seed + ":" + words[i] + ":" + i);
                    SKColor c = found.Count > 0 && (hv & 4) == 0 ? Colours[found[(int)(hv % found.Count)]] : HashColour(hv >> 3);
                    paint.Color = c.WithAlpha((byte)(60 + hv % 90));
                    if ((hv & 3) == 0) { cv.DrawRect(0, (hv >> 8) % h, w, h / 40f + (hv >> 20) % (h / 12 + 1), paint); }
                    else { cv.DrawCircle((hv >> 4) % w, (hv >> 12) % h, w / 40f + (hv >> 20) % (w / 6 + 1), paint); }
                }
                float cx = w / 2f + ((int)(all % 41) - 20) * w / 1000f, headY = h * (0.40f + (all >> 9) % 5 / 100f);
                paint.Color = clothes;
                cv.DrawOval(new SKRect(w * 0.1f, h * 0.74f, w * 0.9f, h * 1.3f), paint);
                paint.Color = skin;
                cv.DrawRect(cx - w * 0.06f, headY + h * 0.1f, w * 0.12f, h * 0.26f, paint);
                paint.Color = hair;
                cv.DrawOval(cx, headY - h * 0.04f, w * 0.19f, h * 0.21f, paint);
                paint.Color = skin;
                cv.DrawOval(cx, headY + h * 0.01f, w * 0.155f, h * 0.19f, paint);
                paint.Color = new SKColor(30, 25, 25);
                cv.DrawCircle(cx - w * 0.055f, headY, w * 0.014f, paint);
                cv.DrawCircle(cx + w * 0.055f, headY, w * 0.014f, paint);
                cv.DrawRect(cx - w * 0.04f, headY + h * 0.1f, w * 0.08f, h * 0.01f, paint);
            }
            using var img = SKImage.FromBitmap(bmp);
            using var encoded = img.Encode(fmt, 90);
            return encoded?.ToArray();
        }
    }
}
