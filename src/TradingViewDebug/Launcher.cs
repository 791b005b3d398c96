/*
 * Restarts TradingView so its debugging endpoint is open. It asks every running copy to close,
 * kills any still running after ten seconds, and starts the program with the loopback debugging
 * flags. It then polls Probe for up to thirty seconds until the port answers as TradingView. Every
 * wait goes through LauncherClock and the shared Until loop, so the timing can be driven from
 * outside.
 */
namespace TradingViewDebug;

/// <summary>What Launcher.Run starts: TradingView's program file and the debugging port it opens.</summary>
internal sealed class LaunchOptions {
    public string Application { get; init; } = "";
    public int Port { get; init; }
}

/// <summary>The time and the waits of a launch.</summary>
internal sealed class LauncherClock {
    internal DateTime UtcNow => DateTime.UtcNow;
    internal Task Delay(TimeSpan span) => Task.Delay(span);
}

/// <summary>Restarts TradingView Desktop with its local debugging endpoint open.</summary>
internal static class Launcher {
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(250);

    internal static async Task Run(LaunchOptions options, WindowsHost host, LauncherClock clock) {
        foreach (var process in host.FindRunning(options.Application)) process.CloseMainWindow();
        // CloseMainWindow only asks a process to close; Kill is used only for processes that
        // outlive the ten-second grace period.
        if (!await Until(clock, TimeSpan.FromSeconds(10), Closed)) {
            foreach (var process in host.FindRunning(options.Application)) {
                try { process.Kill(); } catch (InvalidOperationException) { } // it ended in between
            }
            if (!await Until(clock, TimeSpan.FromSeconds(10), Closed))
                throw new InvalidOperationException("TradingView did not close. Close it, then choose Open TradingView.");
        }
        host.Start(options.Application, "--remote-debugging-address=127.0.0.1", $"--remote-debugging-port={options.Port}");
        if (!await Until(clock, TimeSpan.FromSeconds(30), async () => await host.Probe(options.Port) == EndpointState.TradingView))
            throw new InvalidOperationException("TradingView started without its local connection. Close TradingView and try again.");

        Task<bool> Closed() => Task.FromResult(host.FindRunning(options.Application).Count == 0);
    }

    /// <summary>
    /// Polls done before any pause, so a condition that is already true returns at once. The limit
    /// is checked only after a failed poll, so done always runs at least once, and the last poll
    /// can fall up to one Step past the limit.
    /// </summary>
    private static async Task<bool> Until(LauncherClock clock, TimeSpan limit, Func<Task<bool>> done) {
        var end = clock.UtcNow + limit;
        while (!await done()) {
            if (clock.UtcNow >= end) return false;
            await clock.Delay(Step);
        }
        return true;
    }
}
