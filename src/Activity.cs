using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VelleTia;

/// <summary>
/// What the game's own setup is doing right now, read from the log file it's writing to. Used to show
/// progress while it's open.
/// </summary>
internal sealed record Activity(string? Step, string? Detail, double? Percent)
{
	/// <summary>
	/// Matches a build progress line such as "[12/40] compiling x"; group 1 is done, group 2 the
	/// total, group 3 the rest.
	/// </summary>
	private static readonly Regex NinjaLine = new(@"^\[(\d+)/(\d+)\]\s*(.*)$");

	/// <summary>
	/// Keys are log file names without extension; an unknown name is shown as the step itself.
	/// </summary>
	private static readonly Dictionary<string, string> Steps = new(StringComparer.OrdinalIgnoreCase)
	{
		["install-clang"] = "Downloading Clang",
		["install-windows-sdk"] = "Installing the Windows SDK",
		["sdk-clone"] = "Downloading the ReXGlue SDK",
		["sdk-submodules"] = "Completing the ReXGlue SDK download",
		["sdk-configure"] = "Configuring the SDK build",
		["sdk-build"] = "Building the ReXGlue SDK",
		["sdk-install"] = "Installing the SDK",
		["extract"] = "Extracting the game from the disc image",
		["codegen"] = "Recompiling the game's code",
		["configure"] = "Configuring the game build",
		["build"] = "Compiling the game"
	};

	/// <summary>The most recently written game log, if anything is writing one right now.</summary>
	public static Activity? Read(DateTime sinceUtc) => Read(sinceUtc, Paths.RepoOut);

	public static Activity? Read(DateTime sinceUtc, string repoOut)
	{
		try
		{
			var files = new List<FileInfo>();
			if (Directory.Exists(repoOut))
				files.AddRange(new DirectoryInfo(repoOut).GetFiles("*.log"));
			var inner = Path.Combine(repoOut, "logs");
			if (Directory.Exists(inner))
				files.AddRange(new DirectoryInfo(inner).GetFiles("*.log"));
			// The two seconds of slack let a log written just before the launch time still count.
			// The newest file wins, so only one step is ever shown.
			var log = files
				.Where(f => f.LastWriteTimeUtc >= sinceUtc.AddSeconds(-2))
				.OrderByDescending(f => f.LastWriteTimeUtc)
				.FirstOrDefault();
			if (log == null) return null;

			var file = Path.GetFileNameWithoutExtension(log.Name);
			var step = Steps.GetValueOrDefault(file, file);
			var line = LastLine(log.FullName) ?? "";
			var m = NinjaLine.Match(line);
			// A total of zero would divide by zero, so such a line is shown as plain text without
			// a percent. Example: "[30/120] link" gives "30 of 120: link" and 25.
			return m.Success && double.TryParse(m.Groups[2].Value, out var total) && total > 0
				? new Activity(step,
					$"{m.Groups[1].Value} of {total}: {m.Groups[3].Value}",
					100 * double.Parse(m.Groups[1].Value) / total)
				: new Activity(step, line, null);
		}
		catch (IOException) { return null; }
	}

	// UTF-16LE when the file starts with its BOM, UTF-8 otherwise; only the last 8 KiB are read.
	private static string? LastLine(string path)
	{
		// ReadWrite and Delete sharing let the game keep writing, or rotate the log, while it is
		// open here.
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		var bom = new byte[2];
		var unicode = stream.Read(bom, 0, 2) == 2 && bom[0] == 0xFF && bom[1] == 0xFE;
		// Only the last 8 KiB are read, and never the BOM itself. For UTF-16 the start must stay
		// even, or every character after it would decode shifted by one byte.
		var start = Math.Max(unicode ? 2 : 0, stream.Length - 8192);
		if (unicode && start % 2 != 0) start++;
		stream.Seek(start, SeekOrigin.Begin);
		var bytes = new byte[stream.Length - start];
		stream.ReadExactly(bytes);
		var text = (unicode ? Encoding.Unicode : Encoding.UTF8).GetString(bytes);
		return text.Split('\r', '\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim();
	}
}
