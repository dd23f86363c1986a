/*
 * Reads the HDR state of the monitor at screen point (0, 0) once. Raw vtable calls walk DXGI
 * adapters and outputs until one output's IDXGIOutput6 description names that monitor. That
 * output's device name is then matched against DisplayConfig's active paths to get the SDR white
 * level. A failure gives null or a zero white level, and AutoPeak and AutoPaperWhite replace
 * out-of-range readings with fallbacks.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VelleTia;

/// <summary>HDR state of the main display: the DXGI output on the primary monitor, plus the SDR white level
/// from DisplayConfig for the same output.</summary>
internal sealed record DisplayHdr(bool HdrOn, float PeakNits, float SdrWhiteNits)
{
	/// <summary>
	/// Computed on first access and cached, including a null result, so later display changes are
	/// not picked up.
	/// </summary>
	public static readonly Lazy<DisplayHdr?> Main = new(Read);

	// Readings outside a usable range fall back to the values the game uses when it gets nothing usable.
	public double AutoPeak => PeakNits is >= 80 and <= 10000 ? PeakNits : 1000;
	/// <summary>
	/// SdrWhiteLevel returns 0 when it finds nothing, which ends up here as 200; a reading of 240
	/// passes through unchanged.
	/// </summary>
	public double AutoPaperWhite => SdrWhiteNits is >= 40 and <= 10000 ? SdrWhiteNits : 200;

	/// <summary>Two lines for the panel.</summary>
	public string[] Describe() =>
	[
		$"Main display now: HDR {(HdrOn ? "on" : "off")}, peak {AutoPeak:#,0} nits, " +
		$"SDR content brightness {AutoPaperWhite:#,0} nits (as Auto would use them).",
		"In the game, Auto reads the display its window is on, and uses 1,000 and 200 nits if it reports nothing usable."
	];

	public static readonly string[] Unknown =
	[
		"The launcher couldn't read the main display's HDR state. In the game, Auto reads the display its window is on,",
		"and uses 1,000 and 200 nits if it reports nothing usable."
	];

	private static DisplayHdr? Read()
	{
		try
		{
			// HdrOn is true only when the output reports color space value 12; the peak comes
			// straight from MaxLuminance and is range-checked later in AutoPeak.
			return OutputDesc1(MonitorFromPoint(0, 0, 1)) is not { } desc ? null
				: new DisplayHdr(desc.ColorSpace == 12, desc.MaxLuminance, SdrWhiteLevel(desc.DeviceName));
		}
		catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException
			or MarshalDirectiveException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>
	/// Packs the POINT struct into one 64-bit value, with x in the low half and y in the high half;
	/// (0, 0) packs to 0.
	/// </summary>
	private static IntPtr MonitorFromPoint(int x, int y, int flags) =>
		MonitorFromPoint(unchecked((uint)x | ((long)y << 32)), flags);

	// COM methods come off a vtable; index 0 is QueryInterface, 7 is EnumOutputs, 12 is
	// EnumAdapters1, and 27 is IDXGIOutput6's GetDesc1.
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int EnumDelegate(IntPtr self, uint index, out IntPtr result);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int QueryInterfaceDelegate(IntPtr self, ref Guid riid, out IntPtr result);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int GetDescDelegate(IntPtr self, IntPtr desc);

	[DllImport("dxgi.dll")]
	private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

	[DllImport("user32.dll")]
	private static extern IntPtr MonitorFromPoint(long point, int flags);

	/// <summary>
	/// Reads the object's vtable pointer, then the entry at index times pointer size; on 64-bit,
	/// index 27 is the pointer at byte 216.
	/// </summary>
	private static T Method<T>(IntPtr self, int index) where T : Delegate =>
		Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), index * IntPtr.Size));

	private static Desc1? OutputDesc1(IntPtr monitor)
	{
		var iidFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); // IDXGIFactory1
		var iidOutput6 = new Guid("068346e8-aaec-4b84-add7-137f513f77a1"); // IDXGIOutput6
		if (CreateDXGIFactory1(ref iidFactory1, out var factory) < 0) return null;
		var buf = Marshal.AllocHGlobal(256);
		try
		{
			// Neither loop has an upper bound; each ends only when its enumeration call returns a
			// negative HRESULT past the last adapter or output.
			for (uint adapterIdx = 0; ; adapterIdx++)
			{
				if (Method<EnumDelegate>(factory, 12)(factory, adapterIdx, out var adapter) < 0) break;
				try
				{
					for (uint outputIdx = 0; ; outputIdx++)
					{
						if (Method<EnumDelegate>(adapter, 7)(adapter, outputIdx, out var output) < 0) break;
						try
						{
							// An output without IDXGIOutput6 is skipped, and continue still runs
							// the finally that releases it.
							if (Method<QueryInterfaceDelegate>(output, 0)(output, ref iidOutput6, out var out6) < 0) continue;
							try
							{
								if (Method<GetDescDelegate>(out6, 27)(out6, buf) < 0) continue;
								// Only the output whose monitor handle equals the one passed in is
								// returned; every other output keeps the loop going.
								if (Marshal.ReadIntPtr(buf, 88) != monitor) continue;
								// Returning here still unwinds each finally, releasing out6,
								// output and adapter, then freeing buf and the factory.
								return new Desc1(
									Marshal.PtrToStringUni(buf, 32)!.TrimEnd('\0'),
									unchecked((uint)Marshal.ReadInt32(buf, 100)),
									BitConverter.Int32BitsToSingle(Marshal.ReadInt32(buf, 140)));
							}
							finally { Marshal.Release(out6); }
						}
						finally { Marshal.Release(output); }
					}
				}
				finally { Marshal.Release(adapter); }
			}
			return null;
		}
		finally { Marshal.FreeHGlobal(buf); Marshal.Release(factory); }
	}

	// struct DXGI_OUTPUT_DESC1: DeviceName 0, Monitor 88, ColorSpace 100, MaxLuminance 140.
	private readonly record struct Desc1(string DeviceName, uint ColorSpace, float MaxLuminance);

	// SDR content brightness comes from DisplayConfig's SDR white level for the path whose source is this output.

	private static float SdrWhiteLevel(string deviceName)
	{
		const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
		const int DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL = 11;

		if (GetDisplayConfigBufferSizes(2, out var pathCount, out var modeCount) != 0) // active paths only
			return 0;
		var paths = new byte[pathCount * 72]; // DISPLAYCONFIG_PATH_INFO
		var modes = new byte[modeCount * 64]; // DISPLAYCONFIG_MODE_INFO
		if (QueryDisplayConfig(2, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
			return 0;
		for (var i = 0; i < pathCount; i++)
		{
			// The 84-byte packet is the 20-byte header plus a 64-byte name, which holds 32 UTF-16
			// characters and is read back below.
			var sourceName = DeviceInfoPacket(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, 84, paths, i * 72);
			if (DisplayConfigGetDeviceInfo(sourceName) != 0) continue;
			// viewGdiDeviceName follows the 20-byte header; the path's targetInfo starts at 20.
			if (!string.Equals(Encoding.Unicode.GetString(sourceName, 20, 64).TrimEnd('\0'), deviceName,
				StringComparison.OrdinalIgnoreCase))
				continue;
			// Copying from offset 20 puts the path's target adapter and id into the header, so the
			// white level is asked of the target rather than the source.
			var sdrWhite = DeviceInfoPacket(DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL, 24, paths, i * 72 + 20);
			if (DisplayConfigGetDeviceInfo(sdrWhite) != 0) return 0;
			// Only the first path whose source name matches is used; a raw 3000 gives 3000 × 80 /
			// 1000 = 240 nits.
			return BitConverter.ToUInt32(sdrWhite, 20) * 80f / 1000; // 1000 units = 80 nits
		}
		return 0;
	}

	private static byte[] DeviceInfoPacket(int type, int size, byte[] paths, int offset)
	{
		// Fills the shared header: type at 0, size at 4, then 12 bytes copied from the path
		// starting at offset.
		var bytes = new byte[size];
		BitConverter.GetBytes(type).CopyTo(bytes, 0);
		BitConverter.GetBytes(size).CopyTo(bytes, 4);
		Array.Copy(paths, offset, bytes, 8, 12); // the same path's adapterId and id
		return bytes;
	}

	[DllImport("user32.dll")]
	private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

	[DllImport("user32.dll")]
	private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, byte[] paths, ref uint modeCount,
		byte[] modes, IntPtr topology);

	[DllImport("user32.dll")]
	private static extern int DisplayConfigGetDeviceInfo(byte[] packet);
}
