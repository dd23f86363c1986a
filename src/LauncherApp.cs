/*
 * The launcher's single window, as one component whose Render holds all state in hooks and builds
 * the UI from local functions that also act on it. That state covers the launcher's own settings
 * (a reducer saved on change), the game's settings file read into a dictionary, the repository
 * status, and the build and shader-preparation runs. Background tasks, such as build and
 * preparation completions, the process poll and the countdown delay, call the hook setters
 * directly. Refs carry the newest settings and the flags for exiting, playing after preparation
 * and a declined preparation, so callbacks from older renders still act on current values. A mount
 * starts an update check, the status picks the banner and the main button, an installed update
 * goes through StartUpdate into StartBuild, a good build prepares shaders, and Play may prepare
 * shaders before StartGame.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
namespace VelleTia;

sealed class LauncherApp : Component
{
  /// <summary>
  /// OnBuildLine drops the oldest line once the list holds this many, so a list at 2000 lines stays
  /// at 2000 as each new line arrives.
  /// </summary>
  const int MaxLogLines = 2000;
  /// <summary>
  /// A comma-separated family list, so the second family is used where the first isn't installed;
  /// the commit hashes and the build log both use it.
  /// </summary>
  const string Mono = "Cascadia Mono, Consolas";
  /// <summary>
  /// Computed once, when the type is initialized; every read, write and removal of game settings in
  /// this component goes to this one path.
  /// </summary>
  static readonly string GameSettingsPath = GameSettingsFile.PathIn(Paths.BuildDir);

  // The game's settings file; an unreadable file reads as empty.
  static Dictionary<string, string> ReadGameSettings()
  {
    // Only I/O and access failures turn into an empty dictionary; an exception of any other type
    // from Read reaches the caller.
    try { return GameSettingsFile.Read(GameSettingsPath); }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return new(); }
  }

  /// <summary>
  /// Passed as a method group to UseMemo and to SettingsMigration.Run, and called directly before
  /// any write to the game's settings file.
  /// </summary>
  static bool GameIsRunning() => GameSettings.GameIsRunning();

  // ComboBox's item template is the platform's default, which doesn't ellipsize.
  // One TextBlock with one line and an ellipsis instead, so the box can't widen.
  // Falls back to the default template on a failed parse.
  static DataTemplate? trimmedChoice; static bool trimmedChoiceTried;
  /// <summary>
  /// Static, so the template and the attempt flag are shared by every instance of the component.
  /// </summary>
  static DataTemplate? TrimmedChoice()
  {
    if (trimmedChoiceTried) return trimmedChoice;
    // Set before the parse, so a throwing parse leaves trimmedChoice null and every later call
    // returns null without parsing again.
    trimmedChoiceTried = true;
    try
    {
      // "{Binding}" binds the TextBlock to the item itself, and the items are the label strings
      // GameSettingRow passes; a root that isn't a DataTemplate makes the cast throw, which the
      // catch below also absorbs.
      trimmedChoice = (DataTemplate)XamlReader.Load(
          "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
          "<TextBlock Text=\"{Binding}\" TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/></DataTemplate>");
    }
    catch (Exception) { }
    return trimmedChoice;
  }

  /// <summary>
  /// Every Use* call runs in the same order on each render, and the local functions after the
  /// return statement capture this render's locals, so a callback kept from an older render sees
  /// older state except through the refs.
  /// </summary>
  public override Element Render()
  {
    // Loaded once, at mount; the same object seeds the settings reducer and settingsRef.
    var loaded = UseMemo(LauncherSettings.Load);
    // updateSettings takes a function from the old settings to the new ones, as in the `s => s
    // with { ... }` calls below, so updates from background tasks apply to the latest value.
    var (settings, updateSettings) = UseReducer(loaded, persist: true);

    // The current settings, for callbacks that run after this render.
    var settingsRef = UseRef(loaded); settingsRef.Current = settings;

    // The game's own settings file: read once at mount, and again when the game
    // closes or the launcher writes it.
    var (gameSettings, setGameSettings) = UseState(UseMemo(ReadGameSettings), persist: true);

    // status is null until the first CheckForUpdates finishes, and checking starts true, so the
    // header reads "checking for updates…" from the first frame.
    var (status, setStatus) = UseState<RepoStatus?>(null);
    var (checking, setChecking) = UseState(true);
    var (error, setError) = UseState<string?>(null);
    var (notice, setNotice) = UseState<string?>(null);
    var (detailsCopied, setDetailsCopied) = UseState(false);
    // build holds the current or the last BuildRun of this mount; buildResult is its exit code,
    // and stays null while the run is going or when there has been none.
    var (build, setBuild) = UseState<BuildRun?>(null);
    var (buildResult, setBuildResult) = UseState<int?>(null);

    // The installed mode, fixed for the launcher's lifetime.
    var installed = Paths.Mode == LaunchMode.Installed;
    // Set again on every render in installed mode; the mode never changes after start, so the
    // value never flips back.
    if (installed) Setup.ChildJob.Enabled = true;

    // An update being prepared (download and extract), shown in the status bar.
    var (updating, setUpdating) = UseState<string?>(null, persist: true);
    // The token source of StartUpdate's download and extract step; the "Stop build" button cancels
    // it while that step runs.
    var updateCtsRef = UseRef<CancellationTokenSource?>(null);

    // What the launcher follows on an installed build: "release" or "main",
    // from the install record.
    var (channel, setChannel) = UseState(installed
        ? Setup.InstallChannel.Read(Paths.InstallRoot) : "release");

    // The build's output, one entry per line, capped at MaxLogLines.
    var (log, updateLog) = UseReducer(ImmutableList<string>.Empty, persist: true);
    // The text after "==> " in the newest such build line, or null before the first one.
    var (step, setStep) = UseState<string?>(null);

    // What the build is doing, read once a second while it runs.
    var (activity, setActivity) = UseState<Activity?>(null);

    // prep is the latest shader preparation, prepProgress its reported progress, and prepResult
    // its exit code, or -1 when its task faulted; a null result means it is still running or none
    // ran.
    var (prep, setPrep) = UseState<ShaderPrepRun?>(null, persist: true);
    var (prepProgress, setPrepProgress) = UseState<ShaderPrepProgress?>(null, persist: true);
    var (prepResult, setPrepResult) = UseState<int?>(null, persist: true);
    // Set synchronously, before setPrep, so PlayGame and PrepareShaders see a running preparation
    // at once, without waiting for the next render.
    var prepRef = UseRef<ShaderPrepRun?>(null);
    // Play pressed while shaders are being prepared: the game starts when that
    // finishes instead.
    var playAfterPrepRef = UseRef(false);
    // The user stopped a preparation: Play doesn't start another one.
    var prepDeclinedRef = UseRef(false);

    // The process check runs once, at mount; its result seeds both the state and the ref that the
    // 2 s poll compares against.
    var gameRunningAtMount = UseMemo(GameIsRunning);
    var (gameRunning, setGameRunning) = UseState(gameRunningAtMount, persist: true);
    // The last known process state, for the background poll.
    var runningRef = UseRef(gameRunningAtMount); runningRef.Current = gameRunning;

    // Auto-play's countdown, in seconds; the game starts at 0.
    var (countdown, setCountdown) = UseState<int?>(null);

    // Slider values while dragging, committed when the pointer is released.
    var (levelDrafts, setLevelDrafts) = UseState(ImmutableDictionary<string, double>.Empty);

    // The player name as typed, including a name the game won't take.
    var (nameDraft, setNameDraft) = UseState<string?>(null);

    // Opens BuildConfirmDialog; OnWindowClosing sets it and the dialog's OnClosed clears it.
    var (confirmExit, setConfirmExit) = UseState(false);

    // Mirrors build for the close handler and the "Stop build" button, which can run from
    // callbacks that captured an older render.
    var buildRef = UseRef<BuildRun?>(null);
    // Once true, StartGame does nothing and OnWindowClosing lets the window close without asking
    // about a build.
    var exitingRef = UseRef(false);
    // Makes the auto-play countdown start at most once per mount, even when readyToPlay turns
    // false and then true again.
    var autoPlayDoneRef = UseRef(false);
    // True while the log view is at most 32 px from its bottom; new lines only scroll the view
    // down then, so a user reading older output isn't pulled away.
    var followLogRef = UseRef(true);
    var logScroller = this.UseElementRef<ScrollViewer>();
    // Recomputed only when the log list changes, not on every render.
    var logText = UseMemo(() => string.Join("\n", log), log);

    // && binds tighter than ||, so this reads (a build without a result) or (an update being
    // prepared); during the download step busy is true while build is still null.
    var busy = build != null && buildResult == null || updating != null;
    var preparing = prep != null && prepResult == null;
    // A nonzero exit code counts as a failure only when the user didn't stop the run: code 1 with
    // no stop is failed, while a stopped run shows "Build stopped" instead.
    var failed = buildResult is { } failedResult && failedResult != 0 && build?.StopRequested != true;
    // Before the first status arrives, the game counts as built when its executable exists, so
    // Play can be enabled at startup.
    var gameBuilt = status?.GameBuilt ?? File.Exists(Paths.GameExe);
    // Also requires that no build ran in this mount (build == null), so once any build has
    // started, auto-play can't be triggered by this value again.
    var readyToPlay = status is { GameBuilt: true, BuildCurrent: true, UpdateAvailable: false }
      && !checking && !busy && !preparing && build == null && error == null;

    // The caption buttons follow the app's theme; then the first update check.
    UseEffect(() =>
    {
      // The window, or its AppWindow, can be missing; then only the theme step is skipped.
      var window = ReactorApp.PrimaryWindow?.AppWindow;
      if (window != null)
        window.TitleBar.PreferredTheme = Microsoft.UI.Windowing.TitleBarTheme.UseDefaultAppMode;
      // With update checks turned off, the status is still computed, only without fetching; the
      // returned task isn't awaited, and CheckForUpdates sets error itself on the failures it
      // catches.
      CheckForUpdates(fetch: settings.CheckForUpdates);
    });

    // Persist the launcher's settings on every change.
    UseEffect(() =>
    {
      // Runs each time the settings value changes; I/O and access failures become a notice, and
      // the in-memory settings stay as they are.
      try { settings.Save(); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        setNotice("Couldn't save the launcher's settings in " + Paths.SettingsFile + ": " + ex.Message);
      }
    }, settings);

    // Close-button handling, with its warning dialog: once per mount.
    UseEffect(() =>
    {
      var window = ReactorApp.PrimaryWindow;
      // Every path returns a cleanup action, a no-op one when there is no window.
      if (window == null) return new Action(() => { });
      // The handler reads only refs and setters, so this subscription, made in one render, still
      // acts on the current build and exiting state later.
      window.Closing += OnWindowClosing;
      // The unsubscribe uses the same local function from the same render as the subscribe, so it
      // removes the handler that was added.
      return new Action(() => window.Closing -= OnWindowClosing);
    });

    // Watches whether the game is running, every 2 s on a worker. When it
    // closes, its settings file is read again (it saves its settings at quit).
    UseEffect(() =>
    {
      var cts = new CancellationTokenSource();
      // The loop runs on the thread pool and calls the state setters from there.
      Task.Run(async () =>
      {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
          // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException,
          // which is caught below and ends the loop; the timer is disposed by its using.
          while (await timer.WaitForNextTickAsync(cts.Token))
          {
            var running = GameIsRunning();
            // Compared with the ref, not with gameRunning, so the state is only set when the
            // process state actually changes, not on every tick.
            if (running != runningRef.Current)
            {
              // Written here as well as on render, so the next tick compares against the new value
              // even before a render happens.
              runningRef.Current = running;
              setGameRunning(running);
              if (!running)
              { // the game's settings file can be read now
                // The migration runs only while the launcher's settings aren't yet marked as
                // living in the game's file; Retire is applied only when the run reports that they
                // now are.
                if (!settingsRef.Current.SettingsInGameFile
                  && SettingsMigration.Run(settingsRef.Current, Paths.BuildDir, GameIsRunning).SettingsInGameFile)
                  updateSettings(SettingsMigration.Retire);
                // Re-read after the migration, so the dictionary includes whatever the game or the
                // migration wrote.
                setGameSettings(ReadGameSettings());
              }
            }
          }
        }
        catch (OperationCanceledException) { }
      });
      return new Action(() => cts.Cancel());
    });

    // Reads the build's activity once a second while it runs.
    UseEffect(() =>
    {
      // Runs again whenever build or buildResult changes; once buildResult is set, the cleanup
      // cancels the loop and this rerun starts none.
      if (build == null || buildResult != null) return new Action(() => { });
      var cts = new CancellationTokenSource();
      // The build's start time goes to Activity.Read on every tick.
      var since = build.StartedUtc;
      Task.Run(async () =>
      {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
          while (await timer.WaitForNextTickAsync(cts.Token))
            setActivity(Activity.Read(since));
        }
        catch (Exception error) when (error is OperationCanceledException or InvalidOperationException) { }
      });
      return new Action(() => cts.Cancel());
    }, build, buildResult);

    // Mirror the build on the taskbar button: a fill that tracks the build's
    // percentage while it runs, and a full error bar when the run failed.
    // Cleared once everything's done.
    UseEffect(() =>
    {
      // Nothing to mirror without a window or its progress object.
      var p = ReactorApp.PrimaryWindow?.Progress;
      if (p is null) return;
      if (busy)
      {
        // A known percentage is divided by 100 and clamped to the 0 to 1 range the taskbar takes;
        // without one, the bar is indeterminate.
        if (activity?.Percent is { } percent)
        {
          p.State = TaskbarProgressState.Normal;
          p.Value = Math.Clamp(percent / 100, 0, 1);
        }
        else p.State = TaskbarProgressState.Indeterminate;
      }
      else if (failed)
      {
        // A failed run leaves a full error bar until busy or failed changes, for example when the
        // next build starts.
        p.State = TaskbarProgressState.Error;
        p.Value = 1;
      }
      else p.Clear();
    }, busy, activity, failed);

    UseEffect(() =>
    {
      // Nothing scrolls while the log panel isn't mounted or the user has scrolled away from the
      // bottom.
      var scroller = logScroller.Current;
      if (scroller == null || !followLogRef.Current) return;
      // Queued on the dispatcher so the layout includes the new text before ScrollableHeight is
      // read.
      scroller.DispatcherQueue.TryEnqueue(() =>
      {
        scroller.UpdateLayout();
        // Scrolls to the bottom without animation (the last argument disables it), keeping the
        // horizontal offset and zoom.
        scroller.ChangeView(null, scroller.ScrollableHeight, null, true);
      });
    }, log);

    // Auto-play: once, when the game is current and nothing is running.
    UseEffect(() =>
    {
      // Depends on readyToPlay only; AutoPlay is read from this render's settings when readyToPlay
      // changes.
      if (autoPlayDoneRef.Current || !readyToPlay || !settings.AutoPlay) return;
      autoPlayDoneRef.Current = true;
      // The countdown effect takes it from 3 to 0, one value a second, and PlayGame runs at 0, so
      // about three seconds pass.
      setCountdown(3);
    }, readyToPlay);

    // Starts the game once the preparation preceding a Play finishes, whatever
    // its result.
    UseEffect(() =>
    {
      // Runs when a preparation's result arrives; the flag is set for a BeforePlay preparation or
      // by Play now, and cleared by Stop.
      if (!prepResult.HasValue || !playAfterPrepRef.Current) return;
      // Cleared before starting, so the same result can't start the game twice.
      playAfterPrepRef.Current = false;
      StartGame();
    }, prepResult);

    // The countdown's clock: one tick a second, Play at 0.
    UseEffect(() =>
    {
      // Each countdown value schedules one delay; the cleanup cancels it when the value changes or
      // is cleared, for example by Cancel, a new build or PlayGame.
      if (countdown is not { } seconds) return new Action(() => { });
      // At 0, PlayGame clears the countdown, which ends this chain.
      if (seconds <= 0) { PlayGame(); return new Action(() => { }); }
      var cts = new CancellationTokenSource();
      Task.Delay(1000, cts.Token).ContinueWith(t =>
      {
        // A delay cancelled by the cleanup completes as canceled, so a cancelled countdown never
        // steps down again.
        if (!t.IsCanceled) setCountdown(seconds - 1);
      }, TaskScheduler.Default);
      return new Action(() => cts.Cancel());
    }, countdown);

    // One star column; the rows are header, banners, the main panel filling the rest, build
    // activity and buttons; the dialog has no grid position.
    return Factories.Grid(
      [GridSize.Star(1)],
      [GridSize.Auto, GridSize.Auto, GridSize.Star(1), GridSize.Auto, GridSize.Auto],
      Header().Grid(0, 0),
      Factories.VStack(8,
        DevelopmentOptionBanner(),
        StatusBar(),
        UpdateBanner(),
        LauncherUpdateBar(),
        CountdownBanner(),
        NoticeBanner()).Margin(0, 16, 0, 0).Grid(1, 0),
      MainPanel().Grid(2, 0),
      BuildActivityRow().Grid(3, 0),
      ActionRow().Grid(4, 0),
      BuildConfirmDialog()).Padding(24);

    // MARK: - Pieces of the window

    Element Header()
    {
      // The first entry of the status's Recent list supplies the hash and the date in the
      // subtitle.
      var head = status?.Recent.FirstOrDefault();
      var subtitle = head == null
          ? "Static recompilation for PC"
          : "Static recompilation for PC  ·  version " + (status?.ReleaseTag ?? head.Hash) + " from " + head.Date;
      // On an installed build whose status has no release tag, the install record's tag, when
      // present and non-empty, is appended after the version.
      if (installed && head != null && status?.ReleaseTag == null
        && Setup.InstallRecord.Load(Path.Combine(Paths.InstallRoot, Setup.InstallLayout.RecordName))?.ReleaseTag is { Length: > 0 } recordTag)
        subtitle += "  ·  " + recordTag;
      {
        // Nothing is appended while there is an error, a running job, a failure, a stop or a
        // successful build in this mount (buildResult 0, which StatusBar reports itself), or while
        // the game isn't built, isn't current or has an update.
        var statusText = checking ? "checking for updates…"
          : error == null && !busy && status != null && !failed && build?.StopRequested != true && buildResult != 0
            ? (!status.UpdateAvailable && status is { GameBuilt: true, BuildCurrent: true }
              ? (status.FetchError == null ? "up to date" : "couldn't check for updates")
              : null)
            : null;
        if (statusText != null) subtitle += "  ·  " + statusText;
      }
      // A count of 0 or none gives the plain label, 1 uses "commit", and any other count uses
      // "commits".
      var upstreamAhead = status?.UpstreamAhead;
      var upstreamLabel = upstreamAhead switch
      {
        null or 0 => "Upstream welmelix-recomp on GitHub",
        1 => "Upstream welmelix-recomp on GitHub (1 commit not in your fork)",
        _ => "Upstream welmelix-recomp on GitHub (" + upstreamAhead + " commits not in your fork)",
      };

      // While a build runs, the menu only opens folders and pages.
      MenuFlyoutItemBase[] extraMenu = busy
        ? [
        Factories.MenuItem("Open the game folder", () => OpenInShell(Paths.BuildDir)),
        Factories.MenuItem("Open the launcher logs", () => OpenInShell(Paths.LogsDir)),
        Factories.MenuItem("Recent changes on GitHub", () => OpenInShell("https://github.com/example-fork/welmelix-recomp/commits/main")),
        Factories.MenuItem(upstreamLabel, () => OpenInShell("https://github.com/example-upstream/welmelix-recomp")),
        ]
        : [
        Factories.MenuItem("Check for updates", () => CheckForUpdates(true)),
        .. (installed
          ? new MenuFlyoutItemBase[] { Factories.MenuItem(channel == "main" ? "Follow the releases again" : "Latest changes (main, untested)", SwitchChannel) }
          : Array.Empty<MenuFlyoutItemBase>()),
        Factories.MenuItem("Rebuild the game", () => StartBuild(BuildKind.Build)),
        .. (installed
          ? Array.Empty<MenuFlyoutItemBase>()
          : new MenuFlyoutItemBase[] { Factories.MenuItem("Re-patch and rebuild the SDK", () => StartBuild(BuildKind.ResetSdk)) }),
        Factories.MenuItem("Run the build in a terminal", OpenBuildScript),
        Factories.MenuItem("Prepare shaders", () => PrepareShaders(PrepareKind.Manual)),
        Factories.MenuSeparator(),
        Factories.MenuItem("Open the game folder", () => OpenInShell(Paths.BuildDir)),
        Factories.MenuItem("Open the launcher logs", () => OpenInShell(Paths.LogsDir)),
        Factories.MenuItem("Recent changes on GitHub", () => OpenInShell("https://github.com/example-fork/welmelix-recomp/commits/main")),
        Factories.MenuItem(upstreamLabel, () => OpenInShell("https://github.com/example-upstream/welmelix-recomp")),
        ];

      // The title takes the star column; the "More" button takes only its own width on the right.
      return Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
        Factories.VStack(2,
          Factories.Title("Midnight Club: Los Angeles"),
          Factories.TextBlock(subtitle).Foreground(Theme.SecondaryText)).Grid(0, 0),
        Factories.DropDownButton("More", Factories.MenuItems(extraMenu))
          .VAlign(VerticalAlignment.Center).Grid(0, 1));
    }

    // The build script in a console window that stays open.
    void OpenBuildScript()
    {
      // ArgumentList passes each element as its own argument, so a script path with spaces stays
      // one argument; -NoExit keeps the console open after the script ends.
      var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, WorkingDirectory = Paths.LauncherDir };
      foreach (var arg in new[] { "-NoExit", "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Paths.BuildScript })
        info.ArgumentList.Add(arg);
      Paths.AddGitDir(info);
      // Starts without waiting and without catching failures here.
      Process.Start(info);
    }

    // An open banner without a close button; it disappears only when the status it reflects
    // changes.
    Element InfoBarBanner(string title, string message, InfoBarSeverity severity) =>
      (Factories.InfoBar(title, message) with { IsOpen = true, IsClosable = false }).Severity(severity);

    // Fixed 80 and 96 px columns keep hashes and dates aligned from row to row; only the subject
    // wraps.
    Element CommitRow(Commit commit) => Factories.Grid(
      [GridSize.Px(80), GridSize.Px(96), GridSize.Star(1)], [GridSize.Auto],
      Factories.TextBlock(commit.Hash).FontFamily(Mono).Foreground(Theme.SecondaryText).Grid(0, 0),
      Factories.TextBlock(commit.Date).Foreground(Theme.SecondaryText).Grid(0, 1),
      Factories.TextBlock(commit.Subject).TextWrapping(TextWrapping.Wrap).Grid(0, 2));

    // Heading and body with 12 px between them, and 16 px above the card.
    Element Card(Element heading, Element body) =>
      Factories.Card(Factories.Grid([GridSize.Star(1)], [GridSize.Auto, GridSize.Star(1)],
        heading.Margin(0, 0, 0, 12).Grid(0, 0), body.Grid(1, 0))).Margin(0, 16, 0, 0);

    // A faint "i" after a label (a click, not a hover: touch and keyboard),
    // opening its explanation.
    Element Info(string title, string text) =>
      Factories.Button(Factories.Icon(Factories.FontIcon("\uE946", "Segoe Fluent Icons, Segoe MDL2 Assets", 14)), null)
        .Resources(r => r
          .Set("ButtonBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
          .Set("ButtonBackgroundPointerOver", Theme.Ref("SubtleFillColorSecondaryBrush"))
          .Set("ButtonBackgroundPressed", Theme.Ref("SubtleFillColorTertiaryBrush"))
          .Set("ButtonBorderBrush", Theme.Ref("SubtleFillColorTransparentBrush"))
          .Set("ButtonBorderBrushPointerOver", Theme.Ref("SubtleFillColorTransparentBrush"))
          .Set("ButtonBorderBrushPressed", Theme.Ref("SubtleFillColorTransparentBrush")))
        .Padding(5, 3, 5, 3)
        .VAlign(VerticalAlignment.Center)
        .ToolTip(text)
        .AutomationName("About " + title)
        .WithFlyout(Factories.ContentFlyout(
          Factories.TextBlock(text).TextWrapping(TextWrapping.Wrap).MaxWidth(360),
          Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Auto));

    // The title goes both to the label and to Info, whose automation name becomes "About " plus
    // the title.
    Element InfoLabel(string title, string info) =>
      Factories.HStack(2, Factories.TextBlock(title).VAlign(VerticalAlignment.Center), Info(title, info));

    // What an HDR value resolves to when it's set to auto: the display's
    // measurement, or a fixed default when there's none.
    double AutoValue(LevelSetting level) => level.Key == GameSettings.HdrPeak.Key
      ? DisplayHdr.Main.Value?.AutoPeak ?? 1000
      : DisplayHdr.Main.Value?.AutoPaperWhite ?? 200;

    // Formatted for the current culture with at most two decimals: in en-US, 1234.5 gives "1,234.5
    // nits" and 1000 gives "1,000 nits".
    static string Nits(double value) =>
      value.ToString("#,0.##", System.Globalization.CultureInfo.CurrentCulture) + " nits";

    // A checkbox with its "i", like InfoLabel's but next to the box.
    Element InfoCheck(bool value, Action<bool> onChanged, string label, string info) => Factories.HStack(2,
      Factories.CheckBox(value, onChanged, label), Info(label, info));

    // Settings in two equal columns instead of one rail down a wide window:
    // entries alternate left and right, 16 px apart.
    Element SettingsGrid(params Element[] items)
    {
      // Item i goes to row i / 2 and column i % 2; a left cell has 8 px on its right and a right
      // cell 8 px on its left, giving the 16 px gap, with 12 px below each.
      Element[] cells = [.. items.Select((item, i) => item
        .Margin(i % 2 == 0 ? 0 : 8, 0, i % 2 == 0 ? 8 : 0, 12)
        .Grid(i / 2, i % 2)
        .WithKey(i.ToString()))];
      // (n + 1) / 2 rows round up: five items make three rows, the last with only its left cell
      // filled.
      return Factories.Grid([GridSize.Star(1), GridSize.Star(1)],
        [.. Enumerable.Repeat(GridSize.Auto, (items.Length + 1) / 2)],
        cells);
    }

    Element GameSettingRow(GameSetting setting)
    {
      // Show gives the choices and the index of the file's current value, computed from the game
      // settings of this render.
      var (choices, index) = setting.Show(gameSettings);
      return Factories.VStack(4,
        InfoLabel(setting.Header, setting.Info),
        Factories.ComboBox([.. choices.Select(c => c.Label)], index, i =>
        {
          // An index outside the choices, such as -1 from a cleared selection, or the one already
          // chosen, writes nothing.
          if (i >= 0 && i < choices.Length && i != index)
            SetGameSetting(setting.Key, choices[i].Value);
        })
          .Set(box =>
          {
            // The parse can fail: leave the box on its default.
            if (box.ItemTemplate == null && TrimmedChoice() is { } trimmed) box.ItemTemplate = trimmed;
          })
          .AutomationName(setting.Header)
          .HAlign(HorizontalAlignment.Stretch).IsEnabled(!gameRunning));
    }

    // The player name, in the game's own screens.
    Element PlayerNameRow() => Factories.VStack(4,
      InfoLabel("Player name", PlayerName.Info),
      Factories.TextBox(nameDraft ?? PlayerName.In(gameSettings), EditPlayerName, PlayerName.Default)
        .MaxLength(PlayerName.MaxLength).AutomationName("Player name")
        .HAlign(HorizontalAlignment.Stretch).IsEnabled(!gameRunning));

    // Each HDR level is tied to a partner level, and Limit checks a new value against the
    // partner's value, which is its file value or its auto value.
    Element LevelRow(LevelSetting level)
    {
      var file = level.Value(gameSettings);
      // A stored value of zero or less means auto.
      var auto = file <= 0;
      var autoValue = AutoValue(level);
      var partnerLevel = GameSettings.HdrLevels.First(l => l.Key == level.Partner);
      var partnerFile = partnerLevel.Value(gameSettings);
      var partner = partnerFile > 0 ? partnerFile : AutoValue(partnerLevel);
      // In auto mode the slider sits at the auto value clamped into the range; a drag's draft
      // overrides what is shown until it is committed.
      var fileShown = auto ? Math.Clamp(autoValue, level.Min, level.Max) : file;
      var shown = levelDrafts.TryGetValue(level.Key, out var draft) ? draft : fileShown;
      // In auto mode the label shows the rounded auto value, or nothing when the display's HDR
      // data is unknown, even though the slider still sits at the default.
      var showing = !auto ? Nits(shown) : (DisplayHdr.Main.Value == null ? "" : Nits(Math.Round(autoValue)));
      // The slider moves only with auto off and the game closed; the Auto checkbox needs only the
      // game closed.
      var enabled = !gameRunning && !auto;
      return Factories.VStack(4,
        InfoLabel(level.Header, level.Info),
        Factories.Grid(
          [GridSize.Auto, GridSize.Star(1), GridSize.Px(130)], [GridSize.Auto],
          Factories.CheckBox(auto, v =>
          {
            // Checking Auto writes 0; unchecking writes the auto value, clamped, rounded and
            // limited, so the slider starts where auto had it.
            if (v) EditLevel(level, 0);
            else EditLevel(level, level.Limit(Math.Round(Math.Clamp(autoValue, level.Min, level.Max)), 0, partner));
          }, "Auto").MinWidth(0).IsEnabled(!gameRunning).Grid(0, 0),
          Factories.Slider(shown, level.Min, level.Max, v =>
          {
            // Changes under half a unit from the shown value, or any change while disabled, create
            // no draft.
            if (!enabled || Math.Abs(v - shown) < 0.5) return;
            // A drag only updates the draft, snapped and limited; nothing is written to the file
            // until CommitDraft.
            setLevelDrafts(levelDrafts.SetItem(level.Key, level.Limit(level.Snap(v), file, partner)));
          })
            .StepFrequency(1)
            .ThumbToolTip(false)
            .IsEnabled(enabled)
            .AutomationName(level.Header)
            .OnPreviewKeyDown((_, e) =>
            {
              // Arrow keys and D-pad or thumbstick left and right move one step; Home and End jump
              // to the range's ends.
              if (!enabled) return;
              int arrow = e.Key switch
              {
                Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Down
                  or Windows.System.VirtualKey.GamepadDPadLeft or Windows.System.VirtualKey.GamepadLeftThumbstickLeft => -1,
                Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Right
                  or Windows.System.VirtualKey.GamepadDPadRight or Windows.System.VirtualKey.GamepadLeftThumbstickRight => 1,
                _ => 0,
              };
              if (e.Key is Windows.System.VirtualKey.Home or Windows.System.VirtualKey.End)
              {
                // Marked handled in the preview phase, so the slider's own key handling doesn't
                // also move it.
                e.Handled = true;
                EditLevel(level, level.Limit(e.Key == Windows.System.VirtualKey.Home ? level.Min : level.Max, file, partner));
              }
              else if (arrow != 0)
              {
                e.Handled = true;
                // Arrows commit at once through MoveSlider, without a draft.
                MoveSlider(arrow);
              }
            })
            .OnPointerCaptureLost((_, _) => CommitDraft())
            .OnPointerReleased((_, _) => CommitDraft())
            .Margin(8, 0, 8, 0).VAlign(VerticalAlignment.Center).Grid(0, 1),
          Factories.TextBlock(showing)
            .Foreground(auto ? Theme.SecondaryText : Theme.PrimaryText)
            .VAlign(VerticalAlignment.Center).Grid(0, 2))
      );

      // One key step from the file's value, committed right away.
      void MoveSlider(int direction)
      {
        // The step starts from the file's value, not from a pending draft.
        var stepped = level.StepFrom(file, direction);
        // Written with a negated >= so a NaN step also falls back to Min, since NaN compares
        // false.
        if (!(stepped >= level.Min)) stepped = level.Min;
        EditLevel(level, level.Limit(stepped, file, partner));
      }

      // A drag's value, committed when the pointer lets go.
      void CommitDraft()
      {
        // Runs on release and on lost capture, so a drag ending either way is committed; without a
        // draft it writes nothing.
        if (levelDrafts.TryGetValue(level.Key, out var value)) EditLevel(level, value);
      }
    }

    // The graphics list depends on the game settings, the display's refresh rate, a GPU vendor
    // taken from the shader stamp and the automatic API; the launch arguments come from
    // settingsRef on each render.
    Element SettingsPanel() => (Factories.ScrollViewer(
        Factories.VStack(12,
          Factories.Subtitle("Graphics"),
          SettingsGrid([.. GameSettings.GraphicsFor(gameSettings, DisplayRefresh.Main.Value,
            GpuVendor.For(ShaderStamp.LastAdapterVendor(GameOptions.Arguments(settingsRef.Current), Paths.BuildDir),
              ShaderStamp.GpuOptionsFor(GameOptions.Arguments(settingsRef.Current), gameSettings, Paths.BuildDir)),
            DisplayDrivers.AutomaticApi(ShaderStamp.GpuOptionsFor(GameOptions.Arguments(settingsRef.Current), gameSettings, Paths.BuildDir))).Select(GameSettingRow)]),
          Factories.Subtitle("HDR"),
          SettingsGrid([.. GameSettings.HdrChoices.Select(GameSettingRow), .. GameSettings.HdrLevels.Select(LevelRow)]),
          Factories.VStack(2, [.. (DisplayHdr.Main.Value?.Describe() ?? DisplayHdr.Unknown).Select((line, i) =>
            (Element)Factories.TextBlock(line).Foreground(Theme.SecondaryText).WithKey(i.ToString()))]),
          Factories.Subtitle("Game"),
          SettingsGrid([.. GameSettings.Game.Select(GameSettingRow), PlayerNameRow()]),
          Factories.Subtitle("Controller"),
          SettingsGrid([.. GameSettings.Controller.Select(GameSettingRow)]),
          Factories.VStack(2,
          preparing
            ? [
          Factories.TextBlock("Shaders are being prepared with these settings.").Foreground(Theme.SecondaryText),
          Factories.TextBlock("They can be changed again in a few seconds, when it's done.").Foreground(Theme.SecondaryText),
            ]
            : gameRunning
            ? [
          Factories.TextBlock("The game is running: change these in its pause menu, on the Settings tab.").Foreground(Theme.SecondaryText),
          Factories.TextBlock("They show here again once it has closed.").Foreground(Theme.SecondaryText),
            ]
            : [
          Factories.TextBlock("These are the game's own settings, in welmelix.toml next to welmelix.exe. Its pause menu changes them too.").Foreground(Theme.SecondaryText),
          Factories.TextBlock("Resolution, Graphics API, Language, Intro and Player name take effect when the game starts.").Foreground(Theme.SecondaryText),
            ]),
          // The options the launcher passes to the game on every start, and the
          // launcher's own behavior.
          Factories.Expander("Advanced", Factories.VStack(16,
            Factories.VStack(4,
              InfoLabel("More welmelix.exe options", "Extra options passed to the game every time it starts, for troubleshooting or settings the launcher doesn't show, such as --log_file=run.log. They win over everything above and over the pause menu. An option typed twice counts once, with its last value. Leave it empty unless you need something specific."),
              Factories.TextBox(settings.ExtraArguments, v => updateSettings(s => s with { ExtraArguments = v }),
                "for example --log_file=run.log").AutomationName("More welmelix.exe options"),
              Factories.TextBlock("Passed to welmelix.exe at every start; they win over the settings above.").Foreground(Theme.SecondaryText)),
            Factories.VStack(4,
              InfoCheck(settings.CheckForUpdates, v => updateSettings(s => s with { CheckForUpdates = v }),
                "Check for updates when the launcher opens",
                "Looks for a new version of the fork on GitHub when the launcher opens. It downloads nothing by itself; updating, which rebuilds the game in a few minutes, is up to you."),
              InfoCheck(settings.CloseOnLaunch, v => updateSettings(s => s with { CloseOnLaunch = v }),
                "Close the launcher when the game starts",
                "Closes this window once the game is running. Turn it off to keep the launcher open while you play; its settings are locked until the game closes."),
              InfoCheck(settings.AutoPlay, v => updateSettings(s => s with { AutoPlay = v }),
                "Start the game right away when there's nothing to update",
                "Starts the game a few seconds after the launcher opens, when it's up to date, with a countdown you can cancel."))))
            .HAlign(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Stretch))
        .Padding(0, 0, 12, 0)) with { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled })
      .Margin(0, 16, 0, 0);

    // Hidden while a build or an update runs; it lists each incoming commit under a count with
    // "change" or "changes".
    Element? UpdateBanner()
    {
      if (status == null || !status.UpdateAvailable || busy) return null;
      return Factories.Expander(status.Incoming.Count == 1 ? "What's new (1 change)" : "What's new (" + status.Incoming.Count + " changes)",
          Factories.ScrollViewer(Factories.VStack(10, [.. status.Incoming.Select(c => CommitRow(c).WithKey(c.Hash))]))
        .MaxHeight(220), false)
        .HAlign(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Stretch);
    }

    // A newer launcher: say so, and name a way to move to it.
    Element? LauncherUpdateBar()
    {
      // Hidden while busy or preparing; installed builds whose target release carries a launcher
      // get the move-to-it forms, everything else gets the restart form.
      if (status == null || !status.LauncherOutdated || busy || preparing) return null;
      if (installed && status.Target?.Release is { Launcher: not null } release)
      {
        // With no release source, only the release page is offered, whatever WayFor would pick.
        var way = status.Target?.Source == null
          ? Setup.LauncherUpdate.Way.ReleasePage : Setup.LauncherUpdate.WayFor(release);
        // Whole megabytes rounded down, at least 1: 2,400,000 bytes gives "about 2 MB" and 400,000
        // gives "about 1 MB"; with no installer asset the size is empty.
        var size = release.Installer is { } asset ? $"about {Math.Max(1, asset.Size / 1_000_000)} MB" : "";
        var (text, buttonText) = way switch
        {
          Setup.LauncherUpdate.Way.InPlace => ("The game doesn't need it to play. Updating downloads it (" + size + "), replaces the launcher's program and opens the new one. Your install and settings stay as they are.", "Update the launcher"),
          Setup.LauncherUpdate.Way.Move => ("This launcher was not put here by the setup, so it can't replace itself. Updating installs the new launcher in its own folder (" + size + ", with a shortcut) and opens it on the same install; you can delete this folder afterwards. Your install and settings stay as they are.", "Move to the new launcher"),
          Setup.LauncherUpdate.Way.OtherInstalled => ("A launcher installed by the setup is already in " + Setup.LauncherUpdate.SetupFolder + ", with an install of its own. Start that one: its update bar updates it. This launcher, its install and its settings are not changed.", "Open its folder"),
          _ => ("The game doesn't need it to play. It is a separate download: the release's page has it. Your install and settings stay as they are.", "Open the release's page"),
        };
        return (Factories.InfoBar("A newer launcher is in " + release.Tag, text)
          with
          {
            // The forms that fetch something use Source!, which is set here, because a null Source
            // has already turned way into ReleasePage.
            IsOpen = true,
            IsClosable = false,
            ActionButtonContent = buttonText,
            OnActionButtonClick = way == Setup.LauncherUpdate.Way.ReleasePage ? (Action)(() => OpenInShell(Setup.LauncherUpdate.ReleasePage(release)))
                : way == Setup.LauncherUpdate.Way.OtherInstalled ? (Action)(() => OpenInShell(Setup.LauncherUpdate.SetupFolder))
                : () => ApplyLauncherUpdate(release, status.Target!.Source!, way),
          }).Severity(InfoBarSeverity.Informational);
      }
      // Reached when not installed or when the release names no launcher.
      return (Factories.InfoBar("The launcher itself was updated", "Restarting rebuilds it (about a minute) and opens the new one.")
        with
        {
          IsOpen = true,
          IsClosable = false,
          ActionButtonContent = "Restart to update the launcher",
          OnActionButtonClick = RestartForLauncherUpdate,
        }).Severity(InfoBarSeverity.Informational);
    }

    // Opens a folder (creating it first) or a web page in the shell.
    void OpenInShell(string target)
    {
      try
      {
        // Anything not starting with "http" is a path; a path with an extension is taken as a file
        // and its folder is created, otherwise the path itself is created.
        if (!target.StartsWith("http"))
          Directory.CreateDirectory(Path.HasExtension(target) ? Path.GetDirectoryName(target)! : target);
        // The shell opens it with its associated handler; a launch failure or a folder that can't
        // be created becomes a notice.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
      }
      catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
      {
        setNotice("Couldn't open " + target + ": " + ex.Message);
      }
    }

    // Starts a build. An installed update goes through the update engine first;
    // an installed build without one holds the install's lock until it ends.
    void StartBuild(BuildKind kind, BuildRunOptions? options = null, Setup.UpdateSession? session = null)
    {
      // An installed update without options goes through StartUpdate, which calls back here with
      // BuildKind.Build and the session's options.
      if (installed && kind == BuildKind.Update && options == null)
      {
        StartUpdate();
        return;
      }
      // This call owns the session, so every early return disposes it, the first one here when a
      // process with the game's name is running.
      if (Process.GetProcessesByName("welmelix").Length != 0)
      {
        session?.Dispose();
        setNotice("Close the game first: the build can't replace welmelix.exe while it's running.");
        return;
      }
      // A plain installed build holds the install lock itself; when a session is passed, no lock
      // is taken here.
      Setup.InstallLock? plainLock = null;
      if (installed && session == null)
      {
        // A lock that can't be had ends the call before any state is reset.
        try { plainLock = Setup.InstallLock.Acquire(Paths.InstallRoot); }
        catch (Setup.SetupException ex) { setNotice(ex.Plain); return; }
      }
      // Clearing the countdown keeps auto-play from firing during the build; the log restarts
      // empty and follows its end.
      setNotice(null);
      setCountdown(null);
      setStep(null);
      setActivity(null);
      setBuildResult(null);
      updateLog(_ => ImmutableList<string>.Empty);
      followLogRef.Current = true;
      BuildRun run;
      // If the run can't be created, the session and the lock are released here, since no
      // completion will do it.
      try { run = new BuildRun(kind, OnBuildLine, options); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
      {
        session?.Dispose();
        plainLock?.Dispose();
        setNotice("Couldn't start the build: " + ex.Message);
        return;
      }
      // The ref is set before the state, so the close handler sees the run at once.
      buildRef.Current = run;
      setBuild(run);
      // The completion runs on the thread pool; for installed builds, the session and the lock are
      // released in finally whether finishing succeeds or not.
      run.Completion.ContinueWith(task =>
      {
        if (installed)
        {
          var layout = new Setup.InstallLayout(Paths.InstallRoot);
          try
          {
            // Only a clean, unstopped run finishes the update session or completes a pending
            // update; I/O and access failures there are ignored.
            if (task.Result == 0 && !run.StopRequested)
            {
              if (session != null) Setup.UpdateEngine.Finish(layout, AppContext.BaseDirectory, session);
              else Setup.UpdateEngine.CompletePending(layout, AppContext.BaseDirectory);
            }
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
          finally
          {
            session?.Dispose();
            plainLock?.Dispose();
          }
        }
        setBuildResult(task.Result);
        // Refreshes the status without fetching, so the banners reflect the new build.
        CheckForUpdates(fetch: false);
        // Shaders are prepared after a clean, unstopped build, except for an update whose session
        // reports no change to the game.
        if (task.Result == 0 && !run.StopRequested && (session == null || session.GameChanged))
          PrepareShaders(PrepareKind.AfterBuild);
      }, TaskScheduler.Default);
    }

    // One line of the build's output; "==> " lines name the current step.
    void OnBuildLine(string line)
    {
      // Uses the function form, so lines from the build's thread append to the newest list; at
      // MaxLogLines the first line goes before the new one is added.
      updateLog(lines => (lines.Count >= MaxLogLines ? lines.RemoveAt(0) : lines).Add(line));
      // "==> " is four characters, so "==> Configure" sets the step to "Configure".
      if (line.StartsWith("==> ")) setStep(line.Substring(4));
    }

    void SwitchChannel()
    {
      // Toggles between "main" and "release"; any failure to write the record becomes a notice and
      // leaves the channel as it was.
      var next = channel == "main" ? "release" : "main";
      try { Setup.InstallChannel.Write(Paths.InstallRoot, AppContext.BaseDirectory, next); }
      catch (Exception error) { setNotice(error is Setup.SetupException s ? s.Plain : "Couldn't change what the launcher follows: " + error.Message); return; }
      setChannel(next);
      setNotice(next == "main"
        ? "You follow the latest changes (main) now. They are not tested and can be broken. More > Follow the releases again goes back."
        : "You follow the releases again.");
      // Checks again with a fetch, so the status reflects the new channel.
      CheckForUpdates(true);
    }

    Element? DevelopmentOptionBanner()
    {
      // Only on installed builds with at least one development option in use.
      if (!installed || !Setup.DevOptions.Current.Any) return null;
      return InfoBarBanner("Development options are in use", Setup.DevOptions.Current.Banner(), InfoBarSeverity.Warning);
    }

    Element? CountdownBanner()
    {
      // Cancel clears the countdown, and the countdown effect's cleanup drops the pending tick.
      if (countdown is not { } seconds) return null;
      return (Factories.InfoBar("Starting the game in " + seconds + "…", "You can turn this off under Advanced.")
        with { IsOpen = true, IsClosable = false, ActionButtonContent = "Cancel", OnActionButtonClick = () => setCountdown(null) }).Severity(InfoBarSeverity.Informational);
    }

    // One notice at a time: each setNotice replaces the last, and closing the banner clears it.
    Element? NoticeBanner() => notice == null ? null : (Factories.InfoBar("Something went wrong", notice) with
    {
      IsOpen = true,
      IsClosable = true,
      OnClosed = () => setNotice(null),
    }).Severity(InfoBarSeverity.Error);

    // The one status line under the title: the first thing that applies.
    Element StatusBar()
    {
      // Checked in order, first match wins: read error, update download, build, stop, failure,
      // preparation, then, once the status is in, update kinds, build state, shader results,
      // finished build and fetch error.
      if (error != null) return InfoBarBanner("Can't read the welmelix-recomp folder", error, InfoBarSeverity.Error);
      if (updating != null) return InfoBarBanner("Updating", updating, InfoBarSeverity.Informational);
      // build is non-null here: busy without an update download means a build is running.
      if (busy) return InfoBarBanner(build!.IsUpdate ? "Updating and rebuilding" : "Building",
          step == null ? "Starting…" : "Step " + step, InfoBarSeverity.Informational);
      if (build?.StopRequested == true) return InfoBarBanner("Build stopped", "Finished steps are kept, so the next build continues where this one stopped.", InfoBarSeverity.Warning);
      if (failed) return InfoBarBanner("The build failed", "The output below shows where. Play still starts the last version that built.", InfoBarSeverity.Error);
      if (preparing)
      {
        var reason = prep?.Reason;
        return InfoBarBanner(reason != null ? "Preparing shaders: " + reason : "Preparing shaders",
          (prepProgress?.Describe() ?? "Starting…") + (playAfterPrepRef.Current ? ". The game starts when it's done." : ""),
          InfoBarSeverity.Informational);
      }
      if (checking || status == null) return Factories.Empty();
      // The installed forms need a target; with main and changed patches, the update can't be
      // installed and only switching back is offered.
      if (installed && status.Target is { } target && status.UpdateAvailable)
      {
        if (target.IsMain && status.PatchesChanged)
          return InfoBarBanner("The latest changes can't be installed", "They change the ReXGlue SDK, and an install made by the setup has the SDK that came with its release (it can't build one). More > Follow the releases again goes back to the release; the next release will have the new SDK.", InfoBarSeverity.Warning);
        if (target.SwitchBack)
          return InfoBarBanner("You're on newer code than " + target.Label, "Going back checks out that release and builds it again.", InfoBarSeverity.Informational);
        // Pluralized on the count: 1 gives "1 new change", 3 gives "3 new changes".
        return InfoBarBanner(target.IsMain
            ? "The latest changes (main, untested) have " + status.Incoming.Count + " new change" + (status.Incoming.Count == 1 ? "" : "s")
            : "An update is available: " + target.Label,
          "Updating downloads what is new (and, for a release, the SDK and tools it names when they changed) and rebuilds the game, which takes a few minutes."
          + (target.IsMain ? " These changes are not tested." : "")
          + (status.PatchesChanged && !target.IsMain ? " This release has a new SDK." : ""), InfoBarSeverity.Informational);
      }
      if (status.UpdateAvailable)
        return InfoBarBanner(status.Incoming.Count == 1 ? "An update is available" : status.Incoming.Count + " updates are available",
          "Updating downloads the changes and rebuilds the game, which takes a few minutes." + (status.PatchesChanged ? " This update changes the SDK patches, so the SDK is rebuilt too." : ""), InfoBarSeverity.Informational);
      if (!status.GameBuilt)
        return InfoBarBanner("The game hasn't been built yet", "Building extracts the game from your disc image and recompiles it. The first build takes a while.", InfoBarSeverity.Warning);
      if (!status.BuildCurrent)
        return InfoBarBanner("The last build didn't finish", "Rebuild to finish it. Play starts the last version that built.", InfoBarSeverity.Warning);
      // A stopped preparation is reported before its result, whatever exit code it returned.
      if (prep != null && prep.StopRequested && prepResult != null)
        return InfoBarBanner("Shader preparation stopped", "The game still plays: it adds the shader pack by itself and compiles shaders as it meets them. More > Prepare shaders runs it again.", InfoBarSeverity.Informational);
      if (prep != null && prepResult is { } v)
      {
        if (v != 0)
          return InfoBarBanner("Shaders weren't prepared", ShaderPrepRun.Describe(v, prep.ErrorMessage) + ". The game still plays, compiling shaders as it meets them.", InfoBarSeverity.Warning);
        // The count uses "N0": 12345 shows as "12,345" in en-US.
        return InfoBarBanner(ShaderPrepRun.Describe(0, null),
          (prep.PipelinesCreated > 0
            ? prep.PipelinesCreated.ToString("N0") + " pipelines are compiled for the current settings."
            : "The shader storage is ready.")
          + (prep.ImportDisabled
            ? " The shader pack wasn't added: it stopped the game's start twice. More > Prepare shaders tries again."
            : ""),
          prep.ImportDisabled ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
      }
      // A successful build of this mount names the release tag, or the first seven characters of
      // the head's hash.
      if (buildResult == 0)
        return InfoBarBanner("Build finished", "You're on version " + (status.ReleaseTag ?? status.Head.Substring(0, 7)) + ".", InfoBarSeverity.Success);
      if (status.FetchError != null)
      {
        var detail = status.FetchDetail;
        // Copy details shows only when there is detail text; detailsCopied is reset by each
        // successful check.
        return (Factories.InfoBar("Couldn't check for updates", status.FetchError) with
        {
          IsOpen = true,
          IsClosable = false,
          ActionButtonContent = detail == null ? null : detailsCopied ? "Copied" : "Copy details",
          OnActionButtonClick = detail == null ? null : (Action)(() =>
          {
            var failure = ClipboardText.Copy(detail);
            if (failure != null) setNotice("Couldn't copy the details: " + failure);
            else setDetailsCopied(true);
          }),
        }).Severity(InfoBarSeverity.Warning);
      }
      return Factories.Empty();
    }

    Element BuildActivityRow()
    {
      // Shown only while busy; the line reads "Working…" before the first activity reading, the
      // step alone when the detail is empty, else step and detail.
      if (!busy) return Factories.Empty();
      var detail = activity is not { } a ? "Working…"
        : a.Detail.Length == 0 ? a.Step : a.Step + "  ·  " + a.Detail;
      return Factories.VStack(6,
        activity is { Percent: { } percent }
          ? Factories.Progress(percent)
          : Factories.ProgressIndeterminate(),
        Factories.TextBlock(detail).Foreground(Theme.SecondaryText).TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1))
        .Margin(0, 12, 0, 0);
    }

    // The log panel is only shown while build is set, so build! is non-null when the link is
    // clicked.
    Element LogPanel() => Card(Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
        Factories.BodyStrong("Build output").VAlign(VerticalAlignment.Center).Grid(0, 0),
        Factories.HyperlinkButton("Open the full log", null, () => OpenInShell(build!.LogFile)).Grid(0, 1)),
      Factories.ScrollViewer(
          Factories.TextBlock(logText).FontFamily(Mono).FontSize(12).IsTextSelectionEnabled(true).TextWrapping(TextWrapping.Wrap))
        .ViewChanged(e =>
        {
          // Only settled views count; for example with 1000 px scrollable at offset 980, 20 < 32,
          // so the log follows again.
          if (!e.IsIntermediate && logScroller.Current is { } scroller)
            followLogRef.Current = scroller.ScrollableHeight - scroller.VerticalOffset < 32;
        })
        .Ref(logScroller));

    // The build's output while it runs or after it failed; the settings otherwise.
    Element MainPanel() => build != null && (busy || failed) ? LogPanel() : SettingsPanel();

    Element ActionRow()
    {
      // While busy, the only extra button is "Stop build", which cancels the update download and
      // stops the build, whichever exists.
      var buttons = new List<Element>();
      if (busy)
        buttons.Add(Factories.Button("Stop build", () => { updateCtsRef.Current?.Cancel(); buildRef.Current?.Stop(); }));
      else if (status != null && error == null)
      {
        // With main and changed patches, switching back is the main action; otherwise update,
        // build or rebuild, in that order, at most one.
        if (status.UpdateAvailable && installed && status.Target is { IsMain: true } && status.PatchesChanged)
          buttons.Add(Factories.Button("Follow the releases again", SwitchChannel).AccentButton());
        else if (status.UpdateAvailable) buttons.Add(Factories.Button(status.Target?.SwitchBack == true ? "Go back to the release" : "Update and rebuild", () => StartBuild(BuildKind.Update)).AccentButton());
        else if (!status.GameBuilt) buttons.Add(Factories.Button("Build the game", () => StartBuild(BuildKind.Build)).AccentButton());
        // a failed run leaves the state current: Play still starts the last good
        // build, and Rebuild is how the user gets a fresh try
        else if (!status.BuildCurrent || failed) buttons.Add(Factories.Button("Rebuild", () => StartBuild(BuildKind.Build)).AccentButton());
      }

      // While shaders are being prepared: stop without playing, or play now.
      if (preparing)
      {
        // While preparing, only Stop and Play now appear, and the early return leaves Play out.
        buttons.Add(Factories.Button("Stop", StopPreparation)
          .AutomationName("Stop preparing shaders")
          .ToolTip("End the shader preparation and don't start the game"));
        buttons.Add(Factories.Button(Factories.HStack(8, Factories.Icon(Symbol.Play), Factories.TextBlock("Play now")), PlayNow)
          .AccentButton()
          .AutomationName("Play now")
          .ToolTip("End the shader preparation and start the game now. The game adds the shader pack by itself when it starts.")
          .MinWidth(120));
        return Factories.HStack(8, [.. buttons]).HAlign(HorizontalAlignment.Right)
          .Margin(0, 16, 0, 0);
      }

      var play = Factories.Button(Factories.HStack(8, Factories.Icon(Symbol.Play), Factories.TextBlock(gameRunning ? "Running" : "Play")), PlayGame)
        .AutomationName("Play");
      // Play is the accent button only when no other main action is shown.
      if (buttons.Count == 0 && !busy) play = play.AccentButton();
      // Enabled when a build exists, nothing runs and the game isn't open; with an update pending
      // it plays the installed version.
      buttons.Add(play.IsEnabled(gameBuilt && !busy && !gameRunning)
        .ToolTip(status?.UpdateAvailable == true ? "Play the installed version without updating" : "Start the game").MinWidth(120));
      return Factories.HStack(8, [.. buttons]).HAlign(HorizontalAlignment.Right)
        .Margin(0, 16, 0, 0);
    }

    // MARK: - Playing and shaders

    // Play: prepares shaders first when they need it (the game starts once
    // that finishes), unless the user stopped a preparation.
    void PlayGame()
    {
      // A running preparation blocks Play; its completion starts the game when it was asked to.
      setCountdown(null);
      if (prepRef.Current?.Completion is { IsCompleted: false }) return;
      // After the user stopped a preparation, Play skips the check; the pack hash in
      // ShaderPrepSkipPack goes to the check so a pack that failed for good isn't offered again.
      if (!prepDeclinedRef.Current)
      {
        var check = ShaderStamp.Check(Paths.Repo, Paths.BuildDir, GameOptions.Arguments(settings), ReadGameSettings(), settings.ShaderPrepSkipPack);
        // When PrepareShaders returns false, the game starts right away instead.
        if (check.Reason != null && PrepareShaders(PrepareKind.BeforePlay, check.Reason))
          return; // starts once it has finished, whatever the result
      }
      StartGame();
    }

    // Prepares the game's shader storage in the background. False when there's
    // nothing to prepare, it can't run now, or it failed to start.
    bool PrepareShaders(PrepareKind kind, string? reason = null)
    {
      // Only one preparation at a time; the ref is used because the state may not have updated
      // yet.
      if (prepRef.Current?.Completion is { IsCompleted: false }) return false;
      var manual = kind == PrepareKind.Manual;
      string? packFile = null;
      // A failure to work out the pack's path counts as having no pack.
      try { packFile = ShaderStamp.PackFile(Paths.Repo, GameOptions.Arguments(settingsRef.Current), ReadGameSettings(), Paths.BuildDir); }
      catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { }
      if (packFile == null || !File.Exists(packFile) || !File.Exists(Paths.GameExe))
      {
        // Only a manual request reports why nothing runs; automatic ones fail silently.
        if (manual) setNotice("This version has no shader pack, so there are no shaders to prepare.");
        return false;
      }
      if (GameIsRunning())
      {
        if (manual) setNotice("Close the game first: shaders are prepared while it isn't running.");
        return false;
      }
      // A new preparation clears the countdown, the last result and progress, and any earlier
      // decline.
      setCountdown(null);
      setPrepResult(null);
      setPrepProgress(null);
      prepDeclinedRef.Current = false;
      try
      {
        // setPrepProgress is passed as the run's progress callback.
        var run = new ShaderPrepRun(Paths.GameExe, GameOptions.Arguments(settingsRef.Current), setPrepProgress, Paths.LogsDir, reason, manual);
        var packHash = ShaderStamp.PackHash(packFile);
        // The ref is set before the state, so PlayGame and a second PrepareShaders see it at once.
        prepRef.Current = run;
        // Only a BeforePlay preparation starts the game afterwards; AfterBuild and Manual clear
        // the flag.
        playAfterPrepRef.Current = kind == PrepareKind.BeforePlay;
        setPrep(run);
        run.Completion.ContinueWith(task =>
        {
          // A faulted task counts as -1.
          var result = task.IsFaulted ? -1 : task.Result;
          // a pack that fails for good isn't offered again before Play
          if (!run.StopRequested && result == 0)
            updateSettings(s => s.ShaderPrepSkipPack != null ? s with { ShaderPrepSkipPack = null } : s);
          else if (!run.StopRequested && !ShaderPrepRun.IsTransient(result) && packHash != null)
            updateSettings(s => s with { ShaderPrepSkipPack = packHash });
          // Set last, after the skip setting is updated; this result triggers the effect that may
          // start the game.
          setPrepResult(result);
        }, TaskScheduler.Default);
        return true;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
      {
        // A block reported by AppControl gets its message for "Play" even for automatic runs;
        // other failures are reported only for manual ones.
        if (AppControl.IsBlock(ex)) setNotice(AppControl.Message("Play"));
        else if (manual) setNotice("Couldn't prepare shaders: " + ex.Message);
        return false;
      }
    }

    // Stop the preparation and don't start the game.
    void StopPreparation()
    {
      // Clearing the flag keeps the completion from starting the game; the decline makes the next
      // Play skip preparation.
      playAfterPrepRef.Current = false;
      prepDeclinedRef.Current = true;
      prepRef.Current?.Stop();
    }

    // Stop the preparation and start the game once it has ended.
    void PlayNow()
    {
      // The run's completion sets prepResult, and the prepResult effect then starts the game.
      playAfterPrepRef.Current = true;
      prepRef.Current?.Stop();
    }

    void StartGame()
    {
      // Once exiting, nothing starts; the countdown is cleared either way.
      setCountdown(null);
      if (exitingRef.Current) return;
      try
      {
        // Started through the shell, in the build folder, with the arguments built from this
        // render's settings.
        Process.Start(new ProcessStartInfo(Paths.GameExe, GameOptions.Arguments(settings))
        {
          WorkingDirectory = Paths.BuildDir,
          UseShellExecute = true
        });
        // The exiting flag lets the close go through without the build prompt.
        if (settings.CloseOnLaunch) { exitingRef.Current = true; ReactorApp.Exit(); }
        else setGameRunning(true); // keep the launcher open; Play unlocks when the game closes
      }
      catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
      {
        setNotice(AppControl.IsBlock(error) ? AppControl.Message("Play") : "Couldn't start the game: " + error.Message);
      }
    }

    // MARK: - Settings forms

    // One committed change to the game's settings file. Nothing is written
    // while the game is running: it writes the same file.
    void SetGameSetting(string key, object value)
    {
      // A running game gets no write; setting gameRunning locks the controls at once instead of
      // waiting for the poll.
      if (GameIsRunning()) { setGameRunning(true); return; }
      try
      {
        Directory.CreateDirectory(Paths.BuildDir);
        // One key per call; the dictionary is then re-read, so the form shows what the file now
        // holds.
        GameSettingsFile.Set(GameSettingsPath, new Dictionary<string, object> { [key] = value });
        setGameSettings(ReadGameSettings());
        // The first successful write retires the migration, marking the settings as living in the
        // game's file.
        if (!settingsRef.Current.SettingsInGameFile) updateSettings(SettingsMigration.Retire);
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
      {
        setNotice("Couldn't save the setting in " + GameSettingsPath + ": " + error.Message);
      }
    }

    // The player name field: the typed text stays on screen; the file gets a
    // name only when the game can take it, and loses it when the field is
    // emptied or the name is invalid.
    void EditPlayerName(string typed)
    {
      // ForFile gives null when the cleaned name can't go in the file.
      var cleaned = PlayerName.Clean(typed);
      var nameForFile = PlayerName.ForFile(cleaned);
      var current = PlayerName.In(gameSettings);
      // With the game running, the draft isn't updated either.
      if (GameIsRunning()) { setGameRunning(true); return; }
      setNameDraft(cleaned);
      // An empty name in the file counts as none, so clearing a field that had no name writes
      // nothing.
      if (nameForFile == (current.Length == 0 ? null : current)) return; // nothing to save
      if (nameForFile != null) { SetGameSetting(PlayerName.Key, nameForFile); return; }
      // No valid name: the key is removed, so the game falls back to its own name.
      try
      {
        GameSettingsFile.Remove(GameSettingsPath, new[] { PlayerName.Key });
        setGameSettings(ReadGameSettings());
        if (!settingsRef.Current.SettingsInGameFile) updateSettings(SettingsMigration.Retire);
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
      {
        setNotice("Couldn't save the setting in " + GameSettingsPath + ": " + error.Message);
      }
    }

    // One committed HDR value: 0 for auto, else the value, written as a whole
    // number when it is one.
    void EditLevel(LevelSetting level, double value)
    {
      // The draft is dropped first, so the slider shows the file's value from the next render.
      setLevelDrafts(levelDrafts.Remove(level.Key));
      // Skipped only when the value matches and the key exists, so a missing key is always
      // written, even when its default value matches.
      if (Math.Abs(value - level.Value(gameSettings)) < 1e-9 && gameSettings.ContainsKey(level.Key)) return;
      var whole = Math.Round(value);
      // Whole values are written as integers: 300.0 is written as 300, while 299.5 stays
      // fractional.
      SetGameSetting(level.Key, Math.Abs(value - whole) < 1e-9 ? (object)(long)whole : value);
    }

    // MARK: - Window events

    // The title bar's close button asks before stopping a build (the confirmation
    // dialog below); with no build running, or once a confirmed one's stopping,
    // the close goes through.
    void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
      // A running build cancels the close and opens the dialog, unless an exit is already under
      // way.
      if (!exitingRef.Current && buildRef.Current?.Completion is { IsCompleted: false })
        { e.Cancel = true; setConfirmExit(true); return; }
      // A preparation still running when the launcher closes is stopped.
      exitingRef.Current = true;
      // Passing through, the close marks the launcher as exiting and drops any pending play after
      // preparation.
      playAfterPrepRef.Current = false;
      prepRef.Current?.Stop();
    }

    // Close ("Keep building") is the default button, so Enter doesn't stop the build.
    Element BuildConfirmDialog() => Factories.ContentDialog("Stop the build?",
      Factories.TextBlock("A build is running. Quitting stops it; finished steps are kept, so the next build continues where this one stopped.").TextWrapping(TextWrapping.Wrap),
      "Stop and quit") with
    {
      IsOpen = confirmExit,
      CloseButtonText = "Keep building",
      DefaultButton = ContentDialogButton.Close,
      OnClosed = result =>
      {
        setConfirmExit(false);
        // Only the primary button stops the build and quits; the exiting flag lets the resulting
        // close go through.
        if (result != ContentDialogResult.Primary) return;
        exitingRef.Current = true;
        buildRef.Current?.Stop();
        ReactorApp.Exit();
      },
    };

    // MARK: - Updates

    async Task CheckForUpdates(bool fetch = true)
    {
      // checking is cleared in finally whatever happens; the status work runs on the thread pool.
      setChecking(true);
      try
      {
        var updated = await Task.Run(() => Repo.GetStatusAsync(fetch));
        setStatus(updated);
        setDetailsCopied(false);
        // A successful check clears the read error and resets the copied label.
        setError(null);
      }
      catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception)
      {
        // These failures show the read-error banner, and ActionRow shows no main action while
        // error is set.
        setError(error.Message);
      }
      finally { setChecking(false); }
    }

    // An installed update: the update engine downloads and extracts it in the
    // background, then the build runs with its options.
    async void StartUpdate()
    {
      // async void: it returns at the first await, and its outcomes arrive as notices or as a
      // build.
      if (Process.GetProcessesByName("welmelix").Length != 0)
      {
        setNotice("Close the game first: the build can't replace welmelix.exe while it's running.");
        return;
      }
      var target = status?.Target;
      // Needs a status from an earlier check to know the target.
      if (target == null)
      {
        setNotice("Check for updates first.");
        return;
      }
      setNotice(null);
      // updating makes busy true, so the "Stop build" button appears and can cancel the token
      // below.
      setUpdating("Getting ready…");
      var cts = new CancellationTokenSource();
      updateCtsRef.Current = cts;
      Setup.UpdateSession session;
      try
      {
        // The install layout is built from InstallRoot; each progress text gets "…" appended for
        // the status bar.
        session = await Task.Run(() => Setup.UpdateEngine.PrepareAsync(
          new(Paths.InstallRoot), target, _ => { },
          new Progress<string>(text => setUpdating(text + "…")), cts.Token));
      }
      catch (OperationCanceledException)
      {
        setUpdating(null);
        // A cancelled download leaves what was already downloaded.
        setNotice("The update was stopped. What was downloaded is kept.");
        return;
      }
      catch (Exception error)
      {
        setUpdating(null);
        setNotice(error is Setup.SetupException s ? s.Plain : "The update stopped: " + error.Message);
        return;
      }
      setUpdating(null);
      // Ownership of the session passes to StartBuild, which disposes it on every path.
      StartBuild(BuildKind.Build, session.Options, session);
    }

    // Rebuilds the launcher with its update script, which waits for this
    // process to end.
    void RestartForLauncherUpdate()
    {
      try
      {
        // Started without the shell so ArgumentList applies; -WaitFor passes this process's id so
        // the script waits for it to end.
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, WorkingDirectory = Paths.LauncherDir };
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Paths.UpdateLauncherScript, "-WaitFor", Environment.ProcessId.ToString() })
          info.ArgumentList.Add(arg);
        Paths.AddGitDir(info);
        Process.Start(info);
        // After a successful start, the launcher quits like a confirmed close: marked as exiting,
        // any preparation stopped.
        exitingRef.Current = true;
        playAfterPrepRef.Current = false;
        prepRef.Current?.Stop();
        ReactorApp.Exit();
      }
      catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
      {
        // A failed start leaves the launcher running, with a notice.
        setNotice("Couldn't update the launcher: " + ex.Message);
      }
    }

    // async void: the download runs on the thread pool and can't be cancelled, and the status bar
    // shows its progress.
    async void ApplyLauncherUpdate(Setup.ReleaseInfo release, Setup.ReleaseSource source, Setup.LauncherUpdate.Way way)
    {
      setNotice(null);
      setUpdating("Getting the new launcher…");
      try
      {
        // Whole megabytes: 12,500,000 of 40,000,000 bytes reads "12 of 40 MB".
        Action<long, long> progress = (done, total) =>
          setUpdating($"Downloading the new launcher: {done / 1_000_000} of {total / 1_000_000} MB…");
        var installer = await Task.Run(() => Setup.LauncherUpdate.FetchInstallerAsync(
          release, source, progress, CancellationToken.None));

        setUpdating("Starting the installer…");
        Setup.LauncherUpdate.Start(way, installer, Setup.LauncherUpdate.NewReadyFile());
      }
      catch (Exception error)
      {
        setUpdating(null);
        // Any failure, setup or other, clears the status bar and becomes a notice; the launcher
        // stays open.
        setNotice(error is Setup.SetupException s ? s.Plain : "The launcher could not be updated: " + error.Message);
        return;
      }
      // The installer started, so the launcher exits the same way a restart does.
      exitingRef.Current = true;
      playAfterPrepRef.Current = false;
      prepRef.Current?.Stop();
      ReactorApp.Exit();
    }
  }
}
