/*
 * Every public entry point first finds the chart page through DevTools.Targets and then reads its
 * state with one page script in Read. Observe turns that state into a snapshot object for the
 * panel, while Call runs one command and rewrites drawings.json. The scope key, which joins the
 * layout id from the page url with the active chart index, ties a chart to its record. Own keeps
 * only the recorded lines whose ids the chart still reports, so a line removed by hand drops out.
 * Levels does no I/O and is reached from Call's draw branch.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TradingViewDebug;

namespace PrineVik.DailyLevels;

/// <summary>
/// Reads the chart open in TradingView over its debugging endpoint, and draws, clears and restyles the
/// panel's daily levels on it. What each Draw put on a chart is kept per scope in drawings.json, so the
/// panel's own drawings are known after a restart.
/// </summary>
internal static class Worker {
    /// <summary>
    /// Read once, when Worker is first used; an unset or non-numeric DAILY_LEVELS_PORT gives 9222,
    /// and a later change to the variable has no effect.
    /// </summary>
    internal static readonly int Port =
        int.TryParse(Environment.GetEnvironmentVariable("DAILY_LEVELS_PORT"), out var port) ? port : 9222;

    /// <summary>
    /// The zone carries daylight saving, so summer bars convert at UTC-4 and winter bars at UTC-5.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    /// <summary>
    /// The catalog is read on first use and then shared; KindOf and Paint both go through it.
    /// </summary>
    private static readonly Lazy<Catalog> Kinds = new(Catalog.Read);
    /// <summary>
    /// Used for the records file, snapshots, command results and the arrays inlined into page
    /// scripts, so a page script reads fields such as l.entity_id; null members are left out, not
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Names = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Resolved on each use; Call creates the folder before it writes.
    /// </summary>
    private static string RecordPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DailyLevels", "drawings.json");

    /// <summary>One line a Draw put on the chart, with the colour it wears now.</summary>
    internal sealed record Line(string EntityId, string Kind, double Price, string Label, string Explanation, string Color, int Linestyle);

    /// <summary>The last Draw on one scope: when, the kinds asked for, the kinds skipped and why, and what it drew.</summary>
    internal sealed record Drawn(long DrawnAt, string[] EnabledTypes, Dictionary<string, string> Availability, string Theme, Line[] Lines);

    /// <summary>
    /// Scope is "layout:index". Bars is empty unless Read was asked for them, and any bar value
    /// that is not a JSON number becomes NaN.
    /// </summary>
    private sealed record Chart(JsonElement Target, string Scope, string Symbol, int Index, string Resolution,
        string[] Shapes, string[] Selected, double[][] Bars);

    // The start of every page script: the chart API, or null when the page has none.
    private const string Api = "const api = window.TradingViewApi; if (!api) return null; const chart = api.activeChart();";

    /// <summary>
    /// Reads the chart about once a second until cancelled and hands each snapshot to onSnapshot on the
    /// caller's context. Throws when the endpoint can't be reached.
    /// </summary>
    internal static async Task Observe(Action<JsonElement> onSnapshot, CancellationToken token) {
        while (true) {
            token.ThrowIfCancellationRequested();
            onSnapshot(await Snapshot(token));
            // Cancelling inside onSnapshot makes this Delay throw straight away, which is the only
            // way Observe ends; an error from Snapshot also ends it.
            await Task.Delay(1000, token);
        }
    }

    private static async Task<JsonElement> Snapshot(CancellationToken token) {
        // A null target id takes the first chart page. A missing page and a chart that is not
        // loaded yet give different messages.
        var target = await Page(null);
        // A snapshot needs shapes and selection but no prices, so the bars are not exported here.
        var chart = target is { } page ? await Read(page, false, token) : null;
        if (chart is null) return JsonSerializer.SerializeToElement(new {
            connected = false, error = target is null ? "No chart is open in TradingView." : "The chart has not loaded yet." });
        // The records are read from disk again on every snapshot, so the next tick shows what Call
        // wrote.
        var drawn = Records().GetValueOrDefault(chart.Scope);
        var own = Own(drawn, chart);
        // pane_id is the zero-based chart index plus one. selected_id is the first selected
        // source. For a scope that was never drawn, enabled_types, drawn_at, drawn_count and
        // drawing_theme are null and therefore left out. has_theme_sources is true only while some
        // recorded line is still on the chart.
        return JsonSerializer.SerializeToElement(new {
            connected = true, target_id = chart.Target.GetProperty("id").GetString(), scope = chart.Scope,
            symbol = chart.Symbol, pane = new { pane_id = chart.Index + 1 },
            enabled_types = drawn?.EnabledTypes, drawn_at = drawn?.DrawnAt, drawn_count = drawn?.Lines.Length,
            availability = drawn?.Availability ?? [], levels = own, selected_id = chart.Selected.FirstOrDefault(),
            drawing_theme = drawn?.Theme, has_theme_sources = own.Length > 0,
        }, Names);
    }

    /// <summary>
    /// Runs a panel command on the chart page targetId (the first chart page when null), refusing when that
    /// chart's scope is no longer scope.
    /// </summary>
    internal static async Task<JsonElement> Call(string command, string[] arguments, string? targetId, string? scope) {
        var target = await Page(targetId) ?? throw new InvalidOperationException("The chart is no longer open in TradingView.");
        // Only a draw reads the bars; clears and restyles work from shape ids alone.
        var drawing = command == "daily_levels" && !arguments.Contains("--clear");
        var chart = await Read(target, drawing, default) ?? throw new InvalidOperationException("The chart has not loaded yet.");
        // A null scope skips this check. Otherwise a chart switched to another layout or pane
        // since the panel last looked refuses the command.
        if (scope is not null && chart.Scope != scope)
            throw new InvalidOperationException("The chart changed in TradingView. Check it, then try again.");
        // The whole record map is loaded, one entry is changed, and the map is written back after
        // the branch, so every command that doesn't throw is persisted.
        var records = Records();
        var drawn = records.GetValueOrDefault(chart.Scope);
        object result;
        // --theme defaults to dark. Every recorded line gets its kind's catalog colour for the new
        // theme, but only lines still on the chart are recoloured on the page. The stored record
        // is replaced only when one existed.
        if (command == "level_theme") {
            var theme = Option(arguments, "--theme") ?? "dark";
            var restyled = drawn is null ? null : drawn with {
                Theme = theme, Lines = drawn.Lines.Select(l => l with { Color = Kinds.Value.Paint(KindOf(l.Kind).color, theme) }).ToArray() };
            var own = Own(restyled, chart);
            await Evaluate(chart, $"for (const l of {Json(own)}) chart.getShapeById(l.entity_id).setProperties({{ linecolor: l.color }}); return true;");
            if (restyled is not null) records[chart.Scope] = restyled;
            result = new { restyled = own.Length, symbol = chart.Symbol };
        } else if (command == "daily_levels" && arguments.Contains("--clear-unowned")) {
            // Both the confirmed scope and the confirmed target must match; a missing option reads
            // as null, which never matches, so nothing is removed.
            if (Option(arguments, "--expected-clear-scope") != chart.Scope || Option(arguments, "--expected-clear-target") != target.GetProperty("id").GetString())
                throw new InvalidOperationException("The chart changed since you confirmed. Nothing was cleared.");
            var removed = await Evaluate(chart, "const count = chart.getAllShapes().length; chart.removeAllShapes(); return count;");
            records.Remove(chart.Scope);
            result = new { removed = removed.GetInt32(), symbol = chart.Symbol };
        } else if (command == "daily_levels" && arguments.Contains("--clear")) {
            // Only recorded lines that are still on the chart are removed; shapes that are not in
            // the record stay. The scope's record is dropped either way.
            var own = Own(drawn, chart);
            await Evaluate(chart, $"for (const l of {Json(own)}) chart.removeEntity(l.entity_id); return true;");
            records.Remove(chart.Scope);
            result = new { removed = own.Length, symbol = chart.Symbol };
        } else if (command == "daily_levels") {
            var theme = Option(arguments, "--theme") ?? "dark";
            // The kinds are the arguments after --level-types, up to the next option. Without
            // --level-types the list is empty: old lines are still removed, nothing new is drawn,
            // and an empty record is stored.
            var asked = arguments.SkipWhile(a => a != "--level-types").Skip(1).TakeWhile(a => !a.StartsWith("--")).ToArray();
            var (found, skipped) = Levels(chart.Bars, chart.Resolution, asked);
            // Levels are ordered by price, highest first. A kind missing from the catalog makes
            // KindOf throw here, before anything on the chart changes.
            var planned = (from f in found let kind = KindOf(f.Key) orderby f.Value descending
                           select (Kind: kind, Price: f.Value, Color: Kinds.Value.Paint(kind.color, theme))).ToArray();
            // One script removes the previous own lines and creates the new ones, each anchored at
            // the last bar's time. When the chart has no bars, nothing is found, so Bars[^1] is
            // never evaluated. The ids come back in creation order.
            var ids = await Evaluate(chart, $$"""
                for (const l of {{Json(Own(drawn, chart))}}) chart.removeEntity(l.entity_id);
                const ids = [];
                for (const l of {{Json(planned.Select(p => new { time = chart.Bars[^1][0], price = p.Price, text = p.Kind.title,
                    color = p.Color, style = p.Kind.linestyle }))}})
                    ids.push(await chart.createShape({ time: l.time, price: l.price },
                        { shape: "horizontal_line", text: l.text, overrides: { linecolor: l.color, linestyle: l.style, linewidth: 2 } }));
                return ids;
                """);
            // Zip pairs each planned level with the id at the same position. ToString keeps the id
            // text whether the page returned a string or a number.
            var lines = planned.Zip(ids.EnumerateArray(), (p, id) => new Line(id.ToString(), p.Kind.kind, p.Price, p.Kind.title,
                p.Kind.explanation, p.Color, p.Kind.linestyle)).ToArray();
            // drawn_at is in Unix seconds. The kinds that were skipped, with their reasons, become
            // this scope's availability.
            records[chart.Scope] = new Drawn(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), asked, skipped, theme, lines);
            result = new { symbol = chart.Symbol, levels = lines };
        } else throw new InvalidOperationException($"Unknown command {command}.");
        // The whole file is rewritten after every command that succeeds, even when no record
        // changed.
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(records, Names));
        return JsonSerializer.SerializeToElement(result, Names);
    }

    /// <summary>
    /// Finds each asked-for kind from the chart's bars ([time, open, high, low, close, volume], time in Unix
    /// seconds), sessions split in US Eastern time; a kind that can't be found is skipped with the reason.
    /// </summary>
    internal static (Dictionary<string, double> Found, Dictionary<string, string> Skipped) Levels(
        double[][] bars, string resolution, IEnumerable<string> kinds) {
        // A resolution made only of digits, such as 30, or one ending in S, such as 15S, counts as
        // intraday; anything else, such as 1D, is handled as one bar per session.
        var intraday = resolution.All(char.IsDigit) || resolution.EndsWith("S");
        // Converts each bar time from Unix seconds to Eastern wall-clock time, so sessions follow
        // New York dates rather than UTC dates.
        var times = bars.Select(b => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds((long)b[0]), Eastern)).ToArray();
        // A half-open window on the Eastern time of day: 9.5 to 16 covers 09:30 up to but not
        // including 16:00.
        bool Within(int index, double from, double to) =>
            times[index].TimeOfDay >= TimeSpan.FromHours(from) && times[index].TimeOfDay < TimeSpan.FromHours(to);
        double[][] prior, premarket = [];
        // On a non-intraday chart the prior session is the second-to-last bar, the last bar being
        // today. With one bar or none there is no prior session, and premarket always stays empty.
        if (!intraday) prior = bars.Length > 1 ? [bars[^2]] : [];
        else {
            // Today is the day of the last bar; the previous session is the last earlier day with regular-hours bars.
            var today = times.Length > 0 ? times[^1].Date : default;
            // Regular-hours bars on days before today.
            var regular = Enumerable.Range(0, bars.Length).Where(i => times[i].Date < today && Within(i, 9.5, 16)).ToArray();
            // regular[^1] is read only inside the filter, which never runs when regular is empty,
            // so a chart with no earlier session gives an empty prior. For example, the 07-14 bars
            // at 09:30 and 15:30 form the prior session, while the 20:00 bar is outside regular
            // hours.
            prior = regular.Where(i => times[i].Date == times[regular[^1]].Date).Select(i => bars[i]).ToArray();
            // The premarket is 04:00 up to 09:30 on today's date only.
            premarket = Enumerable.Range(0, bars.Length).Where(i => times[i].Date == today && Within(i, 4, 9.5)).Select(i => bars[i]).ToArray();
        }
        var found = new Dictionary<string, double>();
        var skipped = new Dictionary<string, string>();
        foreach (var kind in kinds) {
            var premarketKind = kind.StartsWith("premarket_");
            var from = premarketKind ? premarket : prior;
            if (from.Length == 0) {
                // A prior kind always says there is no previous session. A premarket kind says no
                // premarket bars on an intraday chart, and otherwise that it needs an intraday
                // chart.
                skipped[kind] = !premarketKind ? "No previous session on the chart."
                    : intraday ? "No premarket bars today." : "Premarket levels need an intraday chart.";
                continue;
            }
            double high = from.Max(b => b[2]), low = from.Min(b => b[3]);
            // Kinds are matched by the shape of their names: _high takes the highest high, _low
            // the lowest low, prior_close the last bar's close, and any other name the midpoint.
            // For example, a high of 13 and a low of 9 give a midpoint of 11.
            found[kind] = kind.EndsWith("_high") ? high : kind.EndsWith("_low") ? low
                : kind == "prior_close" ? from[^1][4] : (high + low) / 2;
        }
        return (found, skipped);
    }

    /// <summary>
    /// First throws when the kind is not in the catalog.
    /// </summary>
    private static Category KindOf(string kind) => Kinds.Value.Levels.First(c => c.kind == kind);

    /// <summary>
    /// A scope that was never drawn gives an empty array; lines come highest price first.
    /// </summary>
    private static Line[] Own(Drawn? drawn, Chart chart) =>
        drawn?.Lines.Where(l => chart.Shapes.Contains(l.EntityId)).OrderByDescending(l => l.Price).ToArray() ?? [];

    /// <summary>
    /// The value after the first occurrence of name, or null when name is absent or is the last
    /// argument.
    /// </summary>
    private static string? Option(string[] arguments, string name) =>
        arguments.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

    private static string Json(object value) => JsonSerializer.Serialize(value, Names);

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding a JSON null, reads as no records;
    /// any other exception propagates.
    /// </summary>
    private static Dictionary<string, Drawn> Records() {
        try { return JsonSerializer.Deserialize<Dictionary<string, Drawn>>(File.ReadAllText(RecordPath), Names) ?? []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>The chart page target: the given one, else the first page whose url holds /chart/.</summary>
    private static async Task<JsonElement?> Page(string? targetId) =>
        (await DevTools.Targets(Port)).Where(t => t.GetProperty("type").GetString() == "page"
            && t.GetProperty("url").GetString()!.Contains("/chart/")
            && (targetId is null || t.GetProperty("id").GetString() == targetId)).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// When the page has no TradingViewApi the script returns null, the state is not an object, and
    /// Read returns null. Bars are exported only when asked for.
    /// </summary>
    private static async Task<Chart?> Read(JsonElement target, bool bars, CancellationToken token) {
        var state = await DevTools.Evaluate(target, $$"""
            (async () => { {{Api}}
                return { index: api.activeChartIndex(), symbol: chart.symbol(), resolution: chart.resolution(),
                    shapes: chart.getAllShapes().map(s => s.id), selected: chart.selection().allSources(),
                    bars: {{(bars ? "(await chart.exportData({ includeTime: true })).data" : "[]")}} };
            })()
            """, token);
        if (state.ValueKind != JsonValueKind.Object) return null;
        var index = state.GetProperty("index").GetInt32();
        // The layout id is the url path segment after /chart/, or empty when there is none. With
        // the chart index it forms the scope: /chart/tEsT/ with index 0 gives tEsT:0.
        var layout = Regex.Match(target.GetProperty("url").GetString()!, "/chart/([^/?#]*)").Groups[1].Value;
        // Ids are kept as JSON text, the same way Call stores EntityId, so the two compare equal
        // whether the ids are strings or numbers.
        string[] Ids(string name) => state.GetProperty(name).EnumerateArray().Select(e => e.ToString()).ToArray();
        return new Chart(target, $"{layout}:{index}", state.GetProperty("symbol").GetString()!, index,
            state.GetProperty("resolution").GetString()!, Ids("shapes"), Ids("selected"),
            state.GetProperty("bars").EnumerateArray().Select(b => b.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN).ToArray()).ToArray());
    }

    /// <summary>
    /// Wraps body in an async function after the Api prelude, so a body may await and use chart,
    /// and a page without the API yields null.
    /// </summary>
    private static async Task<JsonElement> Evaluate(Chart chart, string body) =>
        await DevTools.Evaluate(chart.Target, $"(async () => {{ {Api} {body} }})()");
}
