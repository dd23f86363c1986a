/*
 * Runs a setup wizard as one component whose Render keeps all the page state in hooks, recomputes
 * the folder and disk-space checks on each pass, and picks one of five page builders. Work leaves
 * the UI thread in three places, each on Task.Run: loading the release (LoadReleaseAsync),
 * inspecting the chosen game (CheckGame) and running the SetupEngine (RunSetup). The first two are
 * tagged with a generation number, so an answer to an older request is dropped. The engine's
 * Changed event bumps a reducer counter, which redraws the step list, the log tail and the taskbar
 * progress. Pages normally go Welcome, PickGame, Checking, Setup, Ready, and AdoptOrPick can jump
 * from Welcome straight to Setup.
 */
using System.Diagnostics;
using VelleTia.Setup;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace VelleTia;

/// <summary>
/// The setup wizard: which page is showing, what is in the boxes, and the background task that does the work.
/// </summary>
internal sealed class WizardApp : Component
{
    /// <summary>Where the setup suggests to put it: a folder in the local application data, or a folder of its own at
    /// the top of the system drive when that path has an unsafe character or is too long.</summary>
    private static string ChooseDefaultFolder()
    {
        // The first choice sits under the local application data folder. It is kept only if
        // PathBudget finds no unsafe character in it and it fits within MaxRootLength.
        var preferred = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELMELIX");
        if (PathBudget.UnsafeCharacter(preferred) is null && preferred.Length <= PathBudget.MaxRootLength)
            return preferred;

        // The fallback is the same folder name at the root of the drive that holds the system
        // directory. "C:\\" is used when GetPathRoot returns null.
        return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "WELMELIX");
    }

    /// <summary>
    /// Computed once per process, when the class is first used. Every later render and the
    /// empty-box fallbacks in CheckGame and WelcomePage share this value.
    /// </summary>
    private static readonly string DefaultFolder = ChooseDefaultFolder();
    /// <summary>
    /// A font family list: the text uses the second name when the first isn't installed.
    /// </summary>
    private const string Mono = "Cascadia Mono, Consolas";

    public override Element Render()
    {
        // Development options for this run. Their values take precedence over the saved install
        // record and the defaults in the state below.
        var dev = DevOptions.Current;
        // Reads the install record once, from the install root that Paths knows about. With no
        // known root the record is null, and every record?. below falls through to its default.
        var record = UseMemo(() =>
        {
            var folder = Paths.InstallRoot;
            return folder is null ? null : InstallRecord.Load(Path.Combine(folder, InstallLayout.RecordName));
        });

        var (page, setPage) = UseState(WizardPage.Welcome);
        // Precedence is the development option, then the root saved in the record, then
        // DefaultFolder. For example, with no dev InstallDir and a record naming D:\Games\X, the
        // box starts at D:\Games\X.
        var (installDir, setInstallDir) = UseState(dev.InstallDir ?? record?.InstallRoot ?? DefaultFolder, false);

        var (gamePath, setGamePath) = UseState(dev.GamePath ?? record?.GameSource);
        // Starts in in-place mode when a development option asks for it or when the earlier
        // install was recorded with GameMode "in-place".
        var (inPlace, setInPlace) = UseState(dev.InPlace || record?.GameMode == "in-place");

        var (release, setRelease) = UseState<ReleaseInfo?>(null);
        var (releaseSource, setReleaseSource) = UseState<ReleaseSource?>(null);
        var (releaseError, setReleaseError) = UseState<string?>(null);
        const string LookingUp = "Looking up the latest release…";
        var (releaseDetail, setReleaseDetail) = UseState<string?>(null);
        // The text shown beside the spinner while the release loads. LoadReleaseAsync replaces it
        // with each progress line the source reports.
        var (releaseProgress, setReleaseProgress) = UseState(LookingUp);

        // A folder of downloaded files, for when this PC's web browser can reach GitHub but this setup's
        // downloader can't.
        var (offlineFolder, setOfflineFolder) = UseState(dev.Downloads);
        var (offlineOpen, setOfflineOpen) = UseState(false, false);
        // Generation counters for LoadReleaseAsync and CheckGame. Each call takes the next number,
        // and only the call holding the current number may publish its result.
        var loadRef = UseRef(0);
        var checkRef = UseRef(0);

        // Null both before a check and while one runs. CheckingPage and the Buttons read a null
        // check as nothing decided yet.
        var (check, setCheck) = UseState<GameCheckResult?>(null);
        var (checking, setChecking) = UseState(false);

        var (runState, setRunState) = UseState(RunState.Idle);
        // A counter that exists only to force a re-render. The engine's Changed event, the end of
        // a run and the "Check again" button bump it.
        var (tick, bump) = UseReducer(0);
        var (notice, setNotice) = UseState<string?>(null);
        var (confirmExit, setConfirmExit) = UseState(false, false);
        var (detailsOpen, setDetailsOpen) = UseState(false, false);

        // Refs rather than state, because background tasks and event handlers read them later and
        // need the current value, not the value captured at their render.
        var engineRef = UseRef<SetupEngine?>(null);
        var ctsRef = UseRef<CancellationTokenSource?>(null);
        var exitingRef = UseRef(false);
        var autoRef = UseRef(dev.Auto); // one run only, even across re-renders and an install-folder change
        // Set by AdoptOrPick when a resumed folder already holds the game. RunSetup then takes the
        // path and in-place choice from it. CheckGame clears it.
        var adoptedRef = UseRef<AdoptedGame?>(null);

        // The space the install needs, from the total size of the release's game files and whether
        // the game is copied (!inPlace). It is 0 until a release is known, so enoughRoom is true
        // while loading.
        var needed = release?.Game is { } game
            ? PathBudget.RequiredBytes(game.Files.Sum(f => f.Size), !inPlace)
            : 0L;

        var resumes = false;
        // The folder checks run only on the Welcome page. Elsewhere folderProblem is null, free is
        // 0 and resumes stays false.
        var folderProblem = page == WizardPage.Welcome ? PathBudget.Problem(installDir, out resumes) : null;
        // A warning is looked for only when there is no problem, so the page never shows both a
        // problem and a warning for one folder.
        var folderWarning = folderProblem is null && page == WizardPage.Welcome ? PathBudget.Warning(installDir) : null;
        // Asked every render, so it appears without having to choose the folder again.
        var free = page == WizardPage.Welcome ? PathBudget.FreeBytes(installDir) : 0L;
        // A folder the setup is resuming already holds what it needs, so the free space doesn't hold it back.
        var enoughRoom = resumes || free >= needed;

        // What the chosen offline folder still needs from the user; only the welcome page shows it.
        IReadOnlyList<OfflineFile> offlineFiles = page == WizardPage.Welcome && release is not null && releaseSource is { IsOffline: true }
            ? releaseSource.OfflineFiles()
            : [];
        // Counts the files still absent from the offline folder. Any non-zero count keeps the
        // Welcome page's Next disabled.
        var offlineMissing = offlineFiles.Count(static f => !f.Present);

        // Effect with no dependency list: sets the title bar theme and starts the first release
        // lookup. It reads the folder from the development Downloads option when one is given.
        UseEffect(() =>
        {
            var window = ReactorApp.PrimaryWindow?.AppWindow;
            if (window is not null)
            {
                // The title bar renders dark whatever the window's theme is, until it is asked to follow it.
                window.TitleBar.PreferredTheme = TitleBarTheme.UseDefaultAppMode;
            }

            // Not awaited: LoadReleaseAsync reports everything through state setters, and the
            // generation check keeps a later lookup from being overwritten.
            _ = LoadReleaseAsync(dev.Downloads);
        });

        // Closing mid-run asks first.
        UseEffect(() =>
        {
            // With no primary window there is nothing to hook. An empty cleanup is returned so the
            // effect always hands back a delegate.
            var window = ReactorApp.PrimaryWindow;
            if (window is null)
            {
                return static () => { };
            }

            // The effect depends on runState, so it unhooks and rehooks on each change. OnClosing
            // therefore always closes over the runState of the latest render.
            window.Closing += OnClosing;
            return () =>
            {
                window.Closing -= OnClosing;
            };
        }, runState);

        UseEffect(() =>
        {
            // The automatic path in development runs. It fires only once a release has arrived
            // while the Welcome page is showing, and only while autoRef is still set.
            if (!autoRef.Current || release is null || page != WizardPage.Welcome)
            {
                return;
            }

            // A folder PathBudget rejects stops the automatic run without clearing autoRef. The
            // effect tries again the next time release changes.
            if (PathBudget.Problem(installDir, out _) is not null)
            {
                return;
            }

            // Cleared before acting, so a later release load or re-render can't start a second
            // automatic run.
            autoRef.Current = false;
            if (dev.GamePath is null)
            {
                // Without a development game path, it goes on as the Next button would: it adopts
                // a game already in a resumed folder, or else shows the game picker.
                CaptureAfterSettle(AdoptOrPick);
                return;
            }

            CaptureAfterSettle(() => CheckGame(dev.GamePath));
        }, release);

        UseEffect(() =>
        {
            // Starts the setup on its own once a development auto run's check passes. This covers
            // only the Checking page and only when nothing has run yet.
            if (dev.Auto && check is { Ok: true } && page == WizardPage.Checking && runState == RunState.Idle)
            {
                CaptureAfterSettle(RunSetup);
            }
        }, check);

        // The progress on the taskbar button: the bar fills with the steps as they finish, red when it stopped.
        // The reducer's counter is on the list, so it recomputes.
        UseEffect(() =>
        {
            // Progress is null when the window has no taskbar progress to drive, and then nothing
            // is shown.
            var taskbar = ReactorApp.PrimaryWindow?.Progress;
            if (taskbar is null)
            {
                return;
            }

            var steps = engineRef.Current?.Steps;
            if (runState == RunState.Running && steps is not null)
            {
                taskbar.State = TaskbarProgressState.Normal;
                // Finished steps count 1, running steps count their fraction, and steps with no
                // fraction count 0, averaged over all steps. For example, three steps with one
                // finished and one at 0.5 give (1 + 0.5 + 0) / 3 = 0.5.
                taskbar.Value = Math.Clamp(steps.Sum(s => s.Finished
                    ? 1.0
                    : s.Fraction ?? 0) / steps.Count, 0, 1);
            }
            else if (runState == RunState.Failed)
            {
                // A failed run shows a full bar in the error state, so the button stands out
                // whatever the steps reached.
                taskbar.State = TaskbarProgressState.Error;
                taskbar.Value = 1;
            }
            else
            {
                // Idle, Done and Cancelled all take this branch, and so does Running before the
                // engine has any steps.
                taskbar.Clear();
            }
        }, runState, tick);

        // The quit timer, for development runs that are left to themselves: it closes the setup either way.
        UseEffect(() =>
        {
            // A value of 0 or less turns the timer off. The effect then has nothing to cancel.
            if (dev.QuitAfterSeconds <= 0)
            {
                return static () => { };
            }

            var cts = new CancellationTokenSource();
            // The continuation runs on the thread pool (TaskScheduler.Default). That is why the
            // exit is queued onto the UI dispatcher and not called directly.
            _ = Task.Delay(TimeSpan.FromSeconds(dev.QuitAfterSeconds), cts.Token).ContinueWith(t =>
            {
                // Cancelling the token in the cleanup cancels the delay task, and that ends here
                // without quitting.
                if (t.IsCanceled)
                {
                    return;
                }

                // Set before cancelling, so OnClosing lets the window close without asking.
                exitingRef.Current = true;
                CancelSetup();
                ReactorApp.UIDispatcher.TryEnqueue(() => ReactorApp.Exit());
            }, TaskScheduler.Default);
            return () => cts.Cancel();
        });

        // One capture per page and state, named by what is on it.
        UseEffect(() =>
        {
            // The capture is named after the page and run state, for example "Checking-Idle". The
            // dependency list uses booleans for check and release, so it fires when they appear or
            // go, not on each new value.
            _ = WizardShots.TakeAsync($"{page}-{runState}");
        }, new object[] { page, runState, check is null, release is null, checking });

        // While screenshots are on, one more every twenty seconds.
        UseEffect(() =>
        {
            if (dev.ShotsDir is null)
            {
                return static () => { };
            }

            var cts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // Task.Delay throws OperationCanceledException once the cleanup cancels
                        // the token. The empty catch turns that into the loop's normal end.
                        await Task.Delay(20000, cts.Token);
                        await WizardShots.TakeAsync("tick");
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
            return () => cts.Cancel();
        });

        // The discard arm covers WizardPage.Ready, the only value not named above.
        var body = page switch
        {
            WizardPage.Welcome => WelcomePage(),
            WizardPage.PickGame => PickGamePage(),
            WizardPage.Checking => CheckingPage(),
            WizardPage.Setup => SetupPage(),
            _ => ReadyPage(),
        };

        // The confirmation OnClosing opens during a run. Close ("Keep going") is the default
        // button, so Enter or Escape keeps the setup running.
        var dialog = Factories.ContentDialog("Stop the setup?",
            Factories.TextBlock("The setup is running. Quitting stops it; what is done is kept, and the next start continues from there.").TextWrapping(TextWrapping.Wrap),
            "Stop and quit") with
        {
            IsOpen = confirmExit,
            CloseButtonText = "Keep going",
            DefaultButton = ContentDialogButton.Close,
            OnClosed = result =>
            {
                setConfirmExit(false);
                // Only the primary "Stop and quit" button exits. Any other way of closing the
                // dialog just hides it.
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                // Set before Exit, so the Closing event Exit raises passes straight through
                // OnClosing.
                exitingRef.Current = true;
                CancelSetup();
                ReactorApp.Exit();
            },
        };

        // One star-sized column and three rows: the banner, the scrolling page and the button row.
        // The dialog goes in without a grid position.
        var content = Factories.Grid([GridSize.Star(1)],
        [
            GridSize.Auto,
            GridSize.Star(1),
            GridSize.Auto,
        ],
        [
            DevBanner().Grid(0, 0, 1, 1),
            // The right padding keeps the scroll bar clear of the content.
            (Factories.ScrollViewer(body.Padding(0, 0, 12, 0)) with { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }).Grid(1, 0, 1, 1),
            Buttons().Grid(2, 0, 1, 1),
            dialog,
        ])
            .Padding(24);

        // During screenshot runs the content is given the base background brush.
        return dev.ShotsDir is null ? content : content.Background(Theme.Ref("SolidBackgroundFillColorBaseBrush"));

        // Asks GitHub about the latest release, or reads a folder of downloaded files, and publishes the result
        // only if nothing newer was asked for in the meantime.
        async Task LoadReleaseAsync(string? downloads = null)
        {
            // Claims the next generation number. Every setter below first checks that no newer
            // call has taken a number since.
            var mine = ++loadRef.Current;
            setReleaseError(null);
            setReleaseDetail(null);
            // Clears the old release first, so the Welcome page shows the spinner and Next stays
            // disabled until this load settles.
            setRelease(null);
            setReleaseProgress(downloads is null ? LookingUp : "Reading the folder…");

            try
            {
                // A downloads folder builds an offline source from the files in it. Otherwise the
                // source comes from the development override, which may be null.
                var source = downloads is not null
                    ? ReleaseSource.FromDownloads(downloads)
                    : ReleaseSource.FromOverride(dev.ReleaseSource);
                if (mine == loadRef.Current)
                {
                    setReleaseSource(source);
                }
                // LoadAsync runs on the thread pool. Its progress callback updates the spinner
                // text only while this call is still the newest.
                var found = await Task.Run(() => source.LoadAsync(CancellationToken.None, line =>
                {
                    if (mine == loadRef.Current)
                    {
                        setReleaseProgress(line);
                    }
                }));
                if (mine == loadRef.Current)
                {
                    setRelease(found);
                }
            }
            catch (SetupException ex)
            {
                // A failure from a superseded call is ignored, so it can't cover the result of the
                // newer one.
                if (mine != loadRef.Current)
                {
                    return;
                }

                // The plain message goes in the error bar. The detail feeds "Copy details" and the
                // Details expander in ReleaseStatus.
                setReleaseError(ex.Plain);
                setReleaseDetail(ex.Detail);
            }
        }

        void CheckGame(string path)
        {
            // A game chosen by hand replaces any game adopted from a resumed folder, so RunSetup
            // uses gamePath again.
            adoptedRef.Current = null;
            setGamePath(path);
            setCheck(null);
            setChecking(true);
            // Goes to the Checking page at once. It shows the spinner, because check is null and
            // checking is true.
            setPage(WizardPage.Checking);

            // Taken on the UI thread, so the background task works on a fixed fingerprint and
            // install path.
            var fingerprint = release!.Game.ToFingerprint();
            // The check uses the same path RunSetup will use: the trimmed box value made absolute,
            // or DefaultFolder when the box is empty or white space.
            var install = Path.GetFullPath(string.IsNullOrWhiteSpace(installDir) ? DefaultFolder : installDir.Trim());
            var mine = ++checkRef.Current;
            _ = Task.Run(() =>
            {
                GameCheckResult result;
                try
                {
                    // Rejects the game inside the install folder, and the install folder inside
                    // the game. The second test applies only when the game is a folder, since a
                    // single .iso file can't contain a folder.
                    if (PathBudget.IsInside(path, install) || (Directory.Exists(path) && PathBudget.IsInside(install, path)))
                    {
                        result = new GameCheckResult(GameVerdict.NotAGame,
                            "The game and the install can't be in each other's folders",
                            "The install folder is made for the setup's own files, and your game is only read. " +
                            "Choose a game outside the install folder, or another install folder.", [], null, null);
                    }
                    else
                    {
                        // The inspection may leave an open handle in source; only the result is
                        // wanted here, so it is disposed at once.
                        result = GameChecker.Inspect(path, fingerprint, out var source);
                        source?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during inspection becomes a NotAGame result carrying the
                    // exception's message. The Checking page then shows it like any failed check.
                    result = new GameCheckResult(GameVerdict.NotAGame, "This isn't a Midnight Club: Los Angeles disc or folder",
                        "That can't be read: " + ex.Message, [], null, null);
                }

                // A check of a game chosen before the newest one is dropped.
                if (mine != checkRef.Current) return;
                // Reached only by the newest check. Setting the result and clearing checking
                // together replace the spinner with the verdict.
                setCheck(result);
                setChecking(false);
            });
        }

        async void PickFile()
        {
            // The picker is started before the try. Awaiting it inside the try lets a chooser that
            // fails to open turn into a notice.
            var picking = UseFilePickerAsync(new FilePickerOptions([".iso"], PickerLocationId.DocumentsLibrary, "Choose"));
            try
            {
                var file = await picking;
                if (file is not null)
                {
                    CheckGame(file.Path);
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                setNotice("Couldn't open the file chooser: " + ex.Message);
            }
        }

        async void PickGameFolder()
        {
            var picking = UseFolderPickerAsync(new FolderPickerOptions(PickerLocationId.DocumentsLibrary, "Choose"));
            try
            {
                var folder = await picking;
                if (folder is not null)
                {
                    // A chosen folder goes through the same check as an .iso file. GameChecker
                    // decides which kind it is.
                    CheckGame(folder.Path);
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                setNotice("Couldn't open the folder chooser: " + ex.Message);
            }
        }

        // Where the downloaded files are, for the "Choose the folder…" button.
        async void PickDownloads()
        {
            var picking = UseFolderPickerAsync(new FolderPickerOptions(PickerLocationId.DocumentsLibrary, "Use this folder"));
            try
            {
                var folder = await picking;
                if (folder is null)
                {
                    return;
                }

                // Remembered so that a failed read can be retried on the same folder, and so that
                // the file list can name it.
                setOfflineFolder(folder.Path);
                setNotice(null);
                // The release is reloaded from the folder. The offline source then lists the files
                // the folder still lacks.
                _ = LoadReleaseAsync(folder.Path);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                setNotice("Couldn't open the folder chooser: " + ex.Message);
            }
        }

        void CopyDetails(string text)
        {
            // ClipboardText.Copy returns an error text or null, and the notice reports either
            // outcome.
            var error = ClipboardText.Copy(text);
            setNotice(error is not null
                ? "Couldn't copy the details: " + error
                : "The details are copied. Paste them into a report on GitHub.");
        }

        async void PickInstallFolder()
        {
            var picking = UseFolderPickerAsync(new FolderPickerOptions(PickerLocationId.DocumentsLibrary, "Choose"));
            try
            {
                var folder = await picking;
                if (folder is not null)
                {
                    // Only the state changes. The next render asks PathBudget about the new folder
                    // and re-reads its free space.
                    setInstallDir(folder.Path);
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                setNotice("Couldn't open the folder chooser: " + ex.Message);
            }
        }

        async Task DropAsync(DragData data)
        {
            // A drop is ignored until the release is known, because CheckGame needs release.Game
            // for the fingerprint.
            if (release is null)
            {
                return;
            }

            var files = await data.GetFilesAsync(default);
            if (files.Count > 0)
            {
                // Only the first dropped item is checked, even when several are dropped.
                CheckGame(files[0].Path);
            }
        }

        void RunSetup()
        {
            // The adopted game is read from the ref because, when AdoptOrPick calls this method,
            // the gamePath in this render's closure is still the old value.
            var adopted = adoptedRef.Current;
            var selected = adopted?.Path ?? gamePath;
            // Nothing starts without a release, a source and a game, or while a run is already
            // going. A second Start or "Try again" press during a run does nothing.
            if (release is null || releaseSource is null || selected is null || runState == RunState.Running)
            {
                return;
            }

            var install = Path.GetFullPath(installDir.Trim());
            // An adopted game keeps its own in-place setting. Otherwise in-place applies only when
            // the box is ticked, the check passed and the game is a folder, so an .iso is always
            // copied.
            var inPlaceNow = adopted?.InPlace ??
                (inPlace && check?.Ok == true && Directory.Exists(selected));
            var engine = new SetupEngine(new SetupContext(new InstallLayout(install), releaseSource, release,
                new SetupChoices(install, selected, inPlaceNow, dev.GameArguments), AppContext.BaseDirectory));
            // Each change in the engine bumps the reducer counter. That redraws the step list and
            // makes the taskbar effect recompute.
            engine.Changed += () => bump(t => t + 1);
            // Stored before the state changes, so the Setup page's first render already finds the
            // engine's steps.
            engineRef.Current = engine;

            var cts = new CancellationTokenSource();
            ctsRef.Current = cts;
            setNotice(null);
            setRunState(RunState.Running);
            setPage(WizardPage.Setup);

            // Not awaited: the outcome reaches the UI only through the state setters. Cancellation
            // and failure leave the page on Setup, where Buttons offers "Try again".
            _ = Task.Run(async () =>
            {
                try
                {
                    await engine.RunAsync(cts.Token);
                    setRunState(RunState.Done);
                    setPage(WizardPage.Ready);
                }
                catch (OperationCanceledException)
                {
                    setRunState(RunState.Cancelled);
                }
                catch (Exception)
                {
                    setRunState(RunState.Failed);
                }
                // A final bump after any outcome, so the last step states and the taskbar are
                // drawn even if no Changed event follows.
                bump(t => t + 1);
            });
        }

        // The welcome page's Next: a folder with an earlier setup that already holds the game goes straight on;
        // anything else asks for the game.
        void AdoptOrPick()
        {
            // Does nothing until the release, and with it the game's fingerprint, is known.
            if (release?.Game is null)
            {
                return;
            }

            var layout = new InstallLayout(Path.GetFullPath(installDir.Trim()));
            var fingerprint = release.Game.ToFingerprint();
            // resumes comes from this render's PathBudget.Problem call. A folder without an
            // earlier setup can't hold an adopted game, so the picker comes next.
            if (!resumes)
            {
                adoptedRef.Current = null;
                setPage(WizardPage.PickGame);
                return;
            }

            _ = Task.Run(() =>
            {
                // The search runs on the thread pool. When it finds the game, the run starts
                // without showing the picker or the check.
                var adopted = SetupEngine.FindInstalledGame(layout, fingerprint);
                adoptedRef.Current = adopted;
                if (adopted is null)
                {
                    setPage(WizardPage.PickGame);
                    return;
                }

                setGamePath(adopted.Path);
                setInPlace(adopted.InPlace);
                RunSetup();
            });
        }

        void CancelSetup()
        {
            // Cancels both the token given to RunAsync and the engine itself. CancelSetup is safe
            // to call before any run, since both refs may be null.
            ctsRef.Current?.Cancel();
            engineRef.Current?.Cancel();
        }

        void OpenLauncher()
        {
            try
            {
                // Starts this program's own executable again, from its base directory, and then
                // quits this instance.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory,
                });
                exitingRef.Current = true;
                ReactorApp.Exit();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                setNotice("Couldn't open the launcher: " + ex.Message);
            }
        }

        void OpenPath(string target)
        {
            try
            {
                // UseShellExecute hands the target to the shell, so a folder opens in the file
                // manager and a web address in the browser.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
            {
                setNotice("Couldn't open " + target + ": " + ex.Message);
            }
        }

        void CopyLog()
        {
            try
            {
                // The saved log, not the step list: that is what a report needs.
                var engine = engineRef.Current;
                var text = new System.Text.StringBuilder();
                // A header with the time, the release and the install folder, so a pasted log can
                // be placed.
                text.AppendLine($"Midnight Club: Los Angeles setup log ({DateTime.Now:yyyy-MM-dd HH:mm:ss})");
                text.AppendLine($"release {release?.Tag} {release?.Commit}; install {installDir}");
                if (engine?.Failure is not null)
                {
                    text.AppendLine($"FAILED: {engine.Failure}");
                }
                if (engine?.FailureDetail is not null)
                {
                    text.AppendLine(engine.FailureDetail);
                }
                // FileShare.ReadWrite allows the read while the engine may still hold the log file
                // open for writing.
                if (engine?.LogFilePath is { } logFile && File.Exists(logFile))
                {
                    using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream);
                    var lines = reader.ReadToEnd().Split('\n');
                    // Keeps only the last 400 lines. For example, 1000 lines skip 600, and 100
                    // lines give Max(0, -300) = 0, so all are kept.
                    text.AppendLine(string.Join('\n', lines.Skip(Math.Max(0, lines.Length - 400))));
                }

                var package = new DataPackage();
                package.SetText(text.ToString());
                Clipboard.SetContent(package);
                setNotice("The log is copied. Paste it into a report on GitHub.");
            }
            catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
            {
                setNotice("Couldn't copy the log: " + ex.Message);
            }
        }

        void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Closing goes ahead during a deliberate exit, before any run, once a cancel has been
            // requested, or with no engine.
            if (exitingRef.Current || ctsRef.Current is not { } cts || cts.IsCancellationRequested || engineRef.Current is null)
            {
                return;
            }

            // runState is the value from the render whose effect hooked this handler. The runState
            // dependency keeps it current.
            if (runState != RunState.Running)
            {
                return;
            }

            // Keeps the window open and asks. The dialog's OnClosed then decides whether to exit.
            e.Cancel = true;
            setConfirmExit(true);
        }

        // With screenshots on, an automatic step waits a moment first, so the page it leaves is captured.
        void CaptureAfterSettle(Action action)
        {
            // Outside screenshot runs the action runs at once, on the caller's thread.
            if (dev.ShotsDir is null)
            {
                action();
                return;
            }

            // Waits 2.5 seconds so the screenshot effect can capture the current page, then runs
            // the action on the UI dispatcher.
            _ = Task.Delay(2500).ContinueWith(_ => ReactorApp.UIDispatcher.TryEnqueue(() => action()),
                TaskScheduler.Default);
        }

        Element DevBanner()
        {
            return dev.Any
                ? Note("Development options are in use", dev.Banner(), InfoBarSeverity.Warning).Margin(0, 0, 0, 12)
                : Factories.Empty();
        }

        string ResumeText(InstallLayout layout)
        {
            var previous = InstallRecord.Load(layout.RecordFile);
            // A different release commit in the saved record means the folder is rebuilt from the
            // new release. The same or an unrecorded commit means the setup resumes.
            if (release is not null && previous?.ReleaseCommit is not null && previous.ReleaseCommit != release.Commit)
            {
                return $"This folder was set up from release {previous.ReleaseTag}. Going on replaces it with {release.Tag}: the game is built again (a few minutes). " +
                    "Your game settings, the launcher's settings, your saves and the shader cache are kept, and your game is not asked for again.";
            }

            return "It continues where it stopped; what was done is kept, and a game that is already in it is not asked for again.";
        }

        Element WelcomePage()
        {
            // Uses the same fallback as CheckGame, so the resume note describes the folder the
            // setup will really use.
            var layout = new InstallLayout(Path.GetFullPath(string.IsNullOrWhiteSpace(installDir) ? DefaultFolder : installDir.Trim()));
            return Factories.VStack(14,
                Factories.VStack(2,
                    Factories.Title("Midnight Club: Los Angeles"),
                    Factories.TextBlock("Setting up your PC").Foreground(Theme.SecondaryText)),
                Factories.TextBlock("This sets up Midnight Club: Los Angeles for PC. You need your own copy of the game: the disc image of the " +
                    "Complete Edition (USA, Europe). The game is translated and built on this PC from your own files, which takes about 5 to 30 " +
                    "minutes, and needs " + (release is null ? "about 9 GB" : $"about {needed / 1073741824.0:0} GB") +
                    " of disk space besides the disc image.").TextWrapping(TextWrapping.Wrap),
                Factories.VStack(6,
                    Factories.BodyStrong("Where to put it"),
                    Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                    [
                        Factories.TextBox(installDir, setInstallDir, null, null).AutomationName("Install folder").Grid(0, 0, 1, 1),
                        Factories.Button("Browse…", PickInstallFolder).Margin(8, 0, 0, 0).Grid(0, 1, 1, 1),
                    ]),
                    Factories.TextBlock(release is null
                            ? ""
                            : GameChecker.FormatSize(free) + " free on this drive; the setup needs about " + GameChecker.FormatSize(needed) + ".")
                        .Foreground(enoughRoom ? Theme.SecondaryText : Theme.Ref("SystemFillColorCriticalBrush"))),
                folderProblem is not null ? Note("This folder won't do", folderProblem, InfoBarSeverity.Error) : Factories.Empty(),
                folderWarning is not null ? Note("A better folder exists", folderWarning, InfoBarSeverity.Warning) : Factories.Empty(),
                resumes ? Note("An earlier setup is in this folder", ResumeText(layout), InfoBarSeverity.Informational) : Factories.Empty(),
                !enoughRoom
                    ? Note("Not enough room", "There is " + GameChecker.FormatSize(free) + " free on that drive. Free some space or choose another drive.", InfoBarSeverity.Error)
                    : Factories.Empty(),
                ReleaseStatus(),
                OfflineExpander(),
                notice is not null ? Note("", notice, InfoBarSeverity.Informational) : Factories.Empty());
        }

        // Shows one of three states: the error with its recovery buttons, the spinner with the
        // current progress line, or the loaded release's tag and where it came from.
        Element ReleaseStatus()
        {
            if (releaseError is not null)
            {
                // A failure while a downloads folder is chosen is about that folder, so both the
                // title and the second button differ.
                var fromFolder = offlineFolder is not null;
                return Factories.VStack(8,
                    (Factories.InfoBar(fromFolder ? "Couldn't use that folder" : "Couldn't find the latest release", releaseError) with
                    {
                        IsOpen = true,
                        IsClosable = false,
                        ActionButtonContent = "Try again",
                        OnActionButtonClick = () =>
                        {
                            // Retries the same way the last load was made: from the chosen folder,
                            // or online when offlineFolder is null.
                            _ = LoadReleaseAsync(offlineFolder);
                        },
                    }).Severity(InfoBarSeverity.Error),
                    Factories.HStack(8,
                        releaseDetail is not null ? Factories.Button("Copy details", () => CopyDetails(releaseDetail)) : Factories.Empty(),
                        fromFolder
                            ? Factories.Button("Look it up on GitHub again", () =>
                            {
                                // Clears the folder first, so a later "Try again" also looks
                                // online.
                                setOfflineFolder(null);
                                _ = LoadReleaseAsync(null);
                            })
                            : Factories.Button("Try release.json in a browser", () => OpenPath(releaseSource?.ReleaseJsonUrl ?? ReleaseSource.ReleasesPage))),
                    releaseDetail is not null
                        ? Factories.Expander("Details",
                            Factories.ScrollViewer(Factories.TextBlock(releaseDetail).FontFamily(Mono).FontSize(11)
                                .IsTextSelectionEnabled(true).TextWrapping(TextWrapping.Wrap)).MaxHeight(200), false, null)
                            .HAlign(HorizontalAlignment.Stretch)
                        : Factories.Empty());
            }

            if (release is null)
            {
                return Factories.HStack(8,
                    Factories.ProgressRing().Width(20).Height(20),
                    Factories.TextBlock(releaseProgress).Foreground(Theme.SecondaryText));
            }

            return Factories.TextBlock("Release " + release.Tag + (releaseSource is { IsOffline: true }
                    ? "  (from the files you downloaded)"
                    : releaseSource?.IsOverride == true ? "  (from a local release source)" : ""))
                .Foreground(Theme.SecondaryText);
        }

        Element OfflineExpander()
        {
            var offline = releaseSource is { IsOffline: true };
            // The expander starts open when the user opened it, after a release error, or while an
            // offline source is in use. setOfflineOpen keeps the user's choice across renders.
            return Factories.Expander("Use files I downloaded",
                Factories.VStack(10,
                    Factories.TextBlock("If your web browser can open GitHub but this setup can't (a network or provider that blocks it, an antivirus), " +
                        "download the files in the browser and let the setup use them from a folder. Each file is still checked against the release's checksums.")
                        .TextWrapping(TextWrapping.Wrap).Foreground(Theme.SecondaryText),
                    Factories.TextBlock("1. Open the release's page, and under Assets download release.json and the file that starts with rexglue-sdk- " +
                        "and ends with -llvm-mingw- and a date, then .zip (not the one with \"source\" in its name) into one folder.\n" +
                        "2. Choose that folder here. This page then lists the build tools to download as well (a few hundred MB), each with its link.\n" +
                        "3. When every file is in the folder, press Next.").TextWrapping(TextWrapping.Wrap),
                    Factories.HStack(8,
                        Factories.Button("Open the release's page", () => OpenPath(ReleaseSource.ReleasesPage)),
                        Factories.Button(offline ? "Choose another folder…" : "Choose the folder…", PickDownloads)
                            .AutomationName("Choose the folder with the downloaded files")),
                    offline && release is not null ? OfflineFileList() : Factories.Empty(),
                    Factories.TextBlock("The setup still gets the game's source code from github.com with git; this only replaces the downloads of " +
                        "release.json, the SDK and the build tools.").TextWrapping(TextWrapping.Wrap).Foreground(Theme.SecondaryText)),
                offlineOpen || releaseError is not null || offline, setOfflineOpen)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // offlineFiles is computed on every render, so "Check again" only has to bump the counter
        // for files added meanwhile to show as present.
        Element OfflineFileList()
        {
            return Factories.VStack(6,
                Factories.BodyStrong("Files in " + offlineFolder),
                Factories.VStack(4, offlineFiles.Select(OfflineFileRow).ToArray()),
                offlineMissing != 0
                    ? Factories.HStack(8,
                        Factories.TextBlock($"{offlineMissing} still to download into that folder, with the size shown.")
                            .Foreground(Theme.Ref("SystemFillColorCriticalBrush")).VAlign(VerticalAlignment.Center),
                        Factories.Button("Check again", () => bump(t => t + 1)))
                    : Note("All the files are there", "The setup checks each one against the release's checksums when it uses it.", InfoBarSeverity.Success));
        }

        Element OfflineFileRow(OfflineFile f)
        {
            // Four columns: a fixed mark, the name, the size, and the link button shown only while
            // the file is missing. Each row is keyed by the file name.
            return Factories.Grid([GridSize.Px(24), GridSize.Star(1), GridSize.Auto, GridSize.Auto], [GridSize.Auto],
            [
                Factories.TextBlock(f.Present ? "✓" : "✕")
                    .Foreground(f.Present ? Theme.Ref("SystemFillColorSuccessBrush") : Theme.Ref("SystemFillColorCriticalBrush"))
                    .VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                Factories.TextBlock(f.Name).FontFamily(Mono).FontSize(12).IsTextSelectionEnabled(true)
                    .VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1),
                Factories.TextBlock(GameChecker.FormatSize(f.Size)).Foreground(Theme.SecondaryText).Margin(8, 0, 8, 0)
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1),
                (f.Present
                    ? Factories.Empty()
                    : Factories.Button("Open its link", () => OpenPath(f.Url)).AutomationName("Open the link to " + f.Name)).Grid(0, 3, 1, 1),
            ]).WithKey(f.Name);
        }

        // The drop area: a dropped .iso or folder is checked like a chosen one.
        Element DropCard()
        {
            return Factories.Border(
                Factories.VStack(10,
                    Factories.Icon(Symbol.OpenLocal).HAlign(HorizontalAlignment.Center),
                    Factories.TextBlock("Drop the disc image (.iso) or the folder with default.xex here").HAlign(HorizontalAlignment.Center),
                    Factories.HStack(8,
                        Factories.Button("Choose the disc image…", PickFile).AccentButton(),
                        Factories.Button("Choose a folder…", PickGameFolder)).HAlign(HorizontalAlignment.Center))
                .Padding(24))
            .BorderThickness(1)
            .CornerRadius(8)
            .BorderBrush(Theme.CardStroke)
            .Background(Theme.CardBackground)
            .OnDragOver(args =>
            {
                // A drag is always accepted as a copy. Whether the item is a usable game is left
                // to CheckGame after the drop.
                args.AcceptedOperation = DragOperations.Copy;
                args.UIOverride.Caption = "Use this";
            })
            .OnDrop(args =>
            {
                _ = DropAsync(args.Data);
            }, DragOperations.Copy | DragOperations.Move | DragOperations.Link);
        }

        Element PickGamePage()
        {
            return Factories.VStack(14,
                Factories.VStack(2,
                    Factories.Title("Pick your game"),
                    Factories.TextBlock("Your own copy of the game, as a disc image or as extracted files").Foreground(Theme.SecondaryText)),
                Factories.TextBlock("Choose the .iso of your Midnight Club: Los Angeles Complete Edition disc, or the folder its files were extracted " +
                    "into (the one that has default.xex in it). Nothing is changed in your copy: the setup reads it and copies it into the install.")
                    .TextWrapping(TextWrapping.Wrap),
                DropCard(),
                gamePath is not null
                    ? Factories.TextBlock("Chosen: " + gamePath).Foreground(Theme.SecondaryText).IsTextSelectionEnabled(true)
                    : Factories.Empty());
        }

        Element CheckingPage()
        {
            // The spinner stays until the newest check's result is set. A dropped older check
            // never clears it.
            if (checking || check is null)
            {
                return Factories.VStack(14,
                    Factories.Title("Checking your game"),
                    Factories.HStack(10,
                        Factories.ProgressRing().Width(24).Height(24),
                        Factories.TextBlock("Reading " + gamePath + "…")));
            }

            var result = check;
            // The "Use the game where it is" box is offered only for a folder that passed the
            // check, matching the rule in RunSetup.
            var isFolder = gamePath is not null && Directory.Exists(gamePath);
            return Factories.VStack(14,
                Factories.Title("Checking your game"),
                Note(result.Headline, result.Detail, result.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Error),
                result.Files.Count > 0
                    ? Factories.Expander(result.Ok ? $"The {result.Files.Count(f => f.Present)} files" : "The files",
                        Factories.VStack(2,
                            result.Files.Select(f => Factories.TextBlock($"{(f.Ok ? "✓" : "✕")}  {f.Path}   {(f.Present ? GameChecker.FormatSize(f.Found!.Value) : f.Ok ? "not needed" : "missing")}")
                                .FontFamily(Mono).FontSize(12).Foreground(f.Ok ? Theme.PrimaryText : Theme.Ref("SystemFillColorCriticalBrush"))
                                .WithKey(f.Path))
                                .ToArray()),
                        !result.Ok, null)
                        .HAlign(HorizontalAlignment.Stretch)
                    : Factories.Empty(),
                result.Ok && isFolder
                    ? Factories.VStack(4,
                        Factories.CheckBox(inPlace, setInPlace, "Use the game where it is"),
                        Factories.TextBlock("Nothing is copied: the game stays in that folder (it has to stay there), and the game is told where it is. " +
                            "Only default.xex is copied, for the build.").Foreground(Theme.SecondaryText).TextWrapping(TextWrapping.Wrap))
                    : Factories.Empty());
        }

        // The log's ends, read live when the Details expander draws them.
        string LogTail()
        {
            // Called on each render of the Setup page, so the reducer bumps from the engine keep
            // it current.
            var engine = engineRef.Current;
            if (engine is null)
            {
                return "";
            }

            var lines = new List<string>();
            foreach (var step in engine.Steps)
            {
                var log = engine.LogOf(step.Id);
                if (log.Count == 0)
                {
                    continue;
                }

                lines.Add("== " + step.Title);
                // Up to 40 of each step's last log lines, under a "== title" header. Steps with no
                // log are left out.
                lines.AddRange(log.TakeLast(40));
            }

            return string.Join("\n", lines);
        }

        Element SetupPage()
        {
            var engine = engineRef.Current;
            var steps = engine?.Steps ?? [];
            // Idle and Done have no lead line, since Done moves to the Ready page.
            string lead = runState switch
            {
                RunState.Running => "This takes a few minutes. You can use the PC meanwhile.",
                RunState.Failed => "The setup stopped.",
                RunState.Cancelled => "The setup was cancelled. What was done is kept.",
                _ => "",
            };

            return Factories.VStack(12,
                Factories.VStack(2, Factories.Title("Setting up"), Factories.TextBlock(lead).Foreground(Theme.SecondaryText)),

                runState == RunState.Failed && engine?.Failure is not null
                    ? Note("Something went wrong", engine.Failure, InfoBarSeverity.Error)
                    : Factories.Empty(),

                runState == RunState.Failed && engine?.FailureIsNetwork == true
                    ? Note("Downloads not getting through?",
                        "If your web browser can open GitHub but the setup can't, go Back to the first page and open " +
                        "\"Use files I downloaded\": download the files in the browser, and the setup uses them from a folder. " +
                        "\"Copy the log\" has the network details.", InfoBarSeverity.Informational)
                    : Factories.Empty(),

                notice is not null ? Note("", notice, InfoBarSeverity.Informational) : Factories.Empty(),

                Factories.VStack(10, steps.Select(StepRow).ToArray()),

                Factories.Expander("Details",
                    Factories.ScrollViewer(Factories.TextBlock(LogTail()).FontFamily(Mono).FontSize(11)
                        .IsTextSelectionEnabled(true).TextWrapping(TextWrapping.Wrap)).MaxHeight(220),
                    detailsOpen || runState == RunState.Failed, setDetailsOpen)
                    .HAlign(HorizontalAlignment.Stretch));
        }

        Element ReadyPage()
        {
            // PointerSaved false means the run ended without being able to record the install's
            // location, so the warning explains how to fix that.
            var engine = engineRef.Current;
            return Factories.VStack(14,
                Factories.Title("Your game is ready"),
                Factories.TextBlock("Midnight Club: Los Angeles is built on this PC. The launcher has Play and the game's settings.").TextWrapping(TextWrapping.Wrap),
                Factories.Button(
                    Factories.HStack(8,
                        Factories.Icon(Symbol.Play),
                        Factories.TextBlock("Open the launcher")),
                    OpenLauncher)
                .AccentButton()
                .AutomationName("Open the launcher"),
                engine?.PointerSaved == false
                    ? Note("The launcher can't remember this install",
                        "The folder this program is in can't be written to, so it can't leave a note of where the install is, " +
                        "and starting it again opens this setup. The install is fine. Move this program to a folder you can " +
                        "write to (Documents or the Desktop), start it there and choose this install folder: it checks it, " +
                        "writes the note and opens the launcher.", InfoBarSeverity.Warning)
                    : Factories.Empty());
        }

        // The buttons at the foot of the window, for the page that is showing.
        Element Buttons()
        {
            var buttons = new List<Element>();
            switch (page)
            {
                case WizardPage.Welcome:
                    // Next needs a loaded release, a folder with no problem, enough room and, for
                    // an offline source, every file present.
                    buttons.Add(Factories.Button("Next", AdoptOrPick).AccentButton()
                        .IsEnabled(release is not null && folderProblem is null && enoughRoom && offlineMissing == 0));
                    break;
                case WizardPage.PickGame:
                    buttons.Add(Factories.Button("Back", () => setPage(WizardPage.Welcome)));
                    // Re-checks the game already chosen, so Back followed by Next runs a fresh
                    // check.
                    buttons.Add(Factories.Button("Next", () =>
                    {
                        if (gamePath is not null)
                        {
                            CheckGame(gamePath);
                        }
                    }).AccentButton().IsEnabled(gamePath is not null));
                    break;
                case WizardPage.Checking:
                    // After a failed check the same button reads "Choose another", and no Start
                    // button is added.
                    buttons.Add(Factories.Button(check?.Ok == true ? "Back" : "Choose another", () => setPage(WizardPage.PickGame)));
                    if (check?.Ok == true)
                    {
                        buttons.Add(Factories.Button("Start", () => RunSetup()).AccentButton());
                    }
                    break;
                case WizardPage.Setup:
                    // While running, only Cancel is shown. Cancelled and Failed get "Back" and
                    // "Try again", and Failed also gets the log and report buttons.
                    if (runState == RunState.Running)
                    {
                        buttons.Add(Factories.Button("Cancel", CancelSetup));
                    }
                    else
                    {
                        if (runState == RunState.Failed)
                        {
                            buttons.Add(Factories.Button("Copy the log", CopyLog));
                            buttons.Add(Factories.Button("Report it on GitHub", () => OpenPath("https://git.example/recomp-maintainer/welmelix-recomp/issues")));
                        }
                        // Goes back to Checking when a check result exists. After an adopted start
                        // there was no check, so it returns to Welcome.
                        buttons.Add(Factories.Button("Back", () => setPage(check is not null ? WizardPage.Checking : WizardPage.Welcome)));
                        buttons.Add(Factories.Button("Try again", () => RunSetup()).AccentButton());
                    }
                    break;
            }

            // Keys combine page, run state and position, for example "Setup-Failed-0", so a button
            // isn't reused for a different action after a state change.
            return Factories.HStack(8, buttons.Select((b, i) => b.WithKey($"{page}-{runState}-{i}")).ToArray())
                .HAlign(HorizontalAlignment.Right)
                .Margin(0, 16, 0, 0);
        }
    }

    /// <summary>
    /// An info bar that is always open and can't be closed. Notices pass an empty title.
    /// </summary>
    internal static Element Note(string title, string message, InfoBarSeverity severity)
    {
        return (Factories.InfoBar(title, message) with { IsOpen = true, IsClosable = false }).Severity(severity);
    }

    /// <summary>One row of the step list: the step's state picture, its title and detail line, what is left,
    /// and while it runs, its progress bar.</summary>
    internal static Element StepRow(StepStatus step)
    {
        // Done and Skipped share the success colour, Waiting and Cancelled are dimmed, and Running
        // and any other state use the primary text colour.
        var brush = step.State switch
        {
            StepState.Failed => Theme.Ref("SystemFillColorCriticalBrush"),
            StepState.Done or StepState.Skipped => Theme.Ref("SystemFillColorSuccessBrush"),
            StepState.Waiting or StepState.Cancelled => Theme.DisabledText,
            _ => Theme.PrimaryText,
        };

        // The ring shows only while running. Waiting, Cancelled and any other state get the open
        // circle.
        Element picture = step.State switch
        {
            StepState.Running => Factories.ProgressRing().Width(18).Height(18),
            StepState.Done or StepState.Skipped => Factories.TextBlock("✓").Foreground(brush).FontSize(16),
            StepState.Failed => Factories.TextBlock("✕").Foreground(brush).FontSize(16),
            _ => Factories.TextBlock("○").Foreground(brush).FontSize(16),
        };

        // The bar under a row appears only while that step runs: a fraction of 0.42 shows 42
        // percent, and no fraction shows an indeterminate bar.
        return Factories.VStack(4,
            Factories.Grid([GridSize.Px(30), GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
            [
                picture.HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                Factories.VStack(1,
                    Factories.BodyStrong(step.Title),
                    Factories.TextBlock(step.Text)
                        .Foreground(Theme.SecondaryText)
                        .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)).Grid(0, 1, 1, 1),
                Factories.TextBlock(step.Remaining ?? "")
                    .Foreground(Theme.SecondaryText)
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1),
            ]),
            step.State != StepState.Running
                ? Factories.Empty()
                : (step.Fraction is { } fraction
                    ? Factories.Progress(fraction * 100)
                    : Factories.ProgressIndeterminate()).Margin(30, 0, 0, 0))
            .WithKey(step.Id.ToString());
    }
}

/// <summary>
/// The pages in the order the wizard normally shows them. Render's page switch maps each to its
/// builder.
/// </summary>
internal enum WizardPage { Welcome, PickGame, Checking, Setup, Ready }
/// <summary>
/// Cancelled and Failed both leave the Setup page showing "Try again". Only Failed turns the
/// taskbar red and opens the log details.
/// </summary>
internal enum RunState { Idle, Running, Done, Failed, Cancelled }
