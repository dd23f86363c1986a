using System.Runtime.InteropServices;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;

namespace VelleTia;

class Program
{
    static void Main(string[] args)
    {
        // Launch partner's readiness marker. Written once the window has been
        // open for five seconds, so a launch that crashes early never reports
        // success.
        var readyFile = Environment.GetEnvironmentVariable("WELMELIX_READY_FILE");
        if (!string.IsNullOrEmpty(readyFile))
        {
            // Removing the variable from this process keeps any process it starts later from
            // inheriting the path and writing the marker on its behalf.
            Environment.SetEnvironmentVariable("WELMELIX_READY_FILE", null);
            object? readyTimer = null;
            ReactorApp.WindowOpened += (_, _) =>
            {
                // WindowOpened fires at window creation, before the first
                // paint. Schedule a single 5-second timer once the window
                // opens and write the ready file when it ticks; a crash or
                // kill before then never writes the marker.
                if (readyTimer is not null) return;
                var t = ReactorApp.UIDispatcher.CreateTimer();
                t.Interval = TimeSpan.FromSeconds(5);
                // One tick is enough because the marker only needs to exist; a repeating timer
                // would rewrite it every five seconds.
                t.IsRepeating = false;
                t.Tick += (_, _) =>
                {
                    try
                    {
                        File.WriteAllText(readyFile, "started");
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException)
                    {
                        // Best-effort — if the partner dir is
                        // gone the spawn watcher has
                        // already given up, so failing is fine.
                    }
                };
                t.Start();
                // Storing the timer keeps a reference to it and makes any later WindowOpened
                // return early, so only one timer is ever scheduled.
                readyTimer = t;
            };
        }

        // Installed by Setup: clean up after it in the background once it is done.
        if (SelfUpdate.InstalledBySetup)
            Task.Run(() => SelfUpdate.CleanUpWhenSetupIsDone());

        var window = new WindowSpec
        {
            Title = "Midnight Club: Los Angeles",
            Width = Paths.Mode == LaunchMode.Wizard ? 860 : 920,
            Height = Paths.Mode == LaunchMode.Wizard ? 820 : 800,
            MinWidth = 720,
            MinHeight = 600,
            Backdrop = BackdropChoice.Of(BackdropKind.Acrylic),
            Icon = File.Exists(Paths.Icon) ? WindowIcon.FromPath(Paths.Icon) : null,
            StartPosition = WindowStartPosition.CenterScreen,
        };

        if (Paths.Mode == LaunchMode.Wizard)
            ReactorApp.Run<WizardApp>(window);
        else
            ReactorApp.Run<LauncherApp>(window);
    }
}
