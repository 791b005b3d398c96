/*
 * Checks that panel settings survive a save and fall back to defaults, and that account state
 * gates the Pro kinds the panel offers. Each test instance points XDG_CONFIG_HOME at a fresh temp
 * folder, and the corrupt-file case writes into DailyLevels/settings.json under it. Message boxes
 * that the account shows are closed by a WinForms timer, so the awaited calls can return.
 */
using System.Reflection;
using PrineVik.DailyLevels;
using Windows.Services.Store;

// The tests share environment variables and the TradingView stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DailyLevels.Tests;

public sealed class PanelTests {
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "daily-levels-" + Guid.NewGuid().ToString("N"));

    public PanelTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);

    [Fact]
    public void Settings_survive_a_save_and_fall_back_to_defaults_on_a_corrupt_file() {
        var settings = Settings.Load();
        settings.Theme = "light"; settings.Mini = true; settings.Collapsed.Add("pro");
        settings.Selections["prior_mid"] = true; settings.MiniBounds = new Rectangle(10, 20, 400, 250);
        settings.Save();

        var loaded = Settings.Load();
        Assert.Equal(("light", true, new Rectangle(10, 20, 400, 250)), (loaded.Theme, loaded.Mini, loaded.MiniBounds!.Value));
        Assert.Contains("pro", loaded.Collapsed);
        Assert.True(loaded.Selections["prior_mid"]);
        // Bounds was never set, so it loads as null.
        Assert.Null(loaded.Bounds);

        // Overwrites the saved file with invalid JSON; Load must return defaults, a dark theme and
        // not mini.
        File.WriteAllText(Path.Combine(folder, "DailyLevels", "settings.json"), "{ not json");
        var fallback = Settings.Load();
        Assert.Equal(("dark", false), (fallback.Theme, fallback.Mini));
    }

    [Fact]
    public void The_panel_offers_the_catalog_kinds_with_Pro_kinds_disabled_for_an_unpaid_account() {
        using var panel = new LevelsPanel();
        var boxes = Boxes(panel);
        // With nothing granted, only the three prior kinds other than the midpoint are enabled,
        // and no disabled Pro box starts checked.
        Assert.Equal(["Prior high", "Prior low", "Prior close"], boxes.Where(b => b.Enabled).Select(b => b.Text));
        Assert.Equal(["Prior midpoint  ·  Pro", "Premarket high  ·  Pro", "Premarket low  ·  Pro"],
            boxes.Where(b => !b.Enabled).Select(b => b.Text));
        Assert.DoesNotContain(boxes, b => !b.Enabled && b.Checked);
    }

    [Fact]
    public async Task An_unpaid_account_stays_basic_and_its_purchase_is_not_completed() {
        var changes = 0;
        using var owner = new Form();
        using var account = new Account(owner, () => changes++, new StoreContext());
        await account.Tick(false);
        Assert.Equal((false, true, 1), (account.Pro, account.Available, changes));

        // Each call shows a message box titled Daily Levels Pro, and Dismissed closes it; the
        // string asserted is the message the call returns.
        Assert.Equal("The purchase was not completed.", await Dismissed(() => account.Perform(false)));
        Assert.Equal("No Pro purchase was found for this Microsoft account.", await Dismissed(() => account.Perform(true)));
        Assert.False(account.Pro);
    }

    [Fact]
    public async Task A_bought_add_on_makes_the_account_Pro_and_enables_the_panels_Pro_kinds() {
        var changes = 0;
        var store = new StoreContext();
        // Granting the add-on id before the Tick makes this account Pro.
        store.Grant(Account.ProStoreId);
        using var owner = new Form();
        using (var account = new Account(owner, () => changes++, store)) {
            await account.Tick(true);
            Assert.Equal((true, 1), (account.Pro, changes));
        }

        using var panel = new LevelsPanel();
        // The grant goes to StoreContext.GetDefault(), the store the panel's account is expected
        // to consult. The panel's private account field is reached through reflection to run one
        // Tick.
        StoreContext.GetDefault().Grant(Account.ProStoreId);
        await ((Account)typeof(LevelsPanel).GetField("account", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel)).Tick(false);
        Assert.All(Boxes(panel), box => Assert.True(box.Enabled, box.Text));
        // Once enabled, Premarket high also shows as checked.
        Assert.Contains(Boxes(panel), box => box.Text == "Premarket high" && box.Checked);
    }

    /// <summary>
    /// Collects LevelCheckBox controls at any depth, matched by type name; other check boxes are
    /// skipped.
    /// </summary>
    private static List<CheckBox> Boxes(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child =>
            child is CheckBox box && box.GetType().Name == "LevelCheckBox" ? [box] : Boxes(child)).ToList();

    // Runs the action while a timer closes the message box it shows.
    private static async Task<string> Dismissed(Func<Task<string>> action) {
        // A WinForms timer ticks on the UI thread, so it keeps firing while the message box runs
        // its modal loop. Every 200 ms it closes any open form titled Daily Levels Pro, until it
        // is disposed.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) => {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Daily Levels Pro").ToList()) form.Close();
        };
        timer.Start();
        return await action();
    }
}
