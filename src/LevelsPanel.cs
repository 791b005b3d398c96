/*
 * Hosts a window where the user picks level categories, asks a background worker to draw or clear
 * them on the chart of a locally running charting application, and lists the drawn levels with
 * their explanations. A repeating timer runs RefreshConnection, which sets ready and then starts
 * or cancels the snapshot observer through MaintainObserver. Snapshots that arrive while no
 * command is busy go to ApplySnapshot, which refreshes the heading, the level grid, the omissions
 * and the chart theme. RunLevels, OpenTradingView and SyncDrawingTheme share the busy flag, so
 * only one of them runs a call at a time, and UpdateActions derives every enabled state and status
 * text from the shared fields. Theme colours come from a Palette chosen by the saved setting, and
 * PaintTheme and PaintControl push them down the control tree.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using TradingViewDebug;

namespace PrineVik.DailyLevels;

internal sealed partial class LevelsPanel : Form {
    /// <summary>
    /// Seven theme colours with two instances, Dark and Light. The custom painters below pick one
    /// by the brightness of the colour behind them, while the Colors property picks one by the
    /// saved theme setting.
    /// </summary>
    private sealed record Palette(Color Canvas, Color Surface, Color Text, Color Muted, Color Line, Color Accent, Color Connected) {
        internal static readonly Palette Dark = new(C("#201F28"), C("#2B2A33"), C("#F1F0F4"), C("#B6B4C0"), C("#42414B"), C("#0A66D6"), C("#80D5B7"));
        internal static readonly Palette Light = new(C("#F4F3F6"), Color.White, C("#24232B"), C("#656370"), C("#D7D6DE"), C("#0A60C8"), C("#17694F"));
        /// <summary>
        /// Parses the hex strings above with the standard HTML colour translator.
        /// </summary>
        private static Color C(string value) => ColorTranslator.FromHtml(value);
    }
    /// <summary>
    /// One segment of the two-button tab strip. ActionButton.OnPaint reads Active to decide whether
    /// to paint this segment's face over the shared track, and reads LeftSegment to decide which
    /// side the track extends past.
    /// </summary>
    private sealed class NavButton : ActionButton {
        internal bool Active { get; set; }
        internal bool LeftSegment { get; set; }
    }
    /// <summary>
    /// Colour table for the menu renderer. The strip background matches the canvas and hovered
    /// items use the line colour, so the menu blends with either theme. PaintTheme builds a new one
    /// on each theme change.
    /// </summary>
    private sealed class MenuColors(Palette palette) : ProfessionalColorTable {
        public override Color MenuStripGradientBegin => palette.Canvas;
        public override Color MenuStripGradientEnd => palette.Canvas;
        public override Color MenuItemSelected => SystemColors.MenuHighlight;
        public override Color MenuItemSelectedGradientBegin => palette.Line;
        public override Color MenuItemSelectedGradientEnd => palette.Line;
    }
    /// <summary>
    /// Payload kept in each grid row's Tag. Id is the drawing's entity id, which SelectLevel
    /// matches against chart selections; Explanation fills the details drawer; Color and Style
    /// paint the marker. Style 1 is dotted, 2 is dashed and any other value is solid.
    /// </summary>
    private sealed record LevelRow(string Id, string? Explanation, Color Color, int Style);
    /// <summary>
    /// Read-only, single-selection grid of drawn levels. Because AutoSizeRowsMode covers all cells,
    /// rows grow to fit wrapped reference text.
    /// </summary>
    private readonly DataGridView levels = new() {
        Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, RowHeadersVisible = false,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        AllowUserToResizeColumns = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles = false,
        BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, ScrollBars = ScrollBars.Vertical,
        BackgroundColor = SystemColors.Window, AccessibleName = "Chart levels",
    };
    /// <summary>
    /// Checkbox that paints its own disabled look, so locked entries keep readable muted text. When
    /// the box is enabled, or high contrast is on, the stock painting is used.
    /// </summary>
    private sealed class LevelCheckBox : CheckBox {
        protected override void OnPaint(PaintEventArgs e) {
            if (Enabled || SystemInformation.HighContrast) { base.OnPaint(e); return; }

            // The palette is chosen from the background brightness, so the muted colour contrasts
            // with whatever BackColor PaintControl assigned.
            var colors = BackColor.GetBrightness() < 0.5f ? Palette.Dark : Palette.Light;
            e.Graphics.Clear(BackColor);
            // The box is 13 logical units scaled to the current DPI and centred vertically. Its
            // text starts 4 units to its right and is cut with an ellipsis at the control's width.
            var size = LogicalToDeviceUnits(13);
            var box = new Rectangle(1, (Height - size) / 2, size, size);
            ControlPaint.DrawBorder(e.Graphics, box, colors.Muted, ButtonBorderStyle.Solid);
            if (Checked) ControlPaint.DrawMenuGlyph(e.Graphics, box, MenuGlyph.Checkmark, colors.Muted, BackColor);
            var text = Rectangle.FromLTRB(box.Right + LogicalToDeviceUnits(4), 0, Width, Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, text, colors.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
    /// <summary>
    /// Builds the Drawn levels tab: a two-column grid sharing a panel with an empty-state label,
    /// plus a details drawer below it. ShowDetails opens and closes the drawer by resizing the
    /// inspector's second row. The Choose tab must already exist, because this appends the results
    /// page as the second tab and BuildNavigation maps tab indexes 0 and 1 to the two nav buttons.
    /// </summary>
    private void AddInspector() {
        levels.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Price", SortMode = DataGridViewColumnSortMode.NotSortable,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells, Resizable = DataGridViewTriState.False });
        levels.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Reference", SortMode = DataGridViewColumnSortMode.NotSortable,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            DefaultCellStyle = { WrapMode = DataGridViewTriState.True } });
        // The price column reserves 23 logical units of left padding. That leaves room for the
        // line marker that the CellPainting handler draws before the price text.
        levels.Columns[0].DefaultCellStyle.Padding = new Padding(LogicalToDeviceUnits(23), 4, 4, 4);
        levels.DefaultCellStyle.Padding = new Padding(5, 4, 5, 4);
        levels.ColumnHeadersDefaultCellStyle.Padding = new Padding(5, 2, 0, 2);
        levels.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        // Only price cells of rows carrying a LevelRow are custom painted. Header cells, which
        // have row index -1, and the reference column fall through to default painting.
        levels.CellPainting += (_, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex != 0 ||
                levels.Rows[e.RowIndex].Tag is not LevelRow marker) return;
            e.Paint(e.ClipBounds, e.PaintParts); // draw selection and grid first
            // The marker starts 5 units in from the cell's left edge and runs 13 units, so it ends
            // at 18, inside the 23 units of padding. y is the vertical middle of the cell.
            var left = e.CellBounds.Left + LogicalToDeviceUnits(5);
            var y = e.CellBounds.Top + e.CellBounds.Height / 2;
            using var pen = new Pen(marker.Color, LogicalToDeviceUnits(2)) {
                DashStyle = marker.Style == 1 ? System.Drawing.Drawing2D.DashStyle.Dot :
                    marker.Style == 2 ? System.Drawing.Drawing2D.DashStyle.Dash :
                    System.Drawing.Drawing2D.DashStyle.Solid,
            };
            e.Graphics.DrawLine(pen, left, y, left + LogicalToDeviceUnits(13), y);
            // Handled stops the grid from painting the cell again over the marker.
            e.Handled = true;
        };
        var levelList = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        levelList.Controls.Add(levels);
        // emptyLevels shares this panel with the grid. ApplySnapshot makes it visible only when it
        // loads zero rows.
        levelList.Controls.Add(emptyLevels);

        var detailsHeader = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2,
            AutoSize = true, Margin = Padding.Empty };
        detailsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detailsHeader.ColumnStyles.Add(new ColumnStyle());
        detailsTitle.Font = new Font("Segoe UI Semibold", 10F);
        closeDetails.Margin = Padding.Empty;
        help.SetToolTip(closeDetails, "Close details");
        detailsHeader.Controls.Add(detailsTitle, 0, 0);
        detailsHeader.Controls.Add(closeDetails, 1, 0);

        // The header is added after the text box. Docking is processed in reverse z-order, so the
        // header claims the top edge first and the text box fills what remains.
        drawer.Controls.Add(details);
        drawer.Controls.Add(detailsHeader);

        inspector.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // levels
        inspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));    // detail panel
        inspector.Controls.Add(levelList, 0, 0);
        inspector.Controls.Add(drawer, 0, 1);
        results.Controls.Add(inspector);
        results.Controls.Add(inspectorHint);
        tabs.TabPages.Add(results);
        // Clearing the selection makes SelectionChanged report no level. The drawer is then hidden
        // explicitly and focus returns to the grid.
        closeDetails.Click += (_, _) => {
            levels.ClearSelection();
            ShowDetails(null);
            levels.Focus();
        };
        // loadingRows makes this handler ignore selection changes during a bulk reload, so
        // clearing and refilling rows does not toggle the drawer. ApplySnapshot calls ShowDetails
        // itself once the reload is done.
        levels.SelectionChanged += (_, _) => { if (!loadingRows) ShowDetails(SelectedLevel?.Explanation); };
        // The drawer starts collapsed.
        ShowDetails(null);
    }

    /// <summary>
    /// LevelRow of the first selected row, or null when nothing is selected. MultiSelect is off, so
    /// at most one row is ever selected.
    /// </summary>
    private LevelRow? SelectedLevel => levels.SelectedRows.Count == 0 ? null : levels.SelectedRows[0].Tag as LevelRow;

    /// <summary>
    /// A non-empty explanation opens the drawer by giving the second inspector row 40 percent and
    /// the list 60 percent. Null or empty text collapses the drawer to an absolute height of 0 and
    /// gives the list 100 percent. The hint label shows only while the drawer is closed and at
    /// least one row exists.
    /// </summary>
    private void ShowDetails(string? explanation) {
        var visible = !string.IsNullOrEmpty(explanation);
        details.Text = explanation ?? "";
        inspector.RowStyles[1].SizeType = visible ? SizeType.Percent : SizeType.Absolute;
        inspector.RowStyles[1].Height = visible ? 40 : 0;
        inspector.RowStyles[0].Height = visible ? 60 : 100;
        drawer.Visible = visible;
        inspectorHint.Visible = !visible && levels.Rows.Count > 0;
    }

    /// <summary>
    /// Returns the property as text, or null when it is absent or JSON null. For non-string kinds
    /// JsonElement.ToString returns the raw JSON, so a number comes back as its digits.
    /// </summary>
    private static string? TextValue(JsonElement obj, string field) =>
        obj.TryGetProperty(field, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;

    /// <summary>
    /// Keeps at most one observer loop. When ready is false it cancels the current loop and marks
    /// the snapshot stale. Otherwise it starts a loop if none exists and the form's lifetime is not
    /// cancelled. The linked token means that cancelling lifetime on close also stops the loop.
    /// </summary>
    private void MaintainObserver() {
        if (!ready) { observer?.Cancel(); snapshotReady = false; return; }
        if (observer is null && !lifetime.IsCancellationRequested) {
            observer = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The task is discarded. Observe resets observer to null in its finally block, which
            // lets a later call start a new loop.
            _ = Observe(observer);
        }
    }

    /// <summary>
    /// Calls Worker.Observe repeatedly until the run is cancelled. Each snapshot goes to
    /// ApplySnapshot unless the form is disposed, a command is busy or the run was cancelled. Any
    /// other error marks the snapshot stale, shows a reconnecting summary with the error text as
    /// tooltip, and retries after a pause. On exit the run's token source is disposed and observer
    /// is cleared.
    /// </summary>
    private async Task Observe(CancellationTokenSource run) {
        try {
            while (!run.IsCancellationRequested) {
                try {
                    await Worker.Observe(snapshot => {
                        if (!IsDisposed && !busy && !run.IsCancellationRequested) ApplySnapshot(snapshot);
                    }, run.Token);
                } catch (OperationCanceledException) when (run.IsCancellationRequested) { return; }
                catch (Exception error) {
                    // A failure that arrives after cancellation ends the loop quietly instead of
                    // reporting a reconnect.
                    if (run.IsCancellationRequested) return;
                    snapshotReady = false;
                    summary = "Inspector reconnecting…";
                    help.SetToolTip(context, error.Message);
                    UpdateActions();
                    // The fixed 2-second wait does not take the token, so cancellation is noticed
                    // only when the loop condition is checked again.
                    await Task.Delay(2000);
                }
            }
        } finally { observer = null; run.Dispose(); }
    }

    /// <summary>
    /// Applies one snapshot. A disconnected snapshot keeps the last rows and only changes the
    /// heading and tooltip. Otherwise it records target and scope, resets per-scope state when the
    /// scope changes, and rebuilds the heading and omissions. It rebuilds the grid only when the
    /// raw levels JSON differs, follows a drawing selected on the chart, and finally asks
    /// SyncDrawingTheme to match the drawing theme. connected, pane, availability, levels and
    /// has_theme_sources are read with GetProperty, which throws when a property is missing.
    /// </summary>
    private void ApplySnapshot(JsonElement snapshot) {
        snapshotReady = snapshot.GetProperty("connected").GetBoolean();
        if (!snapshotReady) {
            panelTitle.Text = "Chart levels";
            context.Text = "TradingView unavailable · last view retained";
            help.SetToolTip(context, TextValue(snapshot, "error"));
            // Clearing restyleAttempt lets SyncDrawingTheme try the same scope and theme again
            // once the connection returns.
            restyleAttempt = null;
            UpdateActions();
            return;
        }
        targetId = TextValue(snapshot, "target_id");
        var nextScope = TextValue(snapshot, "scope");
        var scopeChanged = scope != nextScope;
        // On a scope change, the failure text, clear message, tracked chart selection and theme
        // attempt all belong to the previous scope, so they are dropped.
        if (scopeChanged) {
            scope = nextScope; failure = null; lastClearMessage = null;
            selectedDrawing = null; restyleAttempt = null;
        }
        var symbol = TextValue(snapshot, "symbol") ?? "Chart";
        var pane = snapshot.GetProperty("pane").GetProperty("pane_id").ToString();
        var timing = "No Draw on this chart yet";
        // Holds the enabled kinds reported by the snapshot. For non-Pro accounts only kinds the
        // catalog marks basic are kept; for example, reported kinds a and b with only a basic give
        // {a}. UpdateActions compares this set with the checked boxes to decide on Apply changes.
        // A missing or non-array property leaves it null, which turns that comparison off.
        drawnKinds = snapshot.TryGetProperty("enabled_types", out var enabled) && enabled.ValueKind == JsonValueKind.Array
            ? enabled.EnumerateArray().Select(k => k.GetString()!)
                .Where(k => account.Pro || catalog.groups.SelectMany(g => g.levels).Any(l => l.kind == k && l.basic)).ToHashSet()
            : null;
        // drawn_at is read as Unix seconds, and the cast drops any fraction. It and the current
        // time are both converted to Eastern time, so today compares Eastern calendar dates.
        if (snapshot.TryGetProperty("drawn_at", out var drawnAt) && drawnAt.ValueKind == JsonValueKind.Number) {
            var drawn = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds((long)drawnAt.GetDouble()), Eastern);
            var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Eastern).Date;
            // A drawing from the same Eastern day shows only hours and minutes. An older one also
            // shows the abbreviated month and the day.
            timing = drawn.Date == today ? $"Last drawn today at {drawn:HH:mm} ET" : $"Last drawn {drawn:MMM d, HH:mm} ET";
            // drawn_count is inserted through JsonElement.ToString, so its raw number text
            // appears.
            summary = $"{snapshot.GetProperty("drawn_count")} levels drawn on {symbol}";
        } else summary = "Choose levels, then Draw.";
        chartSymbol = symbol; chartPane = pane; chartTiming = timing;
        UpdateChartHeading();
        // Omissions are replaced in full on each snapshot. Each availability entry maps a level
        // kind to its reason text, which ShowOmissions lists and the skipped button counts.
        omissions.Clear();
        foreach (var item in snapshot.GetProperty("availability").EnumerateObject()) omissions[item.Name] = item.Value.ToString();
        skipped.Text = $"{omissions.Count} skipped";
        var rows = snapshot.GetProperty("levels");
        // The raw JSON of the levels array serves as the change key. The grid is rebuilt only when
        // this text differs from displayedRows or the scope changed, so identical snapshots leave
        // the rows and selection untouched.
        var rowsText = rows.GetRawText();
        var drawing = TextValue(snapshot, "selected_id");
        // The selected level id is carried across the rebuild, but it is dropped when the scope
        // changes.
        var keep = scopeChanged ? null : SelectedLevel?.Id;
        if (scopeChanged || displayedRows != rowsText) {
            displayedRows = rowsText;
            // loadingRows silences the SelectionChanged handler while rows are cleared and added.
            loadingRows = true;
            levels.Rows.Clear();
            foreach (var level in rows.EnumerateArray()) {
                // The format "0.00####" keeps between two and six decimals, using the current
                // culture's separator. For example, 4512.5 becomes 4512.50 and 1.2345678 becomes
                // 1.234568.
                var price = level.GetProperty("price").GetDouble().ToString("0.00####");
                var index = levels.Rows.Add(price, TextValue(level, "label") ?? "");
                // Explanation line endings are normalised to the platform newline so the multiline
                // details box breaks lines properly. A missing colour falls back to a fixed grey,
                // and a missing or non-integer linestyle becomes 0, which is drawn solid.
                levels.Rows[index].Tag = new LevelRow(level.GetProperty("entity_id").ToString(),
                    TextValue(level, "explanation")?.ReplaceLineEndings(Environment.NewLine),
                    ColorTranslator.FromHtml(TextValue(level, "color") ?? "#888888"),
                    level.TryGetProperty("linestyle", out var style) && style.TryGetInt32(out var number) ? number : 0);
            }
            emptyLevels.Visible = levels.Rows.Count == 0;
            // Drops any selection the refill produced, so only SelectLevel decides what is
            // selected afterwards.
            levels.ClearSelection();
            loadingRows = false;
            SelectLevel(keep);
            ShowDetails(SelectedLevel?.Explanation);
        }
        // A newly selected chart drawing that matches a row brings the results tab forward. The
        // same id on later snapshots does nothing, because selectedDrawing remembers it.
        if (drawing is not null && drawing != selectedDrawing && SelectLevel(drawing)) tabs.SelectedTab = results;
        selectedDrawing = drawing;
        drawingTheme = TextValue(snapshot, "drawing_theme");
        themeSources = snapshot.GetProperty("has_theme_sources").GetBoolean();
        UpdateActions();
        // Not awaited; SyncDrawingTheme returns early unless a restyle is needed.
        _ = SyncDrawingTheme();
    }

    /// <summary>
    /// Finds the row whose LevelRow id matches, makes its reference cell current so the grid
    /// scrolls to it, selects the row and opens its details. Null or an unknown id returns false
    /// and leaves the selection unchanged.
    /// </summary>
    private bool SelectLevel(string? id) {
        if (id is null) return false;
        foreach (DataGridViewRow row in levels.Rows) {
            if (row.Tag is LevelRow level && level.Id == id) {
                levels.CurrentCell = row.Cells[1];
                row.Selected = true;
                ShowDetails(level.Explanation);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Asks the worker to restyle existing drawings when the snapshot's drawing theme differs from
    /// the panel theme. It skips while busy or disconnected, or when the snapshot reports no theme
    /// sources or no scope. restyleAttempt holds a key of the form scope|theme, such as x|dark, so
    /// each combination is tried once even if the call fails. A scope change, a theme change or a
    /// disconnect clears the key. Errors go to failure and show in the status line.
    /// </summary>
    private async Task SyncDrawingTheme() {
        if (busy || !snapshotReady || !themeSources || scope is null || drawingTheme == settings.Theme) return;
        var attempt = scope + "|" + settings.Theme;
        if (restyleAttempt == attempt) return;
        restyleAttempt = attempt;
        // busy is set before the await, so commands, snapshot updates and further restyles wait
        // until this call ends.
        busy = true; UpdateActions();
        try {
            await Worker.Call("level_theme", new[] { "--theme", settings.Theme, "--scope", scope },
                targetId: targetId, scope: scope);
        } catch (Exception error) { failure = error.Message; }
        finally { busy = false; UpdateActions(); }
    }

    private readonly Label detailsTitle = new() { Text = "Details", AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly Button closeDetails = new CloseDetailsButton { AccessibleName = "Close Details", Size = new Size(26, 24), Anchor = AnchorStyles.Right };
    /// <summary>
    /// Draws a circled cross over the standard button face. The circle is 14 logical units, centred
    /// in the button, and the two diagonals run from 32 to 68 percent of its size.
    /// </summary>
    private sealed class CloseDetailsButton : Button {
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var size = LogicalToDeviceUnits(14);
            var left = (Width - size) / 2F;
            var top = (Height - size) / 2F;
            using var pen = new Pen(ForeColor, LogicalToDeviceUnits(1));
            graphics.DrawEllipse(pen, left, top, size, size);
            graphics.DrawLine(pen, left + size * .32F, top + size * .32F, left + size * .68F, top + size * .68F);
            graphics.DrawLine(pen, left + size * .68F, top + size * .32F, left + size * .32F, top + size * .68F);
        }
    }
    private readonly TextBox details = new() {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill, AccessibleName = "Level details", BorderStyle = BorderStyle.None };
    /// <summary>
    /// Draws an info glyph over the standard face: a circle, a dot near its top and a vertical
    /// stroke below the dot. The pen width grows with the glyph size and never drops below one
    /// pixel.
    /// </summary>
    private sealed class InfoButton : Button {
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // At 100 percent scaling LogicalToDeviceUnits(15) returns 15, so size is 15 and the
            // pen is 15/14, about 1.07 pixels wide. The floor of 14 applies only when scaling
            // yields less.
            var size = Math.Max(14, LogicalToDeviceUnits(15));
            var left = (Width - size) / 2F;
            var top = (Height - size) / 2F;
            using var pen = new Pen(ForeColor, Math.Max(1F, size / 14F));
            using var brush = new SolidBrush(ForeColor);
            graphics.DrawEllipse(pen, left, top, size - 1, size - 1);
            graphics.FillEllipse(brush, left + size * .44F, top + size * .23F, size * .13F, size * .13F);
            graphics.DrawLine(pen, left + size / 2F, top + size * .45F, left + size / 2F, top + size * .74F);
        }
    }
    /// <summary>
    /// Two rows, the level list and the details drawer; ShowDetails rewrites both row styles.
    /// </summary>
    private readonly TableLayoutPanel inspector = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
    private readonly Panel drawer = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0), Padding = new Padding(10, 4, 8, 8) };
    private readonly Label inspectorHint = new() {
        Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(1, 0, 0, 4),
        Text = "Select a level or its drawing to see details." };
    private readonly Label emptyLevels = new() {
        Text = "Draw levels to see prices here.", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
    /// <summary>
    /// Second tab page, filled and appended by AddInspector.
    /// </summary>
    private readonly TabPage results = new("Drawn levels");

    /// <summary>
    /// Shown from the Help menu, and by RunLevels as an OK/Cancel acknowledgement before the first
    /// draw.
    /// </summary>
    private const string Disclosure =
        "Daily Levels marks price references from the TradingView data available when you click Draw. " +
        "The drawings stay on your chart until you refresh or clear them. Data may be delayed or incomplete, " +
        "and calculated levels may be inaccurate.\n\n" +
        "A support level, resistance area, or retest label describes past price action. Price can trade through " +
        "any marked level. Daily Levels provides chart information for your own analysis and makes no " +
        "recommendation to buy, sell, or hold a security.\n\n" +
        "Day trading can cause substantial losses in minutes. Verify current prices and levels independently. " +
        "You are responsible for your trading decisions.";

    /// <summary>
    /// Maps each level kind to the reason text from the last snapshot's availability object.
    /// </summary>
    private readonly Dictionary<string, string> omissions = [];
    /// <summary>
    /// targetId and scope come from snapshots and are passed with worker calls. selectedDrawing is
    /// the last drawing id selected on the chart. drawingTheme is the snapshot's drawing_theme
    /// value.
    /// </summary>
    private HashSet<string>? drawnKinds; private string? targetId, scope, selectedDrawing, restyleAttempt, drawingTheme;
    /// <summary>
    /// snapshotReady mirrors the last snapshot's connected flag and gates Draw, Clear and theme
    /// syncing. themeSources mirrors has_theme_sources.
    /// </summary>
    private bool snapshotReady, themeSources;
    /// <summary>
    /// loadingRows guards SelectionChanged during grid reloads. Eastern is looked up once by its
    /// Windows time zone id; an unknown id makes the type's static initialisation fail.
    /// </summary>
    private bool loadingRows; private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    /// <summary>
    /// Rounded, theme-aware button face painted by hand unless high contrast is on. It clears to
    /// the parent's background, picks the palette from that background's brightness, lightens on
    /// hover and darkens while pressed. A NavButton also draws a shared track, widened toward the
    /// other segment, and paints its own face over the track only when it is active or hovered.
    /// </summary>
    private class ActionButton : Button {
        private static void FillFace(Graphics g, Rectangle bounds, int radius, Color color) {
            // The corner diameter is capped by the shorter side; a 20-pixel-high button with
            // radius 12 gets 20-pixel arcs, a full pill shape. A rectangle with a zero side draws
            // nothing.
            var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter < 1) return;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The four quarter arcs run clockwise from the top-left corner, and CloseFigure joins
            // them with straight edges.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            using var brush = new SolidBrush(color);
            g.FillPath(brush, path);
        }
        protected override void OnPaint(PaintEventArgs e) {
            if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
            var g = e.Graphics;
            var parentBack = Parent?.BackColor ?? BackColor;
            g.Clear(parentBack);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var colors = parentBack.GetBrightness() < 0.5F ? Palette.Dark : Palette.Light;
            var radius = LogicalToDeviceUnits(6);
            var bounds = ClientRectangle;
            // Hover is worked out from the current mouse position at paint time, not tracked
            // through mouse events.
            var hot = Enabled && ClientRectangle.Contains(PointToClient(MousePosition));
            var face = Enabled ? BackColor : colors.Surface;
            if (hot) face = Capture ? ControlPaint.Dark(face, .1F) : ControlPaint.Light(face, .08F);
            if (this is NavButton nav) {
                var stack = bounds;
                // The right segment's track starts one radius further left, and every track is one
                // radius wider. The rounded corners on the shared edge therefore fall outside the
                // button and are clipped, leaving a square seam between the two segments.
                if (!nav.LeftSegment) stack.X -= radius;
                stack.Width += radius;
                var topColor = colors == Palette.Dark ? Color.FromArgb(57, 55, 66) : Color.FromArgb(228, 227, 233);
                FillFace(g, stack, radius, topColor);
                if (nav.Active || hot) FillFace(g, bounds, radius, face);
            } else FillFace(g, bounds, radius, face);
            TextRenderer.DrawText(g, Text, Font, bounds, Enabled ? ForeColor : colors.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // The focus rectangle is inset by 3 pixels and appears only when keyboard cues are
            // active.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -3, -3), ForeColor, face);
        }
    }
    /// <summary>
    /// Loaded once at construction. Each settings change made in this class is followed by
    /// SaveSettings.
    /// </summary>
    private readonly Settings settings = Settings.Load();
    private readonly ToolTip help = new();
    private readonly Label connection = new() { AutoSize = true, Text = "Checking TradingView…" };
    /// <summary>
    /// Hidden until RefreshConnection finds that a launch or restart can be offered.
    /// </summary>
    private readonly Button connect = new() { AutoSize = true, Visible = false };
    private readonly Button draw = new ActionButton { Text = "Draw levels", AutoSize = true };
    private readonly Button clear = new ActionButton { Text = "Clear levels", AutoSize = true };
    /// <summary>
    /// Its text is replaced by the omission count. UpdateActions shows it only in full mode, with a
    /// connected snapshot and at least one omission.
    /// </summary>
    private readonly Button skipped = new() { Text = "Skipped categories", AutoSize = true, Visible = false };
    /// <summary>
    /// Second heading line with the last drawn time. In Mini mode it also carries the ticker and
    /// pane, because the heading row is hidden.
    /// </summary>
    private readonly Label context = new() { AutoSize = true };
    private readonly TableLayoutPanel heading = new() {
        ColumnCount = 3, RowCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
    private readonly Button legendShortcut = new ActionButton { Text = "≡  Legend", AccessibleName = "Line style legend", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button settingsShortcut = new ActionButton { Text = "⚙", AccessibleName = "Panel settings", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    /// <summary>
    /// Created by BuildGroup inside the Basic levels heading and reset to null by BuildGroups, so
    /// it stays null when no basic group is built.
    /// </summary>
    private Button? accountShortcut;
    private readonly Label status = new() { AutoSize = true };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly Panel categoryViewport = new() { Dock = DockStyle.Fill, AutoScroll = true, AccessibleName = "Level categories" };
    private readonly FlowLayoutPanel categories = new() {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly TableLayoutPanel layout = new() {
        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(15, 8, 15, 10) };
    private readonly ToolStripMenuItem billing = new("Upgrade to Pro");
    private readonly ToolStripMenuItem restore = new("Restore Pro…");
    private readonly CheckBox mini = new() { Text = "Mini", AutoSize = true };
    /// <summary>
    /// Connection poll every 3.5 seconds, started after the first check in Shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 3500 };
    /// <summary>
    /// Account poll every 10 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer billingTimer = new() { Interval = 10_000 };
    /// <summary>
    /// Cancelled in FormClosing; the observer token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Account account; private readonly Catalog catalog;
    /// <summary>
    /// Maps each level kind to its checkbox. BuildGroups refills it and Selected reads from it.
    /// </summary>
    private readonly Dictionary<string, CheckBox> boxes = [];
    // One font for every group header, as rebuilt headers are disposed without their fonts.
    private readonly Font groupFont = new("Segoe UI Semibold", 9F);
    /// <summary>
    /// Non-null while an observer loop is alive; Observe clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? observer;
    private string? chartSymbol, chartPane, chartTiming;
    /// <summary>
    /// Until this UTC time after a cold launch, RefreshConnection shows the opening message instead
    /// of the closed or unconnected text. A ready check resets it.
    /// </summary>
    private DateTime openingUntil;
    /// <summary>
    /// application is the located executable path. In the status line, failure takes precedence
    /// over lastClearMessage, and both take precedence over summary.
    /// </summary>
    private string? application, failure, lastClearMessage;
    private string summary = "Waiting for the selected chart…";
    /// <summary>
    /// Raw levels JSON currently shown, compared by ApplySnapshot.
    /// </summary>
    private string? displayedRows;
    /// <summary>
    /// checking marks a poll in progress and busy a worker call or launch. ready means a running
    /// process plus the expected endpoint, running means a process was found, and portAvailable
    /// means the probe reported Unavailable. initial allows the open-on-startup launch only on the
    /// first completed poll.
    /// </summary>
    private bool checking, busy, ready, running, portAvailable, initial = true;
    private readonly Label panelTitle = new() { Text = "Chart levels", AutoSize = true, Anchor = AnchorStyles.Left, Margin = Padding.Empty, Font = new Font("Segoe UI Variable Display", 15F, FontStyle.Bold) };
    private readonly Panel tabBody = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
    private readonly TableLayoutPanel navigation = new() { Dock = DockStyle.Fill, AutoSize = false, RowCount = 1, ColumnCount = 2, Margin = new Padding(0, 6, 0, 8) };
    /// <summary>
    /// Two buttons, one per tab page, indexed by tab index in BuildNavigation and StyleTabs.
    /// </summary>
    private readonly NavButton[] tabButtons = [new(), new()];
    /// <summary>
    /// Pro state that the category list was last built for; AccountChanged rebuilds only when it
    /// differs.
    /// </summary>
    private bool displayedPro;
    // Win32 declarations used to apply the panel theme.
    // Both act only on this process's windows.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint handle, string? app, string? idList);
    /// <summary>
    /// Shows the ticker without its prefix: a symbol X:ABC on pane 1 gives the title "ABC · Chart
    /// 1", with the full symbol as tooltip. It does nothing until a connected snapshot has supplied
    /// a symbol and timing, so the disconnected heading that ApplySnapshot sets stays in place.
    /// </summary>
    private void UpdateChartHeading() {
        if (chartSymbol is null || chartTiming is null || !snapshotReady) return;
        var colon = chartSymbol.IndexOf(':'); var ticker = colon < 0 ? chartSymbol : chartSymbol[(colon + 1)..];
        panelTitle.Text = $"{ticker} · Chart {chartPane}"; help.SetToolTip(panelTitle, chartSymbol);
        context.Text = settings.Mini ? $"{panelTitle.Text} · {chartTiming}" : chartTiming;
    }

    /// <summary>
    /// Builds the window: menus, heading, connection notice, tabs, action buttons and footer in a
    /// seven-row layout where row 4, the tab body, takes the remaining height. Category groups,
    /// mini mode and the theme are applied only once all controls are in place, and the async
    /// handlers are wired last. The timers start from Shown, so the first connection check runs
    /// once the window is visible.
    /// </summary>
    public LevelsPanel() {
        Text = "Daily Levels";
        Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(510, 700);
        Font = new Font("Segoe UI", 9F);
        // The dark title bar needs a window handle, so PaintTheme runs again once the handle
        // exists.
        HandleCreated += (_, _) => PaintTheme();
        account = new Account(this, AccountChanged, null);
        // The catalog is read synchronously from the application directory. A missing file or
        // malformed JSON throws here, and the form is never built.
        catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json"))) ?? throw new InvalidDataException("The level catalog could not be read.");
        var options = new ToolStripMenuItem("&Settings");
        var startup = new ToolStripMenuItem("Open TradingView when Daily Levels starts") { CheckOnClick = true, Checked = settings.OpenOnStartup };
        startup.CheckedChanged += (_, _) => { settings.OpenOnStartup = startup.Checked; SaveSettings(); };
        options.DropDownItems.Add(startup);
        var appearance = new ToolStripMenuItem("Appearance");
        foreach (var name in new[] { "Light", "Dark" }) {
            var item = new ToolStripMenuItem(name) { Checked = settings.Theme == name.ToLowerInvariant() };
            // Theme changes are ignored while a worker call runs. Clearing restyleAttempt lets
            // SyncDrawingTheme try the new theme even when this scope was tried before.
            item.Click += (_, _) => {
                if (busy) return;
                settings.Theme = name.ToLowerInvariant();
                foreach (ToolStripMenuItem sibling in appearance.DropDownItems) sibling.Checked = sibling == item;
                SaveSettings(); PaintTheme(); restyleAttempt = null; _ = SyncDrawingTheme();
            };
            appearance.DropDownItems.Add(item);
        }
        options.DropDownItems.Add(appearance);
        var clearUnowned = new ToolStripMenuItem("Include all drawings when clearing") { CheckOnClick = true, Checked = settings.IncludeUnownedDrawingsWhenClearing };
        clearUnowned.CheckedChanged += (_, _) => { settings.IncludeUnownedDrawingsWhenClearing = clearUnowned.Checked; SaveSettings(); };
        options.DropDownItems.Add(clearUnowned);
        var menu = new MenuStrip(); menu.Items.Add(options);
        var accountMenu = new ToolStripMenuItem("&Account");
        billing.Click += async (_, _) => await account.Perform(false);
        restore.Click += async (_, _) => await account.Perform(true);
        accountMenu.DropDownItems.AddRange(new ToolStripItem[] { billing, restore }); menu.Items.Add(accountMenu);
        var helpMenu = new ToolStripMenuItem("&Help"); helpMenu.DropDownItems.Add("Legend", null, (_, _) => ShowLegend());
        helpMenu.DropDownItems.Add("Trading risk disclosure", null, (_, _) => MessageBox.Show(this, Disclosure, "Trading risk disclosure"));
        helpMenu.DropDownItems.Add("About Daily Levels", null, (_, _) => MessageBox.Show(this, "Daily Levels by PrineVik", "About Daily Levels"));
        menu.Items.Add(helpMenu); MainMenuStrip = menu;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 4 is the tab body and takes 100 percent; the other rows size to their content.
        // ApplyMini later overrides rows 3 to 5.
        for (var i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 100 : 0));
        heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); heading.ColumnStyles.Add(new ColumnStyle());
        heading.ColumnStyles.Add(new ColumnStyle());
        panelTitle.Dock = DockStyle.Fill; panelTitle.AutoSize = false; panelTitle.AutoEllipsis = true; panelTitle.TextAlign = ContentAlignment.MiddleLeft;
        legendShortcut.Margin = new Padding(3, 0, 0, 0); settingsShortcut.Margin = new Padding(4, 0, 0, 0);
        legendShortcut.Click += (_, _) => ShowLegend();
        // Opens the same Settings drop-down just below the gear button.
        settingsShortcut.Click += (_, _) => options.DropDown.Show(settingsShortcut, new Point(0, settingsShortcut.Height));
        help.SetToolTip(settingsShortcut, "Settings");
        heading.Controls.Add(panelTitle, 0, 0); heading.Controls.Add(legendShortcut, 1, 0); heading.Controls.Add(settingsShortcut, 2, 0);
        var top = new CheckBox { Text = "On top", Checked = settings.OnTop, AutoSize = true };
        // TopMost starts from settings, and the handler keeps the window and the setting in step.
        TopMost = top.Checked; top.CheckedChanged += (_, _) => { TopMost = settings.OnTop = top.Checked; SaveSettings(); };
        mini.Checked = settings.Mini;
        // The bounds are saved under the old mode before the flag flips, so each mode keeps its
        // own window rectangle.
        mini.CheckedChanged += (_, _) => { RememberBounds(); settings.Mini = mini.Checked; ApplyMini(); SaveSettings(); };
        top.Anchor = mini.Anchor = AnchorStyles.Right;
        var titleBar = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 1, AutoSize = true, Margin = Padding.Empty, Padding = new Padding(3, 0, 7, 0) };
        titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        titleBar.ColumnStyles.Add(new ColumnStyle()); titleBar.ColumnStyles.Add(new ColumnStyle());
        menu.Dock = DockStyle.Fill; menu.Margin = Padding.Empty;
        titleBar.Controls.Add(menu, 0, 0); titleBar.Controls.Add(top, 1, 0); titleBar.Controls.Add(mini, 2, 0);
        layout.Controls.Add(heading, 0, 0);
        context.Font = new Font("Segoe UI", 9F);
        context.Margin = new Padding(0, 3, 0, 1);
        layout.Controls.Add(context, 0, 1);
        var notice = Row(); notice.Margin = Padding.Empty;
        connection.Margin = new Padding(0, 1, 6, 1);
        notice.Controls.AddRange([connection, connect]); layout.Controls.Add(notice, 0, 2);
        var choose = new TabPage("Choose levels"); categoryViewport.Controls.Add(categories); choose.Controls.Add(categoryViewport);
        // The Choose tab is added before AddInspector appends Drawn levels, which gives tab
        // indexes 0 and 1.
        tabs.TabPages.Add(choose); AddInspector();
        // Scroll theming needs a handle, so each scrollable control themes itself when its handle
        // appears. PaintTheme handles controls that already have one. Grid scroll bars are
        // collected at this point.
        foreach (var widget in ThemedScrollControls()) widget.HandleCreated += (_, _) => ThemeScroll(widget);
        BuildNavigation(); layout.Controls.Add(navigation, 0, 3); layout.Controls.Add(tabBody, 0, 4);
        categories.Margin = Padding.Empty; categories.Padding = new Padding(1, 2, 3, 5);
        // Category rows are resized whenever the viewport's client width changes, so they follow
        // the viewport.
        categoryViewport.ClientSizeChanged += (_, _) => FitCategoryRows();
        var actions = new TableLayoutPanel { RowCount = 1, ColumnCount = 2, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(0, 9, 0, 2) };
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        draw.AutoSize = clear.AutoSize = false; draw.Dock = clear.Dock = DockStyle.Fill;
        draw.Margin = new Padding(0, 0, 4, 0); clear.Margin = new Padding(4, 0, 0, 0);
        foreach (var button in new[] { draw, clear }) button.Padding = new Padding(2, 4, 2, 4);
        draw.Font = new Font(Font, FontStyle.Bold); draw.BackColor = Color.FromArgb(30, 92, 172); draw.ForeColor = Color.White;
        skipped.Click += (_, _) => ShowOmissions();
        actions.Controls.AddRange(new Control[] { draw, clear }); layout.Controls.Add(actions, 0, 5);
        var footer = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle());
        status.Anchor = AnchorStyles.Left; status.Margin = new Padding(0, 3, 0, 0);
        status.Font = connection.Font = new Font("Segoe UI", 8.5F);
        help.SetToolTip(connection, "Daily Levels connects to TradingView on this computer.");
        skipped.AutoSizeMode = AutoSizeMode.GrowAndShrink; skipped.Margin = Padding.Empty;
        footer.Controls.Add(status, 0, 0); footer.Controls.Add(skipped, 1, 0);
        layout.Controls.Add(footer, 0, 6);
        // titleBar is added after layout, so it docks to the top first and layout fills the rest.
        Controls.Add(layout); Controls.Add(titleBar);

        // BuildGroups runs before UpdateActions, so Selected already sees the checkboxes.
        BuildGroups(); ApplyMini(); PaintTheme(); UpdateActions();
        draw.Click += async (_, _) => await RunLevels(false);
        clear.Click += async (_, _) => await RunLevels(true);
        connect.Click += async (_, _) => await OpenTradingView();
        timer.Tick += async (_, _) => await RefreshConnection();
        billingTimer.Tick += async (_, _) => await account.Tick(false);
        Activated += async (_, _) => await account.Tick(true);
        // Starts one account tick without waiting for it. Then it awaits the first connection
        // check before starting the poll timer, so the first check and the first timer tick do not
        // overlap.
        Shown += async (_, _) => { _ = account.Tick(false); billingTimer.Start(); await RefreshConnection(); if (!IsDisposed) timer.Start(); };
        FormClosing += (_, e) => {
            // The user cannot close the window while a worker call is in flight; other close
            // reasons go ahead. Cancelling lifetime stops the observer loop.
            if (busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            RememberBounds(); SaveSettings(); lifetime.Cancel();
        };
        FormClosed += (_, _) => { timer.Dispose(); billingTimer.Dispose(); help.Dispose(); account.Dispose(); };
    }
    /// <summary>
    /// Rebuilds the category list from scratch. It adds Basic levels, then, for non-Pro accounts, a
    /// collapsible Pro header with no rows, then one group per catalog group holding that group's
    /// non-basic levels. Those groups appear only for Pro accounts or when the Pro header is
    /// expanded. The old controls are disposed and boxes is refilled.
    /// </summary>
    private void BuildGroups() {
        categories.SuspendLayout();
        while (categories.Controls.Count > 0) categories.Controls[0].Dispose();
        boxes.Clear(); accountShortcut = null;
        var items = catalog.groups.SelectMany(g => g.levels).ToArray();
        BuildGroup("basic", "Basic levels", items.Where(x => x.basic));
        if (!account.Pro) BuildGroup("pro", "Pro levels", items.Where(x => !x.basic));
        foreach (var group in catalog.groups) BuildGroup(group.id, group.title, group.levels.Where(x => !x.basic),
            parentVisible: account.Pro || !settings.Collapsed.Contains("pro"));
        categories.ResumeLayout(true);
        // Widths are fitted after layout resumes, so the new rows match the viewport.
        FitCategoryRows();
    }

    /// <summary>
    /// Derives enabled states and texts from the shared flags and is called after state changes
    /// throughout the class. Draw needs a ready connection, a connected snapshot, no call in flight
    /// and at least one checked, enabled box. Clear needs the same conditions except the selection.
    /// </summary>
    private void UpdateActions() {
        var snapshot = ready && snapshotReady;
        categories.Enabled = !busy;
        draw.Enabled = snapshot && !busy && Selected.Any(); clear.Enabled = snapshot && !busy;
        connect.Enabled = !busy && !checking;
        billing.Enabled = restore.Enabled = account.Available && !busy;
        if (accountShortcut is not null) accountShortcut.Enabled = billing.Enabled;
        // When the drawn kinds differ from the checked ones, Draw becomes "Apply changes" and the
        // status says selections changed. Both keep their text while a call is in flight, as the
        // disabled list then reports every box disabled and so none selected.
        var changed = drawnKinds is not null && !drawnKinds.SetEquals(Selected);
        if (!busy) draw.Text = changed ? "Apply changes" : "Draw levels";
        skipped.Visible = !settings.Mini && omissions.Count > 0 && snapshotReady;
        // Hides the connection notice row once ready.
        if (connection.Parent is not null) connection.Parent.Visible = !ready;
        // The status shows failure first, then the last clear message, then "Selections changed",
        // then the summary. For example, a failed draw keeps its error until a checkbox change, a
        // scope change or a new command clears failure.
        if (!busy) status.Text = failure ?? lastClearMessage ?? (changed ? "Selections changed" : summary);
    }

    /// <summary>
    /// Polls the local setup. It finds the application path once, and again if that file
    /// disappears, then probes the worker port and looks for a running process. ready needs a
    /// running process and an endpoint reported as the expected application. The connection label
    /// takes the first matching message from: opening, connected, port in use, needs a local
    /// connection, closed. Afterwards it starts or stops the observer and may auto-launch on the
    /// first run.
    /// </summary>
    private async Task RefreshConnection() {
        // Skips overlapping polls and any poll during a worker call.
        if (checking || busy || IsDisposed) return; checking = true;
        try {
            using var host = new WindowsHost();
            // The search runs on the thread pool, and the code after the await continues on the UI
            // thread.
            if (application is null || !File.Exists(application))
                application = await Task.Run(() => host.FindApplication(null));
            var endpoint = await host.Probe(Worker.Port);
            if (IsDisposed) return;
            running = host.FindRunning(application!).Count > 0;
            ready = running && endpoint == EndpointState.TradingView;
            portAvailable = endpoint == EndpointState.Unavailable;
            if (ready) openingUntil = default;
            // Within 30 seconds of a cold launch, a free port with no connection reads as the
            // opening message instead of the closed message.
            var opening = !ready && portAvailable && DateTime.UtcNow < openingUntil;
            connection.ForeColor = ready ? Colors.Connected : Colors.Muted;
            connection.Text = opening ? "Opening TradingView…" : ready ? "●  TradingView connected" : !portAvailable ? "Connection port in use" : running ? "TradingView needs a local connection" : "TradingView is closed";
            connect.Text = running ? "Restart TradingView…" : "Open TradingView";
            // The launch or restart button appears only when not ready, not already opening, the
            // port is free and the worker port equals the fixed value compared here.
            connect.Visible = !ready && !opening && portAvailable && Worker.Port == 9222;
        }
        catch (Exception error) { if (IsDisposed) return; ready = false; portAvailable = false; connection.Text = "TradingView unavailable"; help.SetToolTip(connection, error.Message); connect.Visible = false; }
        finally {
            checking = false;
            if (!IsDisposed) {
                // MaintainObserver runs after each poll, so the observer starts and stops with
                // ready.
                MaintainObserver();
                UpdateActions();
            }
        }
        // Auto-launch needs the first poll to reach this line, the setting to be on, the
        // application not running and the port free. initial is cleared whether or not a launch
        // happens, so this runs at most once.
        var starting = initial && Worker.Port == 9222 && settings.OpenOnStartup && !running && portAvailable; initial = false;
        if (starting) await OpenTradingView();
    }

    /// <summary>
    /// Launches the application with remote debugging on the worker port, or restarts a running
    /// instance through Launcher after the user confirms. It does nothing when the port is already
    /// taken. A cold launch sets a 30-second opening window for the connection label. Every attempt
    /// that passes the first guard ends with a fresh RefreshConnection.
    /// </summary>
    private async Task OpenTradingView() {
        if (busy || checking || application is null) return;
        busy = true; UpdateActions();
        try {
            using var host = new WindowsHost();
            // The port is probed again here, since it can change between polls.
            if (await host.Probe(Worker.Port) != EndpointState.Unavailable) return;
            if (host.FindRunning(application).Count > 0) {
                // Cancel is the default button, so pressing Enter does not restart the
                // application.
                if (MessageBox.Show(this,
                        "Restart TradingView to connect Daily Levels? Save any chart changes first.",
                        "Restart TradingView?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                await Launcher.Run(new() { Application = application, Port = Worker.Port }, host, new LauncherClock());
            } else {
                // The debugging endpoint is bound to the loopback address.
                host.Start(application,
                    "--remote-debugging-address=127.0.0.1",
                    $"--remote-debugging-port={Worker.Port}");
                openingUntil = DateTime.UtcNow.AddSeconds(30);
            }
        } catch (Exception error) { MessageBox.Show(this, error.Message, "TradingView connection"); }
        finally { busy = false; await RefreshConnection(); }
    }

    /// <summary>
    /// Sends a draw or clear command to the worker. Clearing with the include-all setting needs a
    /// known target and scope and a confirmation; the captured values are then passed both as
    /// expected arguments and as the call's target and scope. Drawing needs the disclosure
    /// acknowledged once, which is recorded as DisclosureVersion 1. The result updates
    /// lastClearMessage or summary, errors go to failure, and a fresh connection poll follows.
    /// </summary>
    private async Task RunLevels(bool clearing) {
        if (!ready || !snapshotReady || busy) return;
        var clearAll = clearing && settings.IncludeUnownedDrawingsWhenClearing;
        // Target and scope are captured before any dialog opens, because snapshots can change them
        // while a dialog is showing.
        var expectedTarget = targetId; var expectedScope = scope;
        if (clearAll) {
            if (string.IsNullOrEmpty(expectedTarget) || string.IsNullOrEmpty(expectedScope)) {
                failure = "Open a chart in TradingView before clearing all drawings.";
                UpdateActions();
                return;
            }
            if (MessageBox.Show(this,
                    "This removes every drawing in the selected pane, including manual drawings and drawings synced from another device.",
                    $"Clear all drawings on {chartSymbol} · Chart {chartPane}?",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        }
        if (!clearing && settings.DisclosureVersion < 1) {
            if (MessageBox.Show(this, Disclosure + "\n\nChoose OK to acknowledge and draw.",
                    "Before you use Daily Levels", MessageBoxButtons.OKCancel, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            settings.DisclosureVersion = 1; SaveSettings();
        }
        // For checked kinds a and b, drawing sends "--panel --theme dark --level-types a b" when
        // the theme is dark. Clearing sends only "--clear", with the clear-all arguments appended
        // below when they apply.
        var arguments = clearing
            ? ["--clear"]
            : (new[] { "--panel", "--theme", settings.Theme, "--level-types" }).Concat(Selected).ToArray();
        if (clearAll)
            arguments = [.. arguments, "--clear-unowned",
                "--expected-clear-scope", expectedScope!, "--expected-clear-target", expectedTarget!];
        busy = true; failure = null; UpdateActions();
        // Shown right away. UpdateActions leaves the status alone while busy, so this text stays
        // until the call ends.
        status.Text = clearAll ? "Clearing all drawings in the selected pane…" : clearing ? "Clearing Daily Levels drawings…" : "Reading the selected pane…";
        try {
            var result = await Worker.Call("daily_levels", arguments,
                targetId: clearAll ? expectedTarget : targetId,
                scope: clearAll ? expectedScope : scope);
            if (clearing) {
                var removed = result.GetProperty("removed").GetInt32();
                // One removed drawing gives "1 drawing cleared on ABC.", three give "3 drawings
                // cleared on ABC.". For zero, the message depends on whether all drawings were
                // targeted.
                lastClearMessage = removed != 0
                    ? $"{removed} {(removed == 1 ? "drawing" : "drawings")} cleared on {result.GetProperty("symbol")}."
                    : clearAll ? "No drawings found on this chart." : "No Daily Levels drawings found on this chart.";
            }
            else { lastClearMessage = null; summary = $"{result.GetProperty("levels").GetArrayLength()} levels drawn on {result.GetProperty("symbol")}."; }
        } catch (Exception drawError) { failure = drawError.Message; }
        finally { busy = false; UpdateActions(); await RefreshConnection(); }
    }

    /// <summary>
    /// Palette from the saved theme; any value other than dark means light.
    /// </summary>
    private Palette Colors => settings.Theme == "dark" ? Palette.Dark : Palette.Light;

    /// <summary>
    /// Replaces the tab control's own headers with the two NavButtons. A click selects that
    /// button's tab, and Left or Right switches to the other tab, since 1 - index swaps 0 and 1.
    /// The tab control is undocked and placed by PositionTabStrip so its header strip falls outside
    /// tabBody.
    /// </summary>
    private void BuildNavigation() {
        navigation.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var index = 0; index < tabs.TabCount; index++) {
            // Copies the loop index so each closure keeps its own value rather than the shared
            // loop variable.
            var selected = index;
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var button = tabButtons[index];
            button.Text = tabs.TabPages[index].Text; button.AccessibleRole = AccessibleRole.PushButton; button.Dock = DockStyle.Fill; button.AutoSize = false;
            button.Padding = new Padding(0, 1, 0, 1); button.Margin = Padding.Empty; button.LeftSegment = index == 0;
            button.Click += (_, _) => tabs.SelectedIndex = selected;
            button.KeyDown += (_, e) => {
                if (e.KeyCode is Keys.Left or Keys.Right) {
                    tabs.SelectedIndex = 1 - selected;
                    tabButtons[1 - selected].Focus();
                    e.Handled = true;
                }
            };
            navigation.Controls.Add(button, index, 0);
        }
        tabs.Dock = DockStyle.None;
        tabBody.Controls.Add(tabs); tabBody.Resize += (_, _) => PositionTabStrip();
        tabs.HandleCreated += (_, _) => PositionTabStrip();
        // StyleTabs restyles the buttons whenever the selected tab changes, whether by click, key
        // or code.
        tabs.SelectedIndexChanged += (_, _) => StyleTabs();
    }

    /// <summary>
    /// Gives the selected tab's button the accent face with white text and marks it active; the
    /// other button gets the neutral face.
    /// </summary>
    private void StyleTabs() {
        for (var index = 0; index < tabButtons.Length; index++) {
            var button = tabButtons[index]; var selected = tabs.SelectedIndex == index;
            button.Active = selected; button.BackColor = selected ? Colors.Accent : ButtonFace;
            button.ForeColor = selected ? Color.White : Colors.Text;
            button.FlatAppearance.BorderSize = 0; button.Invalidate();
            button.AccessibleDescription = selected ? "Selected tab" : "Select tab";
        }
    }

    private Color LinkColor => settings.Theme == "dark" ? Color.FromArgb(136, 186, 255) : Colors.Accent;
    /// <summary>
    /// These values match the NavButton track colours in ActionButton.OnPaint, so the inactive
    /// segment blends into the track.
    /// </summary>
    private Color ButtonFace => settings.Theme == "dark" ? Color.FromArgb(57, 55, 66) : Color.FromArgb(228, 227, 233);

    /// <summary>
    /// Sets each category child to the viewport width minus the flow panel's horizontal padding and
    /// the child's own margin, never below 1. For example, a 400-pixel viewport with padding 1 and
    /// 3 gives a margin-less row 396 pixels.
    /// </summary>
    private void FitCategoryRows() {
        var contentWidth = Math.Max(1, categoryViewport.ClientSize.Width - categories.Padding.Horizontal);
        foreach (Control child in categories.Controls) child.Width = Math.Max(1, contentWidth - child.Margin.Horizontal);
    }

    /// <summary>
    /// Builds a modal legend from catalog.legend, one line sample beside each title and
    /// explanation. The using declaration disposes the form when the dialog closes.
    /// </summary>
    private void ShowLegend() {
        using var legend = new Form { Text = "Drawing legend", Size = new Size(510, 520), StartPosition = FormStartPosition.CenterParent };
        var entries = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        legend.Controls.Add(entries);
        foreach (var entry in catalog.legend) {
            var row = Row(); row.Dock = DockStyle.None;
            var sample = Sample(entry.colors, entry.linestyle, true);
            var picture = new PictureBox { Size = sample.Size, Image = sample };
            // A PictureBox does not dispose its Image, so the bitmap is disposed together with the
            // picture box.
            picture.Disposed += (_, _) => sample.Dispose();
            row.Controls.Add(picture);
            row.Controls.Add(new Label { Text = entry.title + Environment.NewLine + entry.explanation, AutoSize = true, MaximumSize = new Size(390, 0) });
            entries.Controls.Add(row);
        }
        // Themes the new form before it is shown.
        PaintControl(legend); legend.ShowDialog(this);
    }

    /// <summary>
    /// Draws 34 by 16 preview lines, one per colour, spaced evenly: with two colours y is 16/3 and
    /// 32/3, truncated to 5 and 10. When map is set and the theme is light, each colour is looked
    /// up in catalog.lightColors by its lowercase form and kept as it is when there is no mapping.
    /// </summary>
    private Bitmap Sample(string[] colors, int style, bool map) {
        var bitmap = new Bitmap(34, 16);
        using var g = Graphics.FromImage(bitmap);
        for (var index = 0; index < colors.Length; index++) {
            var color = colors[index]; if (map && settings.Theme == "light") color = catalog.lightColors.GetValueOrDefault(color.ToLowerInvariant(), color);
            using var pen = new Pen(ColorTranslator.FromHtml(color), 2.0F) { DashStyle = style == 1 ? System.Drawing.Drawing2D.DashStyle.Dot : style == 2 ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid };
            var y = (index + 1) * 16 / (colors.Length + 1); g.DrawLine(pen, 1, y, 32, y);
        }
        return bitmap;
    }

    /// <summary>
    /// Lists each skipped kind by its catalog title, or by the raw kind when it has no title,
    /// followed by its reason. Kinds must be unique across the catalog, because ToDictionary throws
    /// on a repeated key.
    /// </summary>
    private void ShowOmissions() {
        var names = catalog.groups.SelectMany(g => g.levels).ToDictionary(l => l.kind, l => l.title);
        MessageBox.Show(this, string.Join("\n\n", omissions.Select(k => $"{names.GetValueOrDefault(k.Key, k.Key)}\n{k.Value}")), "Skipped on the last Draw");
    }

    /// <summary>
    /// Auto-sizing, wrapping flow row used for the connection notice and the legend entries.
    /// </summary>
    private static FlowLayoutPanel Row() => new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = true };

    /// <summary>
    /// Evaluated each time it is read, so it always reflects the current box states.
    /// </summary>
    private IEnumerable<string> Selected =>
        boxes.Where(p => p.Value.Enabled && p.Value.Checked).Select(p => p.Key);

    /// <summary>
    /// Saves the window rectangle under the current mode's key. Minimised and maximised states are
    /// skipped, so only a normal rectangle is restored later.
    /// </summary>
    private void RememberBounds() {
        if (WindowState != FormWindowState.Normal) return;
        if (settings.Mini) settings.MiniBounds = Bounds; else settings.Bounds = Bounds;
    }

    /// <summary>
    /// Switches between full and mini layouts. Mini hides navigation, tabs and heading, collapses
    /// rows 3 and 4 to zero, tightens the padding and lowers the minimum size. The mode's saved
    /// bounds are restored only if some screen's working area shows at least 120 by 90 pixels of
    /// them; otherwise a default size is used.
    /// </summary>
    private void ApplyMini() {
        navigation.Visible = tabBody.Visible = !settings.Mini;
        layout.RowStyles[3].SizeType = SizeType.Absolute; layout.RowStyles[3].Height = settings.Mini ? 0 : LogicalToDeviceUnits(37);
        layout.RowStyles[4].SizeType = settings.Mini ? SizeType.Absolute : SizeType.Percent; layout.RowStyles[4].Height = settings.Mini ? 0 : 100;
        layout.RowStyles[5].SizeType = SizeType.Absolute; layout.RowStyles[5].Height = LogicalToDeviceUnits(39);
        heading.Visible = !settings.Mini; layout.Padding = settings.Mini ? new Padding(10, 3, 10, 6) : new Padding(15, 8, 15, 10);
        // Mini sizes are scaled for DPI here, while the full-mode sizes are used as literal
        // pixels.
        MinimumSize = settings.Mini ? LogicalToDeviceUnits(new Size(350, 245)) : new Size(445, 410);
        var bounds = settings.Mini ? settings.MiniBounds : settings.Bounds;
        if (bounds is { } r && Screen.AllScreens.Any(s => { var visible = Rectangle.Intersect(s.WorkingArea, r); return visible.Width >= 120 && visible.Height >= 90; })) { StartPosition = FormStartPosition.Manual; Bounds = r; }
        else Size = settings.Mini ? LogicalToDeviceUnits(new Size(405, 245)) : new Size(510, 700);
        UpdateChartHeading();
        UpdateActions();
    }

    /// <summary>
    /// Save failures are reported in a message box instead of thrown, so the calling handler
    /// carries on.
    /// </summary>
    private void SaveSettings() {
        try { settings.Save(); } catch (Exception error) { MessageBox.Show(this, error.Message, "Could not save Daily Levels settings"); }
    }

    /// <summary>
    /// Passed to Account as its change callback. The category list and theme are rebuilt only when
    /// the Pro state really changes; the labels and actions are refreshed every time.
    /// </summary>
    private void AccountChanged() {
        if (IsDisposed) return;
        billing.Text = account.ActionTitle; if (accountShortcut is not null) accountShortcut.Text = account.ActionTitle;
        if (displayedPro != account.Pro) { displayedPro = account.Pro; BuildGroups(); PaintTheme(); }
        UpdateActions();
    }
    /// <summary>
    /// Adds one collapsible group: a divider when something comes before it, a header that toggles
    /// the key in settings.Collapsed and rebuilds everything, and one row per level with a checkbox
    /// and an info button. Empty or hidden groups add nothing. The basic header also carries the
    /// account shortcut, and the pro group stops after its header.
    /// </summary>
    private void BuildGroup(string key, string title, IEnumerable<Category> items, bool parentVisible = true) {
        var list = items.ToArray(); if (!parentVisible || list.Length == 0) return;
        var expanded = !settings.Collapsed.Contains(key);
        var toggle = new Button { AutoSize = false, Height = LogicalToDeviceUnits(28), Font = groupFont, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Text = (expanded ? "▾  " : "▸  ") + title, AccessibleName = title, Margin = new Padding(0, 5, 0, 1) };
        toggle.FlatAppearance.BorderSize = 0;
        // HashSet.Add returns false when the key is already present, and the key is then removed,
        // so one click toggles the collapsed state.
        toggle.Click += (_, _) => { if (!settings.Collapsed.Add(key)) settings.Collapsed.Remove(key); SaveSettings(); BuildGroups(); PaintTheme(); UpdateActions(); };
        if (categories.Controls.Count > 0) categories.Controls.Add(new Panel { Tag = "divider", Height = LogicalToDeviceUnits(1), Margin = new Padding(0, 4, 0, 2) });
        if (key == "basic") {
            var heading = new TableLayoutPanel { ColumnCount = 2, Height = LogicalToDeviceUnits(29), Margin = Padding.Empty };
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            heading.ColumnStyles.Add(new ColumnStyle());
            toggle.Margin = Padding.Empty; toggle.Dock = DockStyle.Fill;
            accountShortcut = new ActionButton {
                Text = account.ActionTitle, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right, Margin = Padding.Empty };
            accountShortcut.Click += async (_, _) => await account.Perform(false);
            heading.Controls.Add(toggle, 0, 0); heading.Controls.Add(accountShortcut, 1, 0);
            categories.Controls.Add(heading);
        } else categories.Controls.Add(toggle);
        if (key == "pro") return;
        foreach (var level in list) {
            var available = level.basic || account.Pro;
            // Rows are created hidden when the group is collapsed.
            var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Height = LogicalToDeviceUnits(24), Visible = expanded, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle());
            // An unavailable level is disabled, labelled Pro and unchecked whatever its saved
            // selection. An available one uses its saved selection, or the catalog's defaultOn
            // when nothing is saved.
            var box = new LevelCheckBox {
                Text = level.title + (available ? "" : "  ·  Pro"), Dock = DockStyle.Fill,
                Margin = new Padding(6, 0, 0, 0),
                AutoEllipsis = true, Enabled = available,
                AccessibleDescription = level.explanation,
                Checked = available && settings.Selections.GetValueOrDefault(level.kind, level.defaultOn) };
            var info = new InfoButton { Dock = DockStyle.Fill, Width = LogicalToDeviceUnits(30), Margin = Padding.Empty, AccessibleName = "Explain " + level.title };
            help.SetToolTip(info, level.explanation);
            info.Click += (_, _) => MessageBox.Show(this, level.explanation, level.title);
            help.SetToolTip(box, level.explanation);
            // Each toggle saves the choice and clears failure, so the status line returns to the
            // selection state.
            box.CheckedChanged += (_, _) => { settings.Selections[level.kind] = box.Checked; SaveSettings(); failure = null; UpdateActions(); };
            // boxes.Add throws if a kind appears twice in the built groups.
            boxes.Add(level.kind, box); row.Controls.AddRange([box, info]); categories.Controls.Add(row);
        }
    }
    /// <summary>
    /// Hides the tab control's header strip by moving the control up and left by its display
    /// rectangle offsets and enlarging it by the same amounts. Only the page area then shows inside
    /// tabBody. For example, display left 4 and top 24 in a 300 by 200 body give bounds (-4, -24,
    /// 308, 228). Nothing happens while the display rectangle's top is not positive.
    /// </summary>
    private void PositionTabStrip() {
        var d = tabs.DisplayRectangle;
        if (d.Top <= 0) return;
        tabs.SetBounds(-d.Left, -d.Top, tabBody.ClientSize.Width + 2 * d.Left, tabBody.ClientSize.Height + d.Top + d.Left);
    }

    /// <summary>
    /// Reapplies the theme everywhere: the title bar through a window manager attribute on
    /// supported Windows builds, colours on every control, the tab buttons, scroll bar themes for
    /// controls that have handles, the menu renderer and the connection label colour.
    /// </summary>
    private void PaintTheme() {
        if (IsHandleCreated && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) {
            var v = settings.Theme == "dark" ? 1 : 0;
            DwmSetWindowAttribute(Handle, 20, ref v, sizeof(int));
        }
        PaintControl(this);
        StyleTabs();
        foreach (var widget in ThemedScrollControls()) if (widget.IsHandleCreated) ThemeScroll(widget);
        if (MainMenuStrip is not null) MainMenuStrip.Renderer = new ToolStripProfessionalRenderer(new MenuColors(Colors));
        connection.ForeColor = ready ? Colors.Connected : Colors.Muted;
    }

    /// <summary>
    /// Assigns theme colours recursively. Controls in the category area or the details drawer, the
    /// empty-state label, text boxes and tab pages get the surface colour; everything else gets the
    /// canvas colour. Specific controls then get overrides, and later rules win, so non-button
    /// controls in the category area end up with the canvas colour.
    /// </summary>
    private void PaintControl(Control control) {
        var colors = Colors;
        var inCategories = ReferenceEquals(control, categoryViewport) || categoryViewport.Contains(control);
        var framed = inCategories || ReferenceEquals(control, drawer) ||
            drawer.Contains(control) || ReferenceEquals(control, emptyLevels) ||
            control is TextBox or TabPage;
        control.BackColor = framed ? colors.Surface : colors.Canvas;
        control.ForeColor = colors.Text;
        if (control is Button button) {
            button.UseVisualStyleBackColor = false; button.FlatStyle = FlatStyle.Flat;
            // A category toggle is recognised as a named plain button inside categories; info and
            // action buttons are excluded.
            var categoryToggle = button.AccessibleName is not null && categories.Contains(button) && button is not InfoButton and not ActionButton;
            button.FlatAppearance.BorderSize = categoryToggle || button is InfoButton ? 0 : 1;
            button.FlatAppearance.BorderColor = colors.Line;
            button.BackColor = button == draw ? colors.Accent : button is ActionButton ? ButtonFace : categoryToggle || button is InfoButton ? colors.Canvas : colors.Surface;
            button.ForeColor = button == draw ? Color.White : button is InfoButton ? colors.Muted : colors.Text;
            // The hover colour is 12 percent lighter than the face chosen above.
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(button.BackColor, .12F);
        }
        if ((ReferenceEquals(control, closeDetails) || ReferenceEquals(control, skipped)) && control is Button linkButton) {
            linkButton.BackColor = ReferenceEquals(control, skipped) ? colors.Canvas : colors.Surface;
            linkButton.FlatAppearance.BorderSize = 0; linkButton.ForeColor = LinkColor;
        }
        if (ReferenceEquals(control, levels)) {
            levels.BackgroundColor = colors.Surface; levels.GridColor = colors.Line;
            levels.DefaultCellStyle.BackColor = colors.Surface;
            levels.DefaultCellStyle.ForeColor = colors.Text;
            levels.AlternatingRowsDefaultCellStyle.BackColor = settings.Theme == "dark" ? Color.FromArgb(49, 48, 57) : Color.FromArgb(245, 244, 248);
            levels.DefaultCellStyle.SelectionBackColor = settings.Theme == "dark" ? Color.FromArgb(48, 75, 114) : Color.FromArgb(215, 233, 252);
            levels.DefaultCellStyle.SelectionForeColor = colors.Text;
            var header = levels.ColumnHeadersDefaultCellStyle;
            header.BackColor = header.SelectionBackColor = ButtonFace;
            header.ForeColor = header.SelectionForeColor = colors.Muted;
        }
        if (inCategories && control is not Button) control.BackColor = colors.Canvas;
        if (control.Tag as string == "divider") control.BackColor = colors.Line;
        if (ReferenceEquals(control, inspectorHint)) { control.ForeColor = colors.Muted; control.BackColor = colors.Canvas; }
        if (ReferenceEquals(control, inspector) || ReferenceEquals(control, results)) control.BackColor = colors.Canvas;
        if (ReferenceEquals(control, emptyLevels)) control.ForeColor = colors.Muted;
        if (ReferenceEquals(control, status) || ReferenceEquals(control, connection)) control.ForeColor = colors.Muted;
        if (ReferenceEquals(control, context)) control.ForeColor = colors.Muted;
        foreach (Control child in control.Controls) PaintControl(child);
    }
    /// <summary>
    /// Also includes any scroll bar child controls the grid has when this is enumerated.
    /// </summary>
    private IEnumerable<Control> ThemedScrollControls() =>
        new Control[] { categoryViewport, levels, details }.Concat(levels.Controls.OfType<ScrollBar>());

    /// <summary>
    /// Applies the dark or light explorer theme to the control's scroll bars. Callers invoke it
    /// only once the handle exists.
    /// </summary>
    private void ThemeScroll(Control control)
        => SetWindowTheme(control.Handle, settings.Theme == "dark" ? "DarkMode_Explorer" : "Explorer", null);
}
