/*
 * Holds the launcher's rows for welmelix.toml as static GameSetting and LevelSetting values, with
 * helpers that fit some rows to the parsed file, the display's refresh rate, the GPU's PCI vendor
 * id and a recommended graphics API. GraphicsFor builds the graphics rows on each call, swapping
 * in the row from FrameRateFor, a LowLatencyFor row and a GraphicsApiFor row among the fixed ones;
 * the HDR, game and controller rows are fixed arrays. FsrRuntimeBuilt ties rows to the build
 * folder: FrameGenerationOn calls it, and the Offered predicates of the anti-aliasing, upscaling
 * and frame generation rows hide FSR choices through it. File values are matched to cards through
 * SettingValues.Parse and SettingValues.Same, so each card's value type matters.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VelleTia;

/// <summary>The settings the launcher shows and writes to the game's welmelix.toml: the graphics, HDR, game and
/// controller rows, each with its key, choices, default and info text.</summary>
static class GameSettings
{
    /// <summary>The info card of the extra options field, passed to the game every time it starts.</summary>
    public const string ExtraArgumentsInfo =
        "Extra options passed to the game every time it starts, for troubleshooting or settings the launcher doesn't " +
        "show, such as --log_file=run.log. They win over everything above and over the pause menu. An option typed " +
        "twice counts once, with its last value. Leave it empty unless you need something specific.";

    /// <summary>
    /// Info text for the launcher's update check option. Like the other Info constants here, it is
    /// only a string: it has no key, choices or default of its own, and it is not part of any row
    /// array below.
    /// </summary>
    public const string CheckForUpdatesInfo =
        "Looks for a new version of the fork on GitHub when the launcher opens. It downloads nothing by itself; " +
        "updating, which rebuilds the game in a few minutes, is up to you.";

    /// <summary>
    /// Info text for closing the launcher once the game is running. It says settings are locked
    /// while the game runs; GameIsRunning below tells whether the game is running, by process name.
    /// </summary>
    public const string CloseOnLaunchInfo =
        "Closes this window once the game is running. Turn it off to keep the launcher open while you play; its " +
        "settings are locked until the game closes.";

    /// <summary>
    /// Info text for the automatic start option, kept as a single-sentence constant like the two
    /// above.
    /// </summary>
    public const string AutoPlayInfo =
        "Starts the game a few seconds after the launcher opens, when it's up to date, with a countdown you can cancel.";

    /// <summary>
    /// Card values are longs (1L to 3L), matching the long that Parse can return;
    /// LevelSetting.Value switches on long and double. So resolution_scale = 2 in the file selects
    /// the second card. With the key missing, Show looks for the default 1L and selects index 0. An
    /// unlisted integer such as 4 gets a fourth card, labelled with the value and "(set in
    /// welmelix.toml)", and that card is selected. There is no Offered predicate, so all three
    /// cards always show.
    /// </summary>
    public static readonly GameSetting Resolution = new(
        "resolution_scale", "Resolution",
        [new("Native (720p)", 1L), new("2× (1440p)", 2L), new("3× (2160p, 4K)", 3L)],
        1L)
    {
        Info =
            "How sharp the 3D picture is: the game's own 720p, or 2× or 3× that. Pick the one closest to your " +
            "monitor (2× for 1080p and 1440p monitors, 3× for 4K), and go lower if your graphics card can't keep " +
            "up; 3× needs by far the most GPU power. Takes effect the next time the game starts."
    };

    /// <summary>
    /// 0L stands for Uncapped, so the card order is not the numeric order. FrameRateFor returns
    /// this row unless frame generation is on and HalfDisplayCap is above 0. On a 240 Hz display,
    /// floor(240 × 0.97 / 2) = floor(116.4) = 116, so the frame-generation row with "Half display
    /// (116 FPS, 232 shown on your display)" replaces it. At 60 Hz the cap is 0, so this row stays
    /// even with frame generation on. A stored 72 matches no card and gets one of its own from
    /// Show.
    /// </summary>
    public static readonly GameSetting FrameRate = new(
        "welmelix_fps", "Frame rate",
        [new("30 FPS", 30L), new("40 FPS", 40L), new("45 FPS", 45L), new("50 FPS", 50L), new("60 FPS", 60L),
            new("120 FPS", 120L), new("Uncapped", 0L)],
        30L)
    {
        Info =
            "The frame-rate cap. The game was made for 30 FPS, the console's rate. 40, 45 and 50 suit G-Sync or " +
            "FreeSync displays, where a cap the game always holds gives even frame times. Use 60 for a 60 Hz " +
            "display, and 120 or Uncapped for high-refresh displays if your PC keeps up."
    };

    /// <summary>
    /// The cards store bools under the fullscreen key. With the key missing, the true default
    /// selects Fullscreen at index 0. A stored value that matches neither card gets its own
    /// trailing card from Show and is selected there.
    /// </summary>
    public static readonly GameSetting Display = new(
        "fullscreen", "Display",
        [new("Fullscreen", true), new("Windowed", false)],
        true)
    {
        Info = "Fullscreen covers the whole screen; Windowed runs the game in a window on the desktop."
    };

    /// <summary>
    /// The 21:9 card stores "43:18", not "21:9". 3440x1440 reduces to 43:18 by dividing both sides
    /// by 80, so that exact ratio is written rather than the rounded name. "auto" is both the first
    /// card and the default, so a file without the key selects index 0.
    /// </summary>
    public static readonly GameSetting AspectRatio = new(
        "welmelix_aspect_ratio", "Aspect ratio",
        [new("Automatic", "auto"), new("16:9", "16:9"), new("21:9 (3440x1440)", "43:18")],
        "auto")
    {
        Info =
            "Automatic matches the monitor in fullscreen or the window's client area in windowed mode, including " +
            "ultrawide displays. The camera gets a wider view and the HUD stays proportional. 16:9 keeps the " +
            "original aspect; 21:9 forces the 3440x1440 ratio. Takes effect the next time the game starts; resize " +
            "the window or move it to another monitor before restarting to redetect."
    };

    /// <summary>
    /// Three string values with no Offered predicate, so every card shows whatever the file holds.
    /// A misspelt value such as "FSR1" matches no card. Show then appends a card labelled with the
    /// value and "(set in welmelix.toml)" and selects it, instead of falling back to bilinear.
    /// </summary>
    public static readonly GameSetting ScreenFilter = new(
        "present_effect", "Screen scaling filter",
        [new("Bilinear (default)", "bilinear"), new("FSR 1 (enlarges, then sharpens)", "fsr"),
            new("CAS (sharpens)", "cas")],
        "bilinear")
    {
        Info =
            "How the finished picture (3D scene, HUD and menus together) is scaled to your screen or window when " +
            "the two sizes differ: Native (720p) on a 1080p, 1440p or 4K screen enlarges it, 2× on a 1080p screen " +
            "shrinks it. When they match, Bilinear changes nothing and the other two only sharpen. Bilinear (the " +
            "default) is a plain smooth stretch, the softest when enlarged. FSR 1 (AMD FidelityFX Super Resolution " +
            "1) rebuilds edges as it enlarges, in steps of at most 2×, then sharpens. CAS (AMD FidelityFX Contrast " +
            "Adaptive Sharpening) sharpens and enlarges by up to 2× in one pass; a bigger step finishes with a " +
            "bilinear stretch. When the picture is larger than the screen (2× on a 1080p screen) FSR 1 has nothing " +
            "to enlarge and does what CAS does, resampling and sharpening in one pass, while Bilinear just shrinks " +
            "it. HDR output and frame generation always use Bilinear. Takes effect the next time the game starts."
    };

    /// <summary>Whether frame generation is set to FSR in the file and the FSR runtime for the file's graphics API
    /// is built.</summary>
    public static bool FrameGenerationOn(IReadOnlyDictionary<string, string> file) =>
        file.TryGetValue(FrameGeneration.Key, out var value)
            && SettingValues.Same(SettingValues.Parse(value), "fsr")
            && FsrRuntimeBuilt(file);

    /// <summary>A little under half the display's refresh rate (97% of it, halved), the cap frame generation
    /// defaults to; 0 below 100 Hz, where there is none.</summary>
    public static int HalfDisplayCap(double refreshHz) =>
        refreshHz >= 100 ? (int)Math.Floor(refreshHz * 0.97 / 2) : 0;

    /// <summary>welmelix_fps_frame_generation: the frame-rate cap while frame generation is on, counted in rendered
    /// frames: -1 follows the display's refresh rate (HalfDisplayCap), 0 none.</summary>
    static GameSetting FrameRateWithFrameGeneration(int half) => new(
        "welmelix_fps_frame_generation", "Frame rate with frame generation",
        [new($"Half display ({half} FPS, {2 * half} shown on your display)", -1L),
            new("30 FPS (60 shown)", 30L), new("40 FPS (80 shown)", 40L), new("45 FPS (90 shown)", 45L),
            new("50 FPS (100 shown)", 50L), new("60 FPS (120 shown)", 60L), new("120 FPS (240 shown)", 120L),
            new("Uncapped", 0L)],
        -1L)
    {
        Info =
            "The frame-rate cap while frame generation is on, counted in rendered frames: 60 shows 120. Half " +
            "display (the default) is a little under half your display's refresh rate, so the presents stay just " +
            "under what the display takes and the delay from the game to the screen stays short (about 6 ms at 116 " +
            "on a 240 Hz display). A higher cap is allowed but adds latency: frames queue behind the display's own " +
            "limit (about 22 ms at 120 rendered on 240 Hz). A cap below half your refresh rate is fine too, and " +
            "best from 60 up (30 to 45 look choppy between the frames). The frame rate above is the cap while " +
            "frame generation is off."
    };
    /// <summary>The cap the settings screen shows while frame generation is on: the half choices, when there is one
    /// (HalfDisplayCap), and otherwise the setting as it is.</summary>
    public static GameSetting FrameRateFor(IReadOnlyDictionary<string, string> file, double refreshHz) =>
        FrameGenerationOn(file) && HalfDisplayCap(refreshHz) > 0
            ? FrameRateWithFrameGeneration(HalfDisplayCap(refreshHz))
            : FrameRate;

    /// <summary>The GPU's own latency reducer row, named for its vendor (NVIDIA Reflex, AMD Anti-Lag 2), from the
    /// GPU's PCI vendor id.</summary>
    public static GameSetting LowLatencyFor(uint gpuVendor)
    {
        // These are PCI vendor ids. They are declared as local constants so the switch below can
        // use them as constant patterns. GraphicsFor passes 0 when no vendor is given, and 0
        // matches neither, so that case takes the generic branches throughout.
        const uint amd = 0x1002, nvidia = 0x10DE;
        // Any vendor other than the two ids, including 0 and Intel's, gets the neutral "Low
        // latency" header. The row's key stays low_latency whatever the title.
        var title = gpuVendor == amd ? "AMD Anti-Lag 2" :
            gpuVendor == nvidia ? "NVIDIA Reflex" : "Low latency";
        // The first card always stores "auto"; only its label changes with the vendor. NVIDIA's
        // reads "Default (on)" and every other vendor's reads "Default (off)", so the file keeps
        // "auto" and the choice between on and off is left to the game. That also means moving the
        // file to another GPU needs no rewrite.
        var choices = new List<SettingChoice>
        {
            new(gpuVendor == nvidia ? "Default (on)" : "Default (off)", "auto"),
            new("Off", "off"), new("On", "on"),
        };
        // Only NVIDIA gets the fourth card, "boost". If the file says boost on another vendor's
        // machine, no card in Choices matches. Show therefore appends a card labelled with the
        // value and "(set in welmelix.toml)" rather than the Unavailable footnote, which is empty
        // for this row anyway.
        if (gpuVendor == nvidia)
            choices.Add(new SettingChoice("On + Boost (the GPU clocks stay high)", "boost"));
        // This switch needs amd and nvidia to be constants, which the local const declaration
        // above provides. The discard arm catches every other id, so a value of 0 from GraphicsFor
        // gets the text saying no reducer was found.
        var info = gpuVendor switch
        {
            nvidia =>
                "NVIDIA's latency reducer, on by default. The game waits at the start of each frame, at the moment " +
                "the driver picks, so that the frame meets the GPU just as it is free and the queue of frames " +
                "waiting for it (and the input lag that adds) goes away. It matters where the GPU is the limit, as " +
                "at 3x resolution, where it took 13 to 15 ms off the time from the game's swap to the screen (RTX " +
                "5080); where the GPU has room it changes nothing. It costs about 4% of the frame rate at 3x on " +
                "Direct3D 12 (none on Vulkan or at native resolution): turn it off if you would rather have the " +
                "frames. With a frame-rate cap it also holds the cap, which shows the input 8 to 14 ms newer. On + " +
                "Boost also keeps the GPU's clocks high (more power). Frame generation turns it on whatever this " +
                "says. Needs a GeForce driver with Reflex.",
            amd =>
                "AMD's latency reducer (Radeon RX 5000 series and later, a recent Adrenalin driver), off by " +
                "default. The game waits at the start of each frame, at the moment the driver picks, so that the " +
                "queue of frames waiting for the GPU (and the input lag that adds) goes away. Frame generation " +
                "turns it on whatever this says. Untested: written from AMD's documentation, never run on a Radeon.",
            _ => "The GPU's latency reducer (NVIDIA Reflex, AMD Anti-Lag 2). The game found none for this GPU " +
                "(Intel has no equivalent the game can use), so this changes nothing.",
        };
        // A new row is built on each call with "auto" as the default and no Offered predicate, so
        // every card in the vendor-specific list is shown. Callers that compare rows by reference
        // get a different instance each time.
        return new GameSetting("low_latency", title, choices.ToArray(), "auto") { Info = info };
    }

    /// <summary>The graphics settings the launcher shows, in the game's own order. The frame rate row becomes the
    /// frame-generation cap while frame generation is on (FrameRateFor).</summary>
    public static GameSetting[] GraphicsFor(IReadOnlyDictionary<string, string> file, double refreshHz,
        uint gpuVendor = 0, string? recommendedApi = null) =>
    [
        Resolution,
        FrameRateFor(file, refreshHz),
        Display,
        AspectRatio,
        ScreenFilter,
        DisplayGamma,
        Preset,
        AntiAliasing,
        Upscaling,
        Anisotropic,
        FrameGeneration, LowLatencyFor(gpuVendor),
        FsrSharpness,
        SingleTile,
        SmoothUi,
        GraphicsApiFor(recommendedApi),
    ];

    /// <summary>The graphics API row with the recommended API's choice marked, or the row as it is without one.</summary>
    public static GameSetting GraphicsApiFor(string? recommended) =>
        recommended == null
            ? GraphicsApi
            : GraphicsApi with
            {
                Choices =
                [
                    GraphicsApi.Choices[0],
                    .. GraphicsApi.Choices.Skip(1).Select(c => SettingValues.Same(c.Value, recommended)
                        ? c with { Label = c.Label + " (recommended)" }
                        : c),
                ],
            };

    /// <summary>Whether the game is running.</summary>
    public static bool GameIsRunning()
    {
        // Only the process name is matched, without the .exe extension. Any running process named
        // welmelix counts, whichever folder it was started from.
        var matches = Process.GetProcessesByName("welmelix");
        // Each Process object holds a handle, so each one is disposed here. The array itself stays
        // usable for its length, which is all the check below needs.
        foreach (var p in matches) p.Dispose();
        // The result is true when at least one process matched. The process can start or exit
        // right after this call, so the answer holds only for the moment of the check.
        return matches.Length > 0;
    }

    /// <summary>welmelix_display_gamma: how dark the shadows look, the console's TV look or a PC monitor's; applies in
    /// HDR too and switches during play from the pause menu.</summary>
    public static readonly GameSetting DisplayGamma = new(
        "welmelix_display_gamma", "Display gamma",
        [new("TV (as on the console)", "tv"), new("PC monitor (sRGB, brighter shadows)", "pc")],
        "tv")
    {
        Info =
            "How dark the shadows look. TV (the default) keeps the console's look, with deeper, moodier shadows; " +
            "PC monitor shows the shadows as the game drew them, with more detail in dark areas. Either is fine on " +
            "any screen; pick the look you prefer. It applies in HDR too, and switches during play in the pause " +
            "menu."
    };

    /// <summary>
    /// DefaultFrom changes the default to "off" when an older welmelix_msaa=false or a low or lowest
    /// preset is in the file; otherwise it gives null and the declared "msaa" stays the default.
    /// Offered hides "fsr" when FsrRuntimeBuilt fails.
    /// </summary>
    public static readonly GameSetting AntiAliasing = new(
        "welmelix_anti_aliasing", "Anti-aliasing",
        [new("MSAA 2× (as on the console)", "msaa"), new("FSR 3.1 native AA (steadiest, softer)", "fsr"), new("Off (2 to 5% faster at 3× than MSAA)", "off")],
        "msaa")
    {
        Info =
            "Smooths jagged edges. MSAA 2× (the default) is the console's own: it smooths the outlines of cars and " +
            "buildings, but not the shimmer on fine detail such as fences, power lines, trees and the shine on " +
            "cars. FSR 3.1 (AMD FidelityFX Super Resolution at native resolution) blends each frame with the ones " +
            "before it, which calms that shimmer too and gives the steadiest picture; the price is a slightly " +
            "softer image, possible faint trails behind fast-moving things, rain and smoke, and GPU time: its pass " +
            "takes about 1.4 ms a frame at 3× on an RTX 5080, about 1 ms more than MSAA (more on slower graphics " +
            "cards). Off is the fastest and the most jagged. Pick MSAA for the console's look, FSR if shimmer " +
            "bothers you more than a little softness, and Off only if your graphics card is struggling. All three " +
            "switch during play in the pause menu; FSR takes a moment to start the first time.",
        DefaultFrom = file =>
            (file.TryGetValue("welmelix_msaa", out var value) && SettingValues.Same(SettingValues.Parse(value), false))
            || (file.TryGetValue("welmelix_preset", out var preset)
                && (SettingValues.Same(SettingValues.Parse(preset), "low")
                    || SettingValues.Same(SettingValues.Parse(preset), "lowest")))
                ? "off" : null,
        Offered = (file, value) => !SettingValues.Same(value, "fsr") || FsrRuntimeBuilt(file),
        Unavailable = "not built for this graphics API: the game uses MSAA",
    };

    /// <summary>Whether the FSR runtime DLL for the file's graphics API (Vulkan, otherwise Direct3D 12) is in the
    /// build folder.</summary>
    static bool FsrRuntimeBuilt(IReadOnlyDictionary<string, string> file)
    {
        // Vulkan is assumed only when welmelix_gpu_backend is present and parses to "vulkan". A
        // missing key, "any" and "d3d12" all lead to the Direct3D 12 DLL being checked.
        var vulkan = file.TryGetValue("welmelix_gpu_backend", out var value)
            && SettingValues.Same(SettingValues.Parse(value), "vulkan");
        // One runtime DLL per graphics API. Changing welmelix_gpu_backend in the file changes
        // which DLL decides whether the FSR cards are offered, and also what FrameGenerationOn
        // returns.
        var runtimeDll = vulkan ? "amd_fidelityfx_vk.dll" : "amd_fidelityfx_dx12.dll";
        // File.Exists returns false rather than throwing when the path is missing or unreadable,
        // so a missing build folder hides the FSR cards. Nothing is cached, so each Show or
        // FrameGenerationOn call checks the disk again. When the check fails and the file stores
        // anti_aliasing "fsr", Show appends the FSR card with the footnote "(not built for this
        // graphics API: the game uses MSAA)" and selects it.
        return File.Exists(Path.Combine(Paths.BuildDir, runtimeDll));
    }

    /// <summary>welmelix_upscaling: FSR 3.1 upscaling of the 3D scene, only with FSR anti-aliasing.</summary>
    public static readonly GameSetting Upscaling = new(
        "welmelix_upscaling", "FSR upscaling",
        [new("Off (native resolution)", "off"), new("Ultra Quality (4/3×: 1080p at 2×)", "ultra_quality"),
            new("Quality (1.5×: 1440p for 4K)", "quality"), new("Balanced (1.7×)", "balanced"),
            new("Performance (2×: 1080p for 4K)", "performance")],
        "off")
    {
        Info =
            "Only with FSR anti-aliasing: draws the 3D scene at a smaller size and lets FSR 3.1 upscale it to the " +
            "game's resolution, which takes load off the graphics card. The HUD, the menus and the " +
            "post-processing (bloom, tone mapping) stay at full size and sharp. Ultra Quality draws the scene at " +
            "three quarters of the width and height (exactly 1080p at the 2× resolution, 1620p at 3×), Quality at " +
            "two thirds, Balanced at 59%, Performance at half; the lower, the more GPU time it saves and the " +
            "softer the picture, with more trails behind fast-moving traffic and pedestrians. Off draws the scene " +
            "at the full resolution (FSR as anti-aliasing only). Changes during play in the pause menu (ANTI " +
            "ALIASING).",
        Offered = (file, value) => SettingValues.Same(value, "off") || FsrRuntimeBuilt(file),
        Unavailable = "not built for this graphics API",
    };

    /// <summary>anisotropic_override: anisotropic filtering, -1 the game's own default, 0 off, 2 to 5 for 2× to
    /// 16×.</summary>
    public static readonly GameSetting Anisotropic = new(
        "anisotropic_override", "Anisotropic filtering",
        [new("Game default (as on the console)", -1L), new("Off", 0L), new("2×", 2L), new("4×", 3L), new("8×", 4L),
            new("16× (default)", 5L)],
        5L)
    {
        Info =
            "Keeps textures sharp where they are seen at a slant: the road stretching away from the car, the " +
            "pavement, the sides of buildings. Without it they turn to a smear a little way off. 4× is clearly " +
            "sharper than Off; 8× and 16× (the default) sharpen the far end of a road further. Game default is " +
            "what the game itself asks for, which is the console's own. It costs next to nothing: no measurable " +
            "difference between Off and 16× on an RTX 5080 at 4K, and about 1% (0.5 ms of 38) on an integrated " +
            "Radeon at the game's own resolution. Changes during play in the pause menu (PERFORMANCE).",
    };

    /// <summary>welmelix_preset: custom (every option as set), low (for a weak graphics card) or lowest (low, and no
    /// real-time shadows). An option set by hand keeps its value.</summary>
    public static readonly GameSetting Preset = new(
        "welmelix_preset", "Graphics preset",
        [new("Custom (every option as set)", "custom"), new("Low-end (for a weak graphics card)", "low"), new("Lowest (Low-end, and no shadows)", "lowest")],
        "custom")
    {
        Info =
            "Low-end turns off anti-aliasing and the full-screen blur, and draws the environment map of the " +
            "cars every 4th frame (the picture of the last time is kept in between). On an integrated " +
            "Radeon, at the game's own resolution, that is an estimated 10% less frame time: about 1.5 ms " +
            "from the map and the blur, and 7 to 8% from leaving anti-aliasing off (29% at 2x), at the price " +
            "of jagged edges. (Measured: 12%, when Low-end also drew the far shadows every 2nd frame, which " +
            "flickered in motion and was taken out.) It helps most on weak or integrated " +
            "graphics. Lowest is Low-end with the real-time shadows off as well: about 27% less frame time " +
            "than with no preset on that Radeon (and 17% at 3x on an RTX 5080), but no sun shadows at all, " +
            "not even the one under the car. An option you set by hand (Anti-aliasing here, or the pause menu's " +
            "PERFORMANCE rows) keeps its value. Custom leaves everything as it is set.",
    };

    /// <summary>temporal_aa_sharpness: FSR 3.1's sharpening, 0 (off) to 1 in steps of 0.2.</summary>
    public static readonly GameSetting FsrSharpness = new(
        "temporal_aa_sharpness", "FSR sharpness",
        [new("Off", 0.0), new("0.2 (default)", 0.2), new("0.4", 0.4), new("0.6", 0.6), new("0.8", 0.8), new("1.0 (sharpest)", 1.0)],
        0.2)
    {
        Info =
            "Only with FSR anti-aliasing: how much FSR sharpens its picture. Its blending of frames softens " +
            "fine detail a little, and sharpening brings it back. 0.2 (the default) is mild; higher looks " +
            "crisper, but makes edges, noise and any trails stand out more; Off shows FSR as it is. Changes " +
            "during play in the pause menu.",
    };

    /// <summary>welmelix_single_tile: with MSAA, draw the 3D scene in one tile instead of the console's two.</summary>
    public static readonly GameSetting SingleTile = new(
        "welmelix_single_tile", "Single tile rendering",
        [new("On (with MSAA: 9 to 20% faster at 3×)", true), new("Off (two tiles, as on the console)", false)], true)
    {
        Info =
            "Only matters with MSAA anti-aliasing: draws each " +
            "frame's 3D scene in one go instead of in " +
            "two halves as the Xbox 360 did, which is 9 to 20% faster at 3×. Keep it on; turn it off " +
            "only for troubleshooting. With FSR or anti-aliasing off the scene is drawn in one go anyway, so " +
            "it makes no difference.",
    };

    /// <summary>welmelix_ui_interpolate: draw the menus and the HUD blended between their last two steps every frame,
    /// instead of stepping.</summary>
    public static readonly GameSetting SmoothUi = new(
        "welmelix_ui_interpolate", "Smooth UI",
        [new("On (default)", true), new("Off (steps, as before)", false)], true)
    {
        Info =
            "Makes the menus, pop-ups, map panels and the HUD (the speedometer needle, the song title) move " +
            "smoothly at high frame rates. They still step 30 times a " +
            "second, as on the console, so nothing runs faster; each frame is drawn between the last two steps. " +
            "The price: the picture is one step behind the game, up to 33 ms. What the game swaps or cuts (a new " +
            "icon, text) still appears at once. Nothing is blended below 50 FPS. The song title scrolls at the " +
            "console's speed, half of what the old HUD updates 60 did. Off steps the HUD 60 " +
            "times a second and the menus 30, with no blending (they are " +
            "welmelix_ui_hud_rate and welmelix_ui_menu_rate in welmelix.toml). Changes during play in the pause menu " +
            "(DISPLAY).",
    };

    /// <summary>welmelix_gpu_backend: the graphics API, Direct3D 12 or Vulkan, or any for the game's own pick.</summary>
    public static readonly GameSetting GraphicsApi = new(
        "welmelix_gpu_backend", "Graphics API",
        [new("Automatic (default)", "any"), new("Direct3D 12", "d3d12"), new("Vulkan", "vulkan")],
        "any")
    {
        Info =
            "Which graphics system the game uses. Automatic (the default) picks Vulkan on Intel and AMD RDNA " +
            "integrated graphics and Direct3D 12 otherwise. In detail: Vulkan on " +
            "Intel graphics and on AMD's integrated graphics of the RDNA generation (the Radeon graphics of a " +
            "Ryzen 7000 or 9000 processor, which share the CPU's memory), and Direct3D 12 on NVIDIA, on AMD " +
            "graphics cards and on AMD's older integrated Vega graphics (the Ryzen 5000G and before: a Ryzen 7 " +
            "5700G showed the HUD, the menus and parts of the city missing on Vulkan; Vega is not tried here). " +
            "On an NVIDIA GeForce RTX 5080 " +
            "the two are within a few percent in the city, and Direct3D 12 is 10 to 15% faster in races at 3×; on " +
            "an AMD Ryzen 9800X3D's integrated Radeon, Vulkan is 6 to 10% faster at the game's own resolution; on " +
            "a Radeon RX 6600 XT a user found Direct3D 12 20 to 25% faster (Vulkan's GPU command thread costs " +
            "more CPU). Intel graphics are not measured: Direct3D 12 uses a slower path for them in the SDK, " +
            "which Vulkan doesn't need. The one marked (recommended) is the one Automatic picks for your graphics " +
            "card. Pick one to override. Takes effect the next time the game starts.",
    };

    /// <summary>user_language: which of the game's five languages its menus and text use, English by
    /// default.</summary>
    public static readonly GameSetting Language = new(
        "user_language", "Language",
        [new("English", 1L), new("Français (French)", 4L), new("Deutsch (German)", 3L), new("Italiano (Italian)", 6L), new("Español (Spanish)", 5L)],
        1L)
    {
        Info =
            "The language of the game's menus and on-screen text: the five the game was made in, English (the " +
            "default), French, German, Italian and Spanish. Takes effect the next time the game starts.",
    };

    /// <summary>welmelix_intro: what plays when the game starts: normal, fast or skip.</summary>
    public static readonly GameSetting Intro = new(
        "welmelix_intro", "Intro",
        [new("Normal", "normal"), new("Fast", "fast"), new("Skip (hides the title logo)", "skip")],
        "normal")
    {
        Info =
            "What plays when the game starts. Normal is as on the console; Fast speeds through the start-up " +
            "logos; Skip leaves them out and also hides the title logo. Takes effect the next time the game starts.",
    };

    /// <summary>welmelix_button_prompts: which button symbols the game shows: auto follows the controller in use, xbox
    /// and playstation pin the symbols.</summary>
    public static readonly GameSetting Prompts = new(
        "welmelix_button_prompts", "Button prompts",
        [new("Follow the controller", "auto"), new("Xbox", "xbox"), new("PlayStation", "playstation")],
        "auto")
    {
        Info =
            "Which button symbols the game shows. Follow the controller matches the controller you're using; " +
            "Xbox or PlayStation always shows that one.",
    };

    /// <summary>welmelix_vibration: whether the game's rumble reaches the controller, on any controller. Switchable
    /// during play from the pause menu.</summary>
    public static readonly GameSetting Vibration = new(
        "welmelix_vibration", "Controller vibration",
        [new("On (default)", true), new("Off", false)], true)
    {
        Info =
            "Whether the game's rumble reaches your controller, on any controller. On is as on the console; Off " +
            "stops all of it, and stops it at once if a motor is running. Changes during play in the pause menu " +
            "(CONTROLS). It has nothing to do with the DualSense adaptive triggers, which are their own setting.",
    };

    /// <summary>
    /// The values are percentages stored as doubles, from 0.0 to 30.0 in steps of 5, with 0.0 as
    /// both the Off card and the default. RightStickDeadzone below repeats these cards and this
    /// Info text under its own key.
    /// </summary>
    public static readonly GameSetting LeftStickDeadzone = new(
        "welmelix_left_stick_deadzone", "Left stick dead zone",
        [new("Off (default)", 0.0), new("5%", 5.0), new("10%", 10.0), new("15%", 15.0), new("20%", 20.0), new("25%", 25.0), new("30%", 30.0)],
        0.0)
    {
        Info =
            "For a stick that moves the game by itself (stick drift): inside the dead zone the stick counts as " +
            "centred. Use the smallest value that stops the drift; a bigger one makes small movements of the " +
            "stick do nothing. Changes during play in the pause menu (CONTROLS).",
    };

    /// <summary>welmelix_right_stick_deadzone: welmelix_left_stick_deadzone's other stick (drift on the right side).</summary>
    public static readonly GameSetting RightStickDeadzone = new(
        "welmelix_right_stick_deadzone", "Right stick dead zone",
        [new("Off (default)", 0.0), new("5%", 5.0), new("10%", 10.0), new("15%", 15.0), new("20%", 20.0), new("25%", 25.0), new("30%", 30.0)],
        0.0)
    {
        Info =
            "For a stick that moves the game by itself (stick drift): inside the dead zone the stick counts as " +
            "centred. Use the smallest value that stops the drift; a bigger one makes small movements of the " +
            "stick do nothing. Changes during play in the pause menu (CONTROLS).",
    };

    /// <summary>welmelix_adaptive_triggers: the DualSense adaptive triggers (DualSense, DualSense Edge): a light spring
    /// on R2, a firmer one on L2; other controllers are left alone. Switchable during play from the pause
    /// menu.</summary>
    public static readonly GameSetting AdaptiveTriggers = new(
        "welmelix_adaptive_triggers", "DualSense adaptive triggers",
        [new("On (default)", true), new("Off", false)], true)
    {
        Info =
            "On a DualSense or DualSense Edge, R2 (throttle) pushes back like a light spring and L2 (brake) is " +
            "firmer; they go slack in the menus, in the pause menu and when the game's window is not in " +
            "front. Any other controller (Xbox, PlayStation 4, other makes) is left alone, so this does nothing " +
            "on it. Off leaves the triggers alone, and releases them at once if they are in use. Changes during " +
            "play in the pause menu (CONTROLS). It has nothing to do with Controller vibration: the game's " +
            "rumble is its own setting.",
    };

    /// <summary>hdr: HDR output: off, auto (when Windows has HDR on for the display) or on.</summary>
    public static readonly GameSetting Hdr = new(
        "hdr", "HDR",
        [new("Off", "off"), new("Auto (when Windows HDR is on)", "auto"), new("On", "on")],
        "auto")
    {
        Info =
            "Shows the game in HDR on an HDR display: lights, the sun and skies go brighter than white, while the HUD and " +
            "menus stay at your desktop's brightness. Auto (recommended) turns it on whenever Windows has HDR on " +
            "for the display, and keeps SDR otherwise. On also tries when Windows says the display isn't in HDR " +
            "mode; Off always keeps SDR.",
    };

    /// <summary>hdr_peak_nits: the brightest the display can show, kept above the paper white.</summary>
    public static readonly LevelSetting HdrPeak = new(
        "hdr_peak_nits", "HDR peak brightness", 200, 4000, 50)
    {
        Info =
            "The brightest your display can show. Auto uses what Windows reports for the display (the Windows " +
            "HDR Calibration app's result, if you've run it), or 1,000 nits if it reports nothing. If bright " +
            "highlights look flat or clipped, set your display's real peak: add --hdr_test_pattern=true in More " +
            "welmelix.exe options (or hdr_test_pattern = true in welmelix.toml), and the game shows bars that double in " +
            "brightness; where they stop getting brighter is your peak. Remove it when you're done. The brightest " +
            "parts of the scene reach about 90% of this, which leaves room for bloom.",
        Partner = "hdr_paper_white_nits",
        PartnerBelow = true,
    };

    /// <summary>hdr_paper_white_nits: how bright the game's white is in HDR, the HUD and menus included.</summary>
    public static readonly LevelSetting HdrPaperWhite = new(
        "hdr_paper_white_nits", "HDR paper white", 80, 480, 10)
    {
        Info = "How bright the game's white is, the HUD and menus included. Auto uses Windows' SDR content " +
               "brightness slider (Settings > Display > HDR), so the game matches your desktop. Set it so the " +
               "game's white matches a white window on your desktop.",
        Partner = "hdr_peak_nits",
    };

    /// <summary>welmelix_hdr_highlights: how far above the game's white bright things go in HDR.</summary>
    public static readonly GameSetting HdrHighlights = new(
        "welmelix_hdr_highlights", "HDR highlights",
        [new("Normal", 1.0), new("Bright", 1.5), new("Brighter", 2.0), new("Brightest", 3.0)],
        2.0)
    {
        Info =
            "How far above the game's white bright things go: lights at night, the sun, a dusk sky. It's a " +
            "matter of taste: Brighter is the default, and Normal is the mildest.",
    };

    /// <summary>frame_generation: FSR 3.1 frame generation, one generated frame between each pair the game
    /// renders; offered only where the FSR runtime is built for the graphics API.</summary>
    public static readonly GameSetting FrameGeneration = new(
        "frame_generation", "Frame generation",
        [new("Off", "off"), new("FSR 3.1", "fsr")],
        "off")
    {
        Info =
            "Shows one generated frame between each pair the game renders, so 120 FPS looks like 240. It needs a " +
            "variable-refresh display (G-Sync or FreeSync) or one of 120 Hz or more, and works best from 60 FPS " +
            "rendered (80 or more for racing). It adds input lag (6.3 ms from the game's swap to the screen at 116 " +
            "rendered on a 240 Hz display, against 2.1 ms without it) and some GPU time (about 0.4 ms at native " +
            "resolution, 1.3 ms at 3x, on an RTX 5080). The frame rate setting becomes the rendered rate, by default " +
            "Half display, a little under half your refresh rate. The HUD and menus are put over each generated frame as they are, not blended. It takes effect " +
            "during play on both graphics APIs (the pause menu has the same setting); the game says there when your " +
            "graphics card or driver can't run it, and plays without it.",
        Offered = (file, value) => !SettingValues.Same(value, "fsr") || FsrRuntimeBuilt(file),
        Unavailable = "not built for this graphics API",
    };

    /// <summary>The HDR rows with choices.</summary>
    public static readonly GameSetting[] HdrChoices = [Hdr, HdrHighlights];
    /// <summary>The HDR rows, in the launcher's own order: the two that name the display's brightness.</summary>
    public static readonly LevelSetting[] HdrLevels = [HdrPeak, HdrPaperWhite];

    /// <summary>
    /// Static fields are initialized in the order they appear, so this array and the one below must
    /// stay after the rows they list. Moved above them, they would capture null entries. Language
    /// comes before Intro in the rows shown.
    /// </summary>
    public static readonly GameSetting[] Game = [Language, Intro];
    /// <summary>
    /// The controller rows, in display order: prompts, vibration, the two dead zones and then the
    /// DualSense triggers.
    /// </summary>
    public static readonly GameSetting[] Controller = [Prompts, Vibration, LeftStickDeadzone, RightStickDeadzone, AdaptiveTriggers];
}
