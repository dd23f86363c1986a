using System.Text.Json;

namespace VelleTia.Setup;

/// <summary>
/// Where a release's files come from: GitHub, a local release folder given as a development option, or the
/// files the player downloaded. <see cref="Describe"/> says which.
/// </summary>
internal sealed class ReleaseSource
{
  /// <summary>The GitHub repository releases are published in.</summary>
  internal const string Repository = "GalviRo/welmelix-recomp";

  /// <summary>The environment variable that names a development release source.</summary>
  internal const string EnvironmentVariable = "WELMELIX_RELEASE_SOURCE";

  /// <summary>A development release source: empty for GitHub, else a local folder or a file:// URL.</summary>
  internal static ReleaseSource FromOverride(string? value)
  {
    ReleaseEndpoints endpoints = DevEndpoints();
    if (string.IsNullOrWhiteSpace(value))
    {
      // Only the GitHub route uses the development options' endpoints. A local folder keeps the
      // built-in GitHub addresses.
      return new ReleaseSource(null, offline: false) { Endpoints = endpoints };
    }

    string path = value.Trim();
    if (Uri.TryCreate(path, UriKind.Absolute, out Uri? fileUri) && fileUri.IsFile)
    {
      path = fileUri.LocalPath;
    }
    else if (Uri.TryCreate(path, UriKind.Absolute, out Uri? webUri) && webUri.Scheme is "http" or "https")
    {
      // Web addresses are refused here. The web and API addresses are set through the development
      // options instead.
      throw new SetupException("The development release source has to be a local folder or a file:// URL.");
    }

    path = Path.GetFullPath(path);
    if (!Directory.Exists(path))
    {
      throw new SetupException("The development release source " + path + " isn't a folder.");
    }

    return new ReleaseSource(path, offline: false);
  }

  /// <summary>The folder holding the files the player downloaded.</summary>
  internal static ReleaseSource FromDownloads(string folder)
  {
    // Surrounding quotes are stripped, as left by a path copied with "Copy as path".
    folder = Path.GetFullPath(folder.Trim().Trim('"'));
    if (!Directory.Exists(folder))
    {
      throw new SetupException(folder + " isn't a folder.");
    }

    return new ReleaseSource(folder, offline: true);
  }

  /// <summary>
  /// The GitHub addresses, with the development options' web and API addresses in place of the built-in
  /// ones where they are set.
  /// </summary>
  private static ReleaseEndpoints DevEndpoints()
  {
    string Checked(string value)
    {
      if (!Uri.TryCreate(value.TrimEnd('/'), UriKind.Absolute, out Uri? uri)
        || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        || (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback))
      {
        throw new SetupException("The development address " + value + " has to be https, or http on this PC (127.0.0.1).");
      }

      return uri.GetLeftPart(UriPartial.Authority);
    }

    string? web = DevOptions.Current.GitHubWeb;
    string? api = DevOptions.Current.GitHubApi;
    ReleaseEndpoints builtIn = ReleaseEndpoints.GitHub(Repository);
    if (web == null && api == null)
    {
      return builtIn;
    }

    string effectiveWeb = web != null ? Checked(web) : builtIn.Web;
    string effectiveApi = api != null ? Checked(api) : builtIn.Api;
    // AllowPlainHttp is set only when an effective address is http. Checked has already limited
    // http to loopback addresses.
    return builtIn with
    {
      Web = effectiveWeb,
      Api = effectiveApi,
      AllowPlainHttp = effectiveWeb.StartsWith("http://") || effectiveApi.StartsWith("http://"),
    };
  }

  /// <summary>The git URL of the launcher's source.</summary>
  internal string? GitUrl { get; private set; } = "https://github.com/" + Repository + ".git";

  /// <summary>The addresses releases are fetched from.</summary>
  internal ReleaseEndpoints Endpoints { get; private init; } = ReleaseEndpoints.GitHub(Repository);

  internal string? LocalFolder { get; }

  /// <summary>Whether the source is the files the player downloaded.</summary>
  internal bool IsOffline { get; }

