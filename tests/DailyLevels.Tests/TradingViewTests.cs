using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PrineVik.DailyLevels;
using TradingViewDebug;

namespace DailyLevels.Tests;

/// <summary>The connection, the DevTools client and the worker, against the TradingView stand-in.</summary>
public sealed class TradingViewTests : IClassFixture<TradingViewTests.StandIn> {
    /// <summary>Closes the stand-in the tests started, once they are done.</summary>
    public sealed class StandIn : IDisposable {
        public void Dispose() {
            using var host = new WindowsHost();
            foreach (var running in host.FindRunning(Application)) running.Kill();
        }
    }

    /// <summary>
    /// Also written to DAILY_LEVELS_PORT for Worker.Port.
    /// </summary>
    private const int Port = 9333;
    /// <summary>
    /// Static, so every test in the class shares the same folder for the chart file and the
    /// records.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "daily-levels-" + Guid.NewGuid().ToString("N"));
    // The stand-in's build, beside this one: stubs/TradingView/bin/<configuration>/net10.0/TradingView.
    private static readonly string Application = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "stubs", "TradingView", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "TradingView"));
    /// <summary>
    /// Every kind, in the order the snapshot's enabled_types must echo back.
    /// </summary>
    private static readonly string[] AllKinds = ["prior_high", "prior_low", "prior_close", "prior_mid", "premarket_high", "premarket_low"];

    // Two days of 30-minute bars in US Eastern summer time, where a UTC split would put the sessions apart
    // wrongly: the 20:00 bar is already the next day in UTC.
    internal static readonly double[][] Bars = [
        Bar("2026-07-14T09:30-04:00", 10, 12, 9, 11), Bar("2026-07-14T15:30-04:00", 11, 13, 10, 12),
        Bar("2026-07-14T20:00-04:00", 12, 30, 1, 12), Bar("2026-07-15T04:00-04:00", 12, 14, 11.5, 13),
        Bar("2026-07-15T09:00-04:00", 13, 13.5, 12.5, 13), Bar("2026-07-15T09:30-04:00", 13, 40, 2, 13)];

    static TradingViewTests() {
        Environment.SetEnvironmentVariable("DAILY_LEVELS_PORT", Port.ToString());
        Directory.CreateDirectory(Folder);
        var chart = Path.Combine(Folder, "chart.json");
        // The layout tEsT becomes the scope tEsT:0 for chart index 0.
        File.WriteAllText(chart, JsonSerializer.Serialize(new { layout = "tEsT", symbol = "TEST:LEVELS", resolution = "30", bars = Bars }));
        Environment.SetEnvironmentVariable("TRADINGVIEW_CHART", chart);
    }

    public TradingViewTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

    /// <summary>
    /// Bars in Worker's layout [time, open, high, low, close, volume]. The offset in the string
    /// fixes the instant, and the volume is always 1000.
    /// </summary>
    internal static double[] Bar(string eastern, double open, double high, double low, double close) =>
        [DateTimeOffset.Parse(eastern).ToUnixTimeSeconds(), open, high, low, close, 1000];

    [Fact]
    public async Task Probe_tells_a_free_port_TradingView_and_another_program_apart() {
        using var host = new WindowsHost();
        // A port taken from the OS and released at once is free for the first probe. It is then
        // reused for a plain HTTP server whose body claims to be Chrome, which Probe must report
        // as Other.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); var freePort = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Assert.Equal(EndpointState.Unavailable, await host.Probe(freePort));

        await Connected();
        Assert.Equal(EndpointState.TradingView, await host.Probe(Port));

        using var other = new HttpListener();
        other.Prefixes.Add($"http://127.0.0.1:{freePort}/");
        other.Start();
        // Answers exactly one request; awaiting this task afterwards makes sure the reply went
        // out.
        var answer = Task.Run(async () => {
            var context = await other.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes("{\"Browser\":\"Chrome/120.0\"}");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        Assert.Equal(EndpointState.Other, await host.Probe(freePort));
        await answer;
    }

    [Fact]
    public async Task Launcher_restarts_a_TradingView_started_without_the_flags_into_a_connected_one() {
        using var host = new WindowsHost();
        // Kills any copy and then starts one without flags, so nothing listens on the port, and
        // records that process's id.
        foreach (var running in host.FindRunning(Application)) running.Kill();
        await Until(() => host.FindRunning(Application).Count == 0);
        host.Start(Application);
        await Until(() => host.FindRunning(Application).Count == 1);
        var plain = host.FindRunning(Application).Single().Id;
        Assert.Equal(EndpointState.Unavailable, await host.Probe(Port));

        await Launcher.Run(new() { Application = Application, Port = Port }, host, new LauncherClock());

        Assert.Equal(EndpointState.TradingView, await host.Probe(Port));
        // The flagless process must be gone: Launcher closed or killed it before starting the
        // connected copy.
        Assert.DoesNotContain(host.FindRunning(Application), process => process.Id == plain);
    }

    [Fact]
    public async Task The_DevTools_client_throws_the_pages_message_for_a_failing_expression() {
        await Connected();
        var page = (await DevTools.Targets(Port)).Single();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DevTools.Evaluate(page, "(async () => { throw new Error('no such study'); })()"));
        Assert.Contains("no such study", error.Message);
    }

    [Fact]
    public async Task Draw_puts_each_found_level_on_the_chart_and_the_snapshot_reports_the_draw() {
        await Fresh();
        var drawn = await Draw("dark", AllKinds);
        Assert.Equal("TEST:LEVELS", drawn.GetProperty("symbol").GetString());
        var levels = drawn.GetProperty("levels").EnumerateArray().ToArray();
        // Prices descend: premarket high 14, prior high 13, prior close 12, premarket low 11.5,
        // prior midpoint 11, prior low 9.
        Assert.Equal([14, 13, 12, 11.5, 11, 9], levels.Select(l => l.GetProperty("price").GetDouble()));
        Assert.Equal(["Premarket high", "Prior high"], levels.Take(2).Select(l => l.GetProperty("label").GetString()));
        // The colour and linestyle come from the catalog's dark entry for premarket_high.
        Assert.Equal(("#ff9800", 1), (levels[0].GetProperty("color").GetString(), levels[0].GetProperty("linestyle").GetInt32()));
        Assert.Equal(6, (await Page("return chart.getAllShapes().length;")).GetInt32());

        // Selects the second line by id so that the snapshot's selected_id can be checked.
        await Page($"chart.selection().set(['{levels[1].GetProperty("entity_id").GetString()}']); return 0;");
        var snapshot = await Snapshot();
        Assert.True(snapshot.GetProperty("connected").GetBoolean());
        // The scope joins the chart file's layout with chart index 0, and pane_id is that index
        // plus one.
        Assert.Equal(("tEsT:0", "TEST:LEVELS", 1), (snapshot.GetProperty("scope").GetString(),
            snapshot.GetProperty("symbol").GetString(), snapshot.GetProperty("pane").GetProperty("pane_id").GetInt32()));
        Assert.Equal(AllKinds, snapshot.GetProperty("enabled_types").EnumerateArray().Select(k => k.GetString()));
        Assert.Equal(6, snapshot.GetProperty("drawn_count").GetInt32());
        // drawn_at must lie within a minute of now.
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - snapshot.GetProperty("drawn_at").GetInt64(), 0, 60);
        Assert.Equal(levels.Select(l => l.GetProperty("entity_id").GetString()),
            snapshot.GetProperty("levels").EnumerateArray().Select(l => l.GetProperty("entity_id").GetString()));
        Assert.Equal(levels[1].GetProperty("entity_id").GetString(), snapshot.GetProperty("selected_id").GetString());
        Assert.Equal(("dark", true), (snapshot.GetProperty("drawing_theme").GetString(), snapshot.GetProperty("has_theme_sources").GetBoolean()));
        // Nothing was skipped, so availability is an empty object.
        Assert.Empty(snapshot.GetProperty("availability").EnumerateObject());
    }

    [Fact]
    public async Task Clear_removes_only_the_panels_own_drawings() {
        await Fresh();
        await Draw("dark", "prior_high", "prior_low");
        // One shape of the user's that the record doesn't know.
        await HandDrawn();
        var cleared = await Worker.Call("daily_levels", ["--clear"], null, "tEsT:0");
        Assert.Equal(2, cleared.GetProperty("removed").GetInt32());
        // Only the hand-drawn trend line is left.
        Assert.Equal(1, (await Page("return chart.getAllShapes().length;")).GetInt32());
        Assert.Empty((await Snapshot()).GetProperty("levels").EnumerateArray());
    }

    [Fact]
    public async Task Clear_all_removes_every_drawing_but_only_on_the_expected_chart() {
        await Fresh();
        await Draw("dark", "prior_high", "prior_low");
        await HandDrawn();
        var target = (await DevTools.Targets(Port)).Single().GetProperty("id").GetString()!;
        // Carries --clear as well, so Worker must pick the clear-all branch over the plain clear.
        string[] ClearAll(string scope) => ["--clear", "--clear-unowned", "--expected-clear-scope", scope, "--expected-clear-target", target];

        // A null scope skips Call's own scope check, so this refusal comes from the mismatched
        // confirmation, other:0 against tEsT:0; no shape may be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Worker.Call("daily_levels", ClearAll("other:0"), target, null));
        Assert.Equal(3, (await Page("return chart.getAllShapes().length;")).GetInt32());

        var cleared = await Worker.Call("daily_levels", ClearAll("tEsT:0"), target, "tEsT:0");
        // All three shapes go, the user's trend line included.
        Assert.Equal(3, cleared.GetProperty("removed").GetInt32());
        Assert.Equal(0, (await Page("return chart.getAllShapes().length;")).GetInt32());
    }

    [Fact]
    public async Task Restyling_recolours_the_drawn_lines_for_the_light_theme() {
        await Fresh();
        var id = (await Draw("dark", "prior_high")).GetProperty("levels")[0].GetProperty("entity_id").GetString();
        // #d32f2f is the catalog's light colour for prior_high.
        await Worker.Call("level_theme", ["--theme", "light", "--scope", "tEsT:0"], null, "tEsT:0");
        Assert.Equal("#d32f2f", (await Page($"return chart.getShapeById('{id}').getProperties().linecolor;")).GetString());
        var snapshot = await Snapshot();
        Assert.Equal("light", snapshot.GetProperty("drawing_theme").GetString());
        Assert.Equal("#d32f2f", snapshot.GetProperty("levels")[0].GetProperty("color").GetString());
    }

    [Fact]
    public void Levels_follow_the_Eastern_sessions_and_skip_what_the_chart_cannot_give() {
        // Traced in Levels: prior 13, 9, close 12 and midpoint 11; premarket 14 and 11.5.
        var (found, skipped) = Worker.Levels(Bars, "30", AllKinds);
        Assert.Equal(new Dictionary<string, double> { ["prior_high"] = 13, ["prior_low"] = 9, ["prior_close"] = 12,
            ["prior_mid"] = 11, ["premarket_high"] = 14, ["premarket_low"] = 11.5 }, found);
        Assert.Empty(skipped);

        // Daily bars: the second-to-last bar (high 8, low 3, close 6) is the prior session, and
        // premarket kinds are skipped.
        double[][] daily = [Bar("2026-07-13T00:00-04:00", 1, 5, 1, 4), Bar("2026-07-14T00:00-04:00", 4, 8, 3, 6), Bar("2026-07-15T00:00-04:00", 6, 9, 2, 7)];
        (found, skipped) = Worker.Levels(daily, "1D", AllKinds);
        Assert.Equal((8, 3, 6), (found["prior_high"], found["prior_low"], found["prior_close"]));
        Assert.Equal("Premarket levels need an intraday chart.", skipped["premarket_high"]);

        (found, skipped) = Worker.Levels(Bars.Skip(3).ToArray(), "30", AllKinds);
        // Without the 07-14 bars no earlier regular session exists, so all four prior kinds are
        // skipped and only the two premarket kinds are found.
        Assert.Equal("No previous session on the chart.", skipped["prior_close"]);
        Assert.Equal(2, found.Count);
        (_, skipped) = Worker.Levels(Bars.Take(2).ToArray(), "30", ["premarket_low"]);
        // With only the 07-14 bars, today is 07-14, and its 09:30 and 15:30 bars lie outside
        // premarket hours.
        Assert.Equal("No premarket bars today.", skipped["premarket_low"]);
    }

    // Starts the stand-in with its debugging port, the way the panel's Restart does, unless it already answers.
    private static async Task Connected() {
        using var host = new WindowsHost();
        if (await host.Probe(Port) != EndpointState.TradingView)
            await Launcher.Run(new() { Application = Application, Port = Port }, host, new LauncherClock());
    }

    private static async Task Until(Func<bool> done) {
        // Polls every 100 ms for about ten seconds, then returns whether or not done became true;
        // the asserts that follow catch a timeout.
        for (var wait = 0; wait < 100 && !done(); wait++) await Task.Delay(100);
    }

    private static async Task Fresh() {
        await Connected();
        await Page("chart.removeAllShapes(); return 0;");
    }

    private static Task<JsonElement> Draw(string theme, params string[] kinds) =>
        Worker.Call("daily_levels", ["--panel", "--theme", theme, "--level-types", .. kinds], null, "tEsT:0");

    private static Task<JsonElement> HandDrawn() =>
        Page("return chart.createShape({ time: 0, price: 5 }, { shape: 'trend_line' });");

    private static async Task<JsonElement> Page(string body) =>
        await DevTools.Evaluate((await DevTools.Targets(Port)).Single(),
            $"(async () => {{ const chart = window.TradingViewApi.activeChart(); {body} }})()");

    private static async Task<JsonElement> Snapshot() {
        using var stop = new CancellationTokenSource();
        JsonElement snapshot = default;
        // Observe ends only by cancellation, so the callback keeps the first snapshot and cancels,
        // and the cancellation exception is expected.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Worker.Observe(s => { snapshot = s; stop.Cancel(); }, stop.Token));
        return snapshot;
    }
}
