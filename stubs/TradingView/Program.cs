// Stand-in for TradingView Desktop, which can't run here. The real app is an Electron program that, started
// with --remote-debugging-port, answers the Chrome DevTools protocol. This one, started so, serves
// /json/version, /json/list and one chart page's WebSocket on the given address and port, and evaluates each
// Runtime.evaluate expression with Jint in page.js, whose window.TradingViewApi shows one chart read from a
// JSON file (TRADINGVIEW_CHART, else chart.json beside this program). Without the port it just runs.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Jint;
using Jint.Native;

string? Option(string name) =>
    args.Where(a => a.StartsWith(name + "=")).Select(a => a[(name.Length + 1)..]).FirstOrDefault();

var port = Option("--remote-debugging-port");
if (port is null) { await Task.Delay(Timeout.Infinite); return; }
var address = Option("--remote-debugging-address") ?? "127.0.0.1";
var chartFile = Environment.GetEnvironmentVariable("TRADINGVIEW_CHART") is { Length: > 0 } file ? file : Path.Combine(AppContext.BaseDirectory, "chart.json");
var chart = File.ReadAllText(chartFile);
var layout = JsonDocument.Parse(chart).RootElement.GetProperty("layout").GetString();
var engine = new Engine();
engine.SetValue("chartFile", chart);
engine.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "page.js")));

var socketUrl = $"ws://{address}:{port}/devtools/page/chart1";
var version = JsonSerializer.Serialize(new Dictionary<string, string> {
    ["Browser"] = "TradingView/2.0 (stand-in)", ["Protocol-Version"] = "1.3",
    ["User-Agent"] = "Mozilla/5.0 TradingView/2.0 (stand-in)", ["webSocketDebuggerUrl"] = $"ws://{address}:{port}/devtools/browser/stand-in" });
var list = JsonSerializer.Serialize(new[] { new {
    id = "chart1", type = "page", title = "TradingView", url = $"https://www.tradingview.com/chart/{layout}/", webSocketDebuggerUrl = socketUrl } });

var listener = new HttpListener();
listener.Prefixes.Add($"http://{address}:{port}/");
listener.Start();
Console.WriteLine($"TradingView stand-in: DevTools on http://{address}:{port}, chart {chartFile}");
while (true) {
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

async Task Serve(HttpListenerContext context) {
    try {
        if (context.Request.IsWebSocketRequest) {
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            while (await Receive(socket) is { } request) {
                var reply = new Dictionary<string, object?> { ["id"] = request.GetProperty("id").GetInt32() };
                // Only Runtime.evaluate is answered, and its params other than expression are
                // ignored: values always come back by value with promises awaited. Real Chrome
                // DevTools honours returnByValue and awaitPromise and otherwise returns a remote
                // object reference.
                if (request.GetProperty("method").GetString() == "Runtime.evaluate")
                    reply["result"] = Evaluate(request.GetProperty("params").GetProperty("expression").GetString()!);
                else reply["error"] = new { code = -32601, message = "'" + request.GetProperty("method") + "' wasn't found" };
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, default);
            }
            return;
        }
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        var body = path == "/json/version" ? version : path is "/json" or "/json/list" ? list : null;
        context.Response.StatusCode = body is null ? 404 : 200;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body ?? "{}");
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    } catch (Exception error) when (error is WebSocketException or HttpListenerException or IOException) { }
}

async Task<JsonElement?> Receive(WebSocket socket) {
    using var message = new MemoryStream();
    var buffer = new byte[16384];
    ValueWebSocketReceiveResult part;
    do {
        part = await socket.ReceiveAsync(buffer.AsMemory(), default);
        if (part.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, part.Count);
    } while (!part.EndOfMessage);
    return JsonDocument.Parse(message.ToArray()).RootElement;
}

// Runtime.evaluate with returnByValue and awaitPromise: the value as JSON, or exceptionDetails.
object Evaluate(string expression) {
    lock (engine) {
        try {
            var value = engine.Evaluate(expression).UnwrapIfPromise();
            engine.SetValue("__result", value);
            var json = value.IsUndefined() ? null : engine.Evaluate("JSON.stringify(__result)").AsString();
            return json is null ? new { result = new { type = "undefined" } }
                : new { result = new { type = value.Type.ToString().ToLowerInvariant(), value = JsonDocument.Parse(json).RootElement } };
        } catch (Exception error) {
            var description = "Error: " + error.Message;
            return new { result = new { type = "object", subtype = "error", description },
                exceptionDetails = new { exceptionId = 1, text = "Uncaught", exception = new { type = "object", subtype = "error", description } } };
        }
    }
}