  /// <summary>
  /// Any local folder counts, including the player's downloads. Describe checks IsOffline first for
  /// that reason.
  /// </summary>
  internal bool IsOverride => LocalFolder != null;

  /// <summary>How the release was asked for.</summary>
  internal ReleaseRoute? Route { get; private set; }

  /// <summary>The connection the release came down by.</summary>
  internal NetOperation? LastOperation { get; private set; }

  /// <summary>The release, once it has been loaded.</summary>
  internal ReleaseInfo Release { get; private set; } = null!;

  /// <summary>Where the release comes from, in words for the player.</summary>
  internal string Describe
  {
    get
    {
      if (IsOffline)
      {
        return "the files the player downloaded: " + LocalFolder;
      }

      if (IsOverride)
      {
        return "a local release source: " + LocalFolder;
      }

      // Any web address other than the built-in one is named, so the player can see that a
      // development option is in effect.
      string where = Endpoints.Web != "https://github.com" ? " (at " + Endpoints.Web + ", a development option)" : "";
      string how = Route == ReleaseRoute.DirectRetry ? " (second try)" : Route == ReleaseRoute.Api ? " (by GitHub's API)" : "";
      return "GitHub: " + Repository + where + how;
    }
  }

  /// <summary>Where one release asset can be downloaded from.</summary>
  internal string AssetUrl(string asset) =>
    $"{Endpoints.Web}/{Repository}/releases/download/{Release.Tag}/{Uri.EscapeDataString(asset)}";

  /// <summary>The file in the folder itself or in its tools subfolder, whichever is found first.</summary>
  internal static string? FindInFolder(string folder, string name)
  {
    foreach (string candidate in new[] { Path.Combine(folder, name), Path.Combine(folder, "tools", name) })
    {
      if (File.Exists(candidate))
      {
        return candidate;
      }
    }

    return null;
  }

  /// <summary>The release's files, with whether <see cref="LocalFolder"/> already has each.</summary>
  internal IReadOnlyList<OfflineFile> OfflineFiles()
  {
    // Release is declared non-null but stays null until loaded, so this guards against use before
    // release.json is read.
    ReleaseInfo release = Release ?? throw new InvalidOperationException("release.json is not loaded");
    List<(string Name, string Url, long Size)> files = [];
    if (release.SdkBundle is { } bundle)
    {
      files.Add((bundle.Asset, AssetUrl(bundle.Asset), bundle.Size));
    }

    foreach (string tool in ReleaseInfo.RequiredTools)
    {
      if (release.Tools.TryGetValue(tool, out ReleaseTool? value))
      {
        // The local file name is taken from the last segment of the tool's download URL path.
        files.Add((Path.GetFileName(new Uri(value.Url).AbsolutePath), value.Url, value.Size));
      }
    }

    return files.Select(f =>
    {
      string? found = LocalFolder == null ? null : FindInFolder(LocalFolder, f.Name);
      bool have = false;
      try
      {
        // A file counts as present only when its length equals the release's size exactly. A
        // partial or different file counts as missing.
        have = found != null && new FileInfo(found).Length == f.Size;
      }
      catch (IOException)
      {
        // A file that can't be read counts as missing.
      }

      return new OfflineFile(f.Name, f.Url, f.Size, have);
    }).ToList();
  }

  /// <summary>Fetch one release asset to <paramref name="destination"/>, copying it from the local folder when there is one.</summary>
  internal async Task FetchAssetAsync(string asset, string destination, IProgress<long> progress, CancellationToken ct) =>
    await DownloadAsync(LocalFolder != null ? Path.Combine(LocalFolder, asset) : AssetUrl(asset), destination, progress, ct, allowLocalFile: LocalFolder != null, allowPlainHttp: Endpoints.AllowPlainHttp);

  /// <summary>How long a single request has to answer.</summary>
  internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

  /// <summary>How long a download may go without a byte before it counts as stalled.</summary>
  internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

