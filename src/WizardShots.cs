using Microsoft.UI.Reactor;
using VelleTia.Setup;

namespace VelleTia;

/// <summary>
/// With the development option WELMELIX_SHOTS, a capture of the window into that folder at each call, the files
/// numbered in order and named by what is on the window.
/// </summary>
internal static class WizardShots
{
    private static int taken;

    public static async Task TakeAsync(string name)
    {
        if (DevOptions.Current.ShotsDir is not { } folder || ReactorApp.PrimaryWindow is not { } window) return;
        var capture = await window.CaptureAsync();
        try
        {
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, $"{Interlocked.Increment(ref taken):000}-{name}.txt"), capture);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A capture that can't be saved is left out; the run goes on.
        }
    }
}
