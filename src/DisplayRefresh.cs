using System.Runtime.InteropServices;

namespace VelleTia;

/// <summary>The main display's refresh rate, for what the FPS cap can usefully be set to.</summary>
internal static class DisplayRefresh
{
	public static readonly Lazy<double> Main = new(Read);

	private static double Read()
	{
		try
		{
			// dmSize at 68 must hold the struct length before the call. Mode -1 asks for the
			// current settings of the primary display.
			var dm = new byte[220]; // DEVMODEW: dmFields at 72, dmDisplayFrequency at 184
			BitConverter.GetBytes((ushort)dm.Length).CopyTo(dm, 68);
			if (!EnumDisplaySettingsW(null, -1, dm)) return 0;
			var hz = BitConverter.ToUInt32(dm, 184);
			// Example: 144 Hz returns 144. A raw 0 or 1 returns 0.
			return hz > 1 ? hz : 0; // 0..1 means "use the default"
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
		{
			return 0;
		}
	}

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool EnumDisplaySettingsW(string? deviceName, int modeNumber, byte[] mode);
}