  /// <summary>
  /// Copy or stream <paramref name="source"/> to <paramref name="destination"/>, reporting how much has
  /// arrived so far. An https address (or plain http on this PC when <paramref name="allowPlainHttp"/> is set)
  /// is downloaded; anything else is a local path, used only when <paramref name="allowLocalFile"/> is set.
  /// </summary>
  internal static async Task DownloadAsync(string source, string destination, IProgress<long> progress, CancellationToken ct, bool allowLocalFile = false, bool allowPlainHttp = false)
  {
    // The destination's folder is created first, because the FileStream below won't create missing
    // folders.
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

    byte[] buffer = new byte[1 << 20];
    long copied = 0;
    if (!(source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || (allowPlainHttp && source.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))))
    {
      if (!allowLocalFile)
      {
        throw new SetupException("The release names a download that isn't https; it was not used.", technical: source);
      }

      if (!File.Exists(source))
      {
        throw new SetupException(Path.GetFileName(source) + " is missing from the release source.");
      }

      await using FileStream from = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
      // FileMode.Create truncates any earlier partial file at the destination.
      await using FileStream to = new(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan);
      for (int read; (read = await from.ReadAsync(buffer, ct)) > 0;)
      {
        await to.WriteAsync(buffer.AsMemory(0, read), ct);
        copied += read;
        progress.Report(copied);
      }
      return;
    }

    string name = Path.GetFileName(new Uri(source).AbsolutePath);
    NetOperation operation = new("download " + name);
    // One linked token for both phases below, given a fresh StallTimeout before each read, so a stall is
    // told apart from the caller's cancellation.
    using CancellationTokenSource phase = CancellationTokenSource.CreateLinkedTokenSource(ct);
    try
    {
      using HttpResponseMessage response = await NetClient.GetAsync(source, operation, new NetRequest { AnswerTimeout = RequestTimeout, AllowPlainHttp = allowPlainHttp }, ct);
      if (!response.IsSuccessStatusCode)
      {
        throw NetClient.StatusFailure(response, operation);
      }

      Stream body;
      try
      {
        body = await response.Content.ReadAsStreamAsync(phase.Token);
      }
      catch (Exception failure) when ((failure is IOException or HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
      {
        // Reading the body can stall before any byte arrives. The same linked token tells that
        // apart from the caller's cancellation, which the filter lets through unchanged.
        throw NetClient.ReadFailure(failure, operation, phase.IsCancellationRequested, StallTimeout);
      }

      await using Stream stream = body;
      await using FileStream writer = new(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan);
      for (; ; )
      {
        // The stall timer is restarted before every read, so StallTimeout limits the gap between
        // chunks, not the whole download. A slow but steady transfer never trips it.
        phase.CancelAfter(StallTimeout);
        int read;
        try
        {
          read = await stream.ReadAsync(buffer, phase.Token);
        }
        catch (Exception failure) when ((failure is IOException or HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
          // Only the phase token can have fired here, because the filter already excludes the
          // caller's cancellation. A cancelled phase therefore means a stall, which is reported
          // with StallTimeout.
          throw NetClient.ReadFailure(failure, operation, phase.IsCancellationRequested && !ct.IsCancellationRequested, StallTimeout);
        }

        if (read <= 0)
        {
          break;
        }

        await writer.WriteAsync(buffer.AsMemory(0, read), ct);
        copied += read;
        progress.Report(copied);
      }

      operation.Log($"downloaded {copied:N0} bytes");
    }
    catch (NetworkFailure failure)
    {
      throw new SetupException($"Couldn't download {name}. " + failure.Plain, operation.Report(failure), failure);
    }
  }

  /// <summary>
  /// Reads the release: the local folder's release.json, or release.json from GitHub over <see cref="Endpoints"/>
  /// (the direct road, its second try, then GitHub's API), telling each step through <paramref name="status"/>.
  /// Every failure is a SetupException; a network one carries the operation's report as its Detail.
  /// </summary>
  internal async Task<ReleaseInfo> LoadAsync(CancellationToken ct, Action<string>? status)
  {
    string text;
    if (LocalFolder != null)
    {
      string file = Path.Combine(LocalFolder, "release.json");
      try
      {
        text = await File.ReadAllTextAsync(file, ct);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        throw new SetupException(File.Exists(file) ? "release.json in " + LocalFolder + " can't be read." : "There is no release.json in " + LocalFolder + ".", ex.Message, ex);
      }
    }
    else
    {
      NetOperation operation = new("look up the latest release");
      LastOperation = operation;
      try
      {
        (text, ReleaseRoute route) = await ReleaseFetch.FetchAsync(Endpoints, operation, status, ct);
        Route = route;
      }
      catch (NetworkFailure failure)
      {
        throw new SetupException(failure.Plain, operation.Report(failure), failure);
      }
    }

    try
    {
      Release = ReleaseInfo.Parse(text);
    }
    catch (JsonException ex)
    {
      throw new SetupException("The release.json " + (LocalFolder != null ? "in " + LocalFolder : "from GitHub") + " isn't one the setup can read.", ex.Message, ex);
    }

    if (LocalFolder == null)
    {
      GitUrl = Endpoints.Web + "/" + Repository + ".git";
    }

    return Release;
  }

  private ReleaseSource(string? localFolder, bool offline)
  {
    LocalFolder = localFolder;
    IsOffline = offline;
  }

  /// <summary>The release page, for the failure messages.</summary>
  internal static string ReleasesPage => "https://github.com/" + Repository + "/releases/latest";

  /// <summary>Where release.json itself is, for the failure message when it can't be downloaded.</summary>
  internal string ReleaseJsonUrl => Endpoints.DirectUrl;
}

/// <summary>Retrying file operations that fail because something else holds the file for a moment.</summary>
internal static class Retry
{
  /// <summary>How long to keep trying by default.</summary>
  internal static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

  /// <summary>Whether a failed file operation is worth trying again: not for a missing path or a full disk.</summary>
  private static bool WorthRetrying(Exception ex) => ex is not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException) && ex switch
  {
    IOException io when io.HResult is unchecked((int)0x80070027) or unchecked((int)0x80070070) => false,  // the disk is full — that won't heal
    IOException => true,
    UnauthorizedAccessException => true,
    _ => false,
  };

  /// <summary>
  /// Run <paramref name="action"/>, trying again while something else is holding a file, until the
  /// patience runs out.
  /// </summary>
  internal static void Io(Action action, TimeSpan? patience = null, CancellationToken ct = default)
  {
    DateTime until = DateTime.UtcNow + (patience ?? Patience);
    int wait = 50;
    for (; ; )
    {
      try
      {
        action();
        return;
      }
      catch (Exception ex) when (WorthRetrying(ex) && DateTime.UtcNow < until)
      {
        // WaitOne returns true only when ct is cancelled, so the wait ends early and the
        // cancellation is thrown. A timeout returns false, and the action is tried again.
        if (ct.WaitHandle.WaitOne(wait))
        {
          ct.ThrowIfCancellationRequested();
        }
      }

      // The wait doubles from 50 ms up to a cap of 500 ms: 50, 100, 200, 400, 500, 500 and so on,
      // until the deadline passes.
      wait = Math.Min(wait * 2, 500);
    }
  }

  /// <summary>
  /// <see cref="Io(Action,TimeSpan?,CancellationToken)"/>, for an operation that also produces a value.
  /// </summary>
  internal static T Io<T>(Func<T> action, TimeSpan? patience = null, CancellationToken ct = default)
  {
    T? result = default;
    // The value is captured in the closure. If the action never succeeds, Io throws and this line
    // is not reached.
    Io(() => { result = action(); }, patience, ct);
    return result!;
  }

  /// <summary>
  /// <see cref="Io(Action,TimeSpan?,CancellationToken)"/>, awaited.
  /// </summary>
  internal static async Task IoAsync(Func<Task> action, CancellationToken ct, TimeSpan? patience = null)
  {
    DateTime until = DateTime.UtcNow + (patience ?? Patience);
    int wait = 50;
    for (; ; )
    {
      try
      {
        await action();
        return;
      }
      catch (Exception ex) when (WorthRetrying(ex) && DateTime.UtcNow < until)
      {
        // Task.Delay throws when ct is cancelled, so cancellation ends the retries straight away.
        await Task.Delay(wait, ct);
      }

      wait = Math.Min(wait * 2, 500);
    }
  }
}
