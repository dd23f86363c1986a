using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VelleTia;

// Enumerates the display adapters, for adapter selection.
static class DisplayDrivers
{
    // No per-application GPU preference set in Windows.
    public const int WindowsPreferenceNone = -1;

    // Vendor ids.
    const uint VendorAmd = 0x1002;
    const uint VendorIntel = 0x8086;
    // The minimum wave lane count an RDNA adapter reports (GCN reports 64).
    const uint RdnaWaveLaneCountMin = 32;

    // ChooseGpu's results, by adapter option, dedicated preference and Windows preference.
    static readonly Dictionary<(int? Adapter, bool Preferred, int Windows), ChosenGpu?> chosenGpu = new();

    [DllImport("d3d12.dll")]
    static extern int D3D12CreateDevice(nint adapter, int minimumFeatureLevel,
        ref Guid riid, out nint device);

    // The same entry point with a null output: only checks whether a device could be created.
    [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice")]
    static extern int D3D12CanCreateDevice(nint adapter, int minimumFeatureLevel,
        ref Guid riid, nint device);

    [DllImport("dxgi.dll")]
    static extern int CreateDXGIFactory1(ref Guid riid, out IDXGIFactory1 factory);

    public sealed record Adapter(string Name, uint Vendor, uint Device, string Driver);

    public readonly record struct GpuOptions(int? AdapterOption, bool PreferDedicated, string? Exe)
    {
        public static readonly GpuOptions Default = new(null, true, null);
    }

    /// <summary>The adapter picked, the first usable hardware adapter (-1 for the user's own picks), why, and whether the pick
    /// differs from the default order.</summary>
    public readonly record struct GpuChoice(int Index, int FirstIndex, GpuWhy Why, bool SetDefault);

    public sealed record ChosenGpu(int Index, string Name, uint Vendor, uint Device, string Api, GpuChoice Choice);

    public enum GpuWhy
    {
        None = 0,
        UserIndex = 1,
        UserSoftware = 2,
        UserFirst = 3,
        Off = 4,
        WindowsPowerSaving = 5,
        WindowsHighPerformance = 6,
        HighPerformance = 7,
        FirstListed = 8,
    }

    // ID3D12Device::CheckFeatureSupport, typed for D3D12_FEATURE_ARCHITECTURE.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CheckFeatureSupportFn(nint self, int feature,
        ref D3D12_FEATURE_DATA_ARCHITECTURE data, uint size);

    // D3D12_FEATURE_DATA_ARCHITECTURE.
    struct D3D12_FEATURE_DATA_ARCHITECTURE
    {
        public uint NodeIndex;
        public int TileBasedRenderer;
        public int UMA;
        public int CacheCoherentUMA;
    }

    // D3D12_FEATURE_DATA_D3D12_OPTIONS1: WaveOps and the wave lane counts.
    struct D3D12_FEATURE_DATA_D3D12_OPTIONS1
    {
        public int WaveOps;
        public uint WaveLaneCountMin;
        public uint WaveLaneCountMax;
        public uint TotalLaneCount;
        public int ExpandedComputeResourceStates;
        public int Int64ShaderOps;
    }

    // ID3D12Device::CheckFeatureSupport, typed for D3D12_FEATURE_D3D12_OPTIONS1.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CheckOptions1Fn(nint self, int feature,
        ref D3D12_FEATURE_DATA_D3D12_OPTIONS1 data, uint size);

    // DXGI_ADAPTER_DESC1, for an adapter's identity and its flags.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint Flags;
    }

    // IDXGIAdapter1, in vtable order after IUnknown, with the two methods we use.
    [ComImport]
    [Guid("29038f61-3839-4626-91fd-086879011a05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDXGIAdapter1
    {
/*0*/   void SetPrivateData();
/*1*/   void SetPrivateDataInterface();
/*2*/   void GetPrivateData();
/*3*/   void GetParent();
/*4*/   void EnumOutputs();
/*5*/   void GetDesc();

/*6*/   [PreserveSig]
        int CheckInterfaceSupport(ref Guid interfaceName, out long umdVersion);

/*7*/   [PreserveSig]
        int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
    }

    // IDXGIFactory1, up to EnumAdapters1, the enumeration we use.
    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDXGIFactory1
    {
/*0*/   void SetPrivateData();
/*1*/   void SetPrivateDataInterface();
/*2*/   void GetPrivateData();
/*3*/   void GetParent();
/*4*/   void EnumAdapters();
/*5*/   void MakeWindowAssociation();
/*6*/   void GetWindowAssociation();
/*7*/   void CreateSwapChain();
/*8*/   void CreateSoftwareAdapter();

/*9*/   [PreserveSig]
        int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    // IDXGIFactory6, up to EnumAdapterByGpuPreference.
    [ComImport]
    [Guid("c1b6694f-ff09-44a9-b03c-77900a0a1d17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDXGIFactory6
    {
/*0*/   void SetPrivateData();
/*1*/   void SetPrivateDataInterface();
/*2*/   void GetPrivateData();
/*3*/   void GetParent();
/*4*/   void EnumAdapters();
/*5*/   void MakeWindowAssociation();
/*6*/   void GetWindowAssociation();
/*7*/   void CreateSwapChain();
/*8*/   void CreateSoftwareAdapter();
/*9*/   void EnumAdapters1();
/*10*/  void IsCurrent();
/*11*/  void IsWindowedStereoEnabled();
/*12*/  void CreateSwapChainForHwnd();
/*13*/  void CreateSwapChainForCoreWindow();
/*14*/  void GetSharedResourceAdapterLuid();
/*15*/  void RegisterStereoStatusWindow();
/*16*/  void RegisterStereoStatusEvent();
/*17*/  void UnregisterStereoStatus();
/*18*/  void RegisterOcclusionStatusWindow();
/*19*/  void RegisterOcclusionStatusEvent();
/*20*/  void UnregisterOcclusionStatus();
/*21*/  void CreateSwapChainForComposition();
/*22*/  void GetCreationFlags();
/*23*/  void EnumAdapterByLuid();
/*24*/  void EnumWarpAdapter();
/*25*/  void CheckFeatureSupport();

        // gpuPreference: 1 = minimum power, 2 = high performance.
        [PreserveSig]
        int EnumAdapterByGpuPreference(uint adapter, int gpuPreference, ref Guid riid, out nint adapterPointer);
    }

    // IUnknown::Release, to release the probe device.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint ReleaseFn(nint self);

    public static List<Adapter> List()
    {
        var result = new List<Adapter>();
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory is null) return result;
            try
            {
                var iidCoreFeatures = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
                for (uint i = 0; factory.EnumAdapters1(i, out var adapter) >= 0 && adapter is not null; i++)
                {
                    try
                    {
                        if (adapter.GetDesc1(out var desc) < 0) continue;
                        // Software adapters are left out of the listing, while ReadChosenGpu keeps
                        // them so the user's index -2 can pick one.
                        if ((desc.Flags & 2) != 0) continue; // 2 = DXGI_ADAPTER_FLAG_SOFTWARE
                        // A failed version query skips the adapter rather than listing it without
                        // a driver version.
                        if (adapter.CheckInterfaceSupport(ref iidCoreFeatures, out long umdVersion) < 0) continue; // the user-mode driver version
                        // The UMD version packs four 16-bit fields, most significant first; for
                        // example 0x001F0000_00650001 formats as 31.0.101.1.
                        uint high = (uint)(umdVersion >> 32), low = (uint)umdVersion;
                        result.Add(new Adapter(desc.Description, desc.VendorId, desc.DeviceId,
                            $"{high >> 16}.{high & 0xffff}.{low >> 16}.{low & 0xffff}"));
                    }
                    finally { Marshal.ReleaseComObject(adapter); }
                }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch (Exception e) when (e is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException
            or MarshalDirectiveException)
        {
            // No DXGI: no list.
        }
        return result;
    }

    /// <summary>The API <see cref="AutomaticApiFor(uint, bool, uint, bool)"/> picks for the adapter <see cref="ChooseGpu"/> resolves to.
    /// Null if no adapter could be chosen.</summary>
    public static string? AutomaticApi(GpuOptions options) => ChooseGpu(options)?.Api;

    /// <summary>Same, from the raw option, the dedicated preference and the program's executable.</summary>
    public static string? AutomaticApi(int? adapterOption, bool preferDedicated, string exe)
        => AutomaticApi(new GpuOptions(adapterOption, preferDedicated, exe));

    /// <summary>Which adapter the launch resolves <paramref name="options"/> and the executable's Windows preference to, and what API it would
    /// pick there; computed once per distinct input. Null when DXGI is unavailable or no adapter qualifies.</summary>
    public static ChosenGpu? ChooseGpu(GpuOptions options)
    {
        // The registry is read outside the lock, and on every call, so a changed Windows
        // preference is picked up.
        var windowsPreference = options.Exe is null ? WindowsPreferenceNone : WindowsPreferenceFor(options.Exe);
        lock (chosenGpu)
        {
            // The Windows preference is part of the key, so a change in Windows settings gives a
            // new entry, while adapter changes do not refresh a cached result.
            var key = (options.AdapterOption, options.PreferDedicated, windowsPreference);
            if (!chosenGpu.TryGetValue(key, out var chosen))
                chosenGpu[key] = chosen = ReadChosenGpu(options, windowsPreference);
            return chosen;
        }
    }

    /// <summary>Intel adapters, and AMD integrated adapters with RDNA's wave size, run better on Vulkan.</summary>
    public static bool PrefersVulkan(uint vendor, bool uma, uint waveLaneCountMin)
        => vendor == VendorIntel || vendor == VendorAmd && uma && waveLaneCountMin == RdnaWaveLaneCountMin;

    public static string AutomaticApiFor(uint vendor, bool uma, uint waveLaneCountMin, bool vulkanAvailable)
        => PrefersVulkan(vendor, uma, waveLaneCountMin) && vulkanAvailable ? "vulkan" : "d3d12";

    /// <summary>The GpuPreference value (0, 1 or 2) of a Windows per-application graphics setting such as
    /// "GpuPreference=2;"; <see cref="WindowsPreferenceNone"/> if absent or anything else.</summary>
    public static int ParseWindowsPreference(string data)
    {
        foreach (var part in data.Split(';'))
        {
            int equals = part.IndexOf('=');
            // Parts without '=' or with another name, such as "SwapEffectUpgradeEnable=1", are
            // skipped.
            if (equals < 0 || !part[..equals].Trim(' ', '\t').Equals("GpuPreference", StringComparison.OrdinalIgnoreCase)) continue;
            var value = part[(equals + 1)..].Trim(' ', '\t');
            // Only a single digit 0 to 2 is accepted; the first GpuPreference entry decides, so
            // "GpuPreference=3;GpuPreference=1;" yields none.
            return value.Length == 1 && value[0] is >= '0' and <= '2' ? value[0] - '0' : WindowsPreferenceNone;
        }
        return WindowsPreferenceNone;
    }

    /// <summary>The GPU preference Windows' graphics settings hold for <paramref name="exe"/>.</summary>
    public static int WindowsPreferenceFor(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser?.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");
            // Values are named by the full executable path; a missing key or a non-string value
            // means no preference.
            return key?.GetValue(exe) is string data ? ParseWindowsPreference(data) : WindowsPreferenceNone;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException)
        {
            return WindowsPreferenceNone;
        }
    }

    /// <summary>
    /// Picks an adapter index. A set option of 0 or more is that index, -2 the first usable software adapter, any other set value the
    /// first usable hardware adapter. Unset, the first usable hardware adapter unless <paramref name="preferDedicated"/>, in which case
    /// the first usable hardware adapter in Windows' power-saving order (when Windows asks for power saving) or high-performance order.
    /// </summary>
    public static GpuChoice ChooseAdapter(bool[] software, int[] highPerformance, int[] powerSaving,
        int adapterOption, bool adapterOptionSet, bool preferDedicated, int windowsPreference, Func<int, bool> usable)
    {
        int count = software.Length;
        int FirstUsableHardware()
        {
            for (int i = 0; i < count; i++)
                if (!software[i] && usable(i)) return i;
            return -1;
        }

        if (adapterOptionSet)
        {
            if (adapterOption >= 0)
                return new GpuChoice(adapterOption < count && usable(adapterOption) ? adapterOption : -1, -1, GpuWhy.UserIndex, false);
            if (adapterOption == -2)
            {
                for (int i = 0; i < count; i++)
                    if (software[i] && usable(i)) return new GpuChoice(i, -1, GpuWhy.UserSoftware, false);
                return new GpuChoice(-1, -1, GpuWhy.UserSoftware, false);
            }
            // Any other negative option, such as -1, means the first usable hardware adapter,
            // reported as the user's own pick.
            var userFirst = FirstUsableHardware();
            return new GpuChoice(userFirst, userFirst, GpuWhy.UserFirst, false);
        }

        var first = FirstUsableHardware();
        if (!preferDedicated)
            return new GpuChoice(first, first, first >= 0 ? GpuWhy.Off : GpuWhy.None, false);

        // Only 1 selects the power-saving order; 0, 2 and WindowsPreferenceNone all use
        // high-performance order and differ only in the reason reported.
        bool windowsPowerSaving = windowsPreference == 1;
        foreach (var index in windowsPowerSaving ? powerSaving : highPerformance)
        {
            // Rankings can hold software adapters and indices from a changed enumeration; those
            // are skipped so only usable hardware is picked.
            if (index < 0 || index >= count || software[index] || !usable(index)) continue;
            var why = windowsPowerSaving ? GpuWhy.WindowsPowerSaving
                : windowsPreference == 2 ? GpuWhy.WindowsHighPerformance
                : GpuWhy.HighPerformance;
            // SetDefault is true here only, since this is the one path where the pick can differ
            // from the plain first usable hardware adapter.
            return new GpuChoice(index, first, why, true);
        }
        return new GpuChoice(first, first, first >= 0 ? GpuWhy.FirstListed : GpuWhy.None, false);
    }

    // Indices into descs, in the order EnumAdapterByGpuPreference lists them for the preference; empty without IDXGIFactory6.
    static int[] Rank(IDXGIFactory1 factory, int preference, List<DXGI_ADAPTER_DESC1> descs)
    {
        // Without IDXGIFactory6 both rankings are empty, so ChooseAdapter falls through to the
        // first usable hardware adapter.
        if (factory is not IDXGIFactory6 factory6) return [];
        var ranked = new List<int>();
        var iid = typeof(IDXGIAdapter1).GUID;
        for (uint i = 0; factory6.EnumAdapterByGpuPreference(i, preference, ref iid, out var pointer) >= 0 && pointer != 0; i++)
        {
            var adapter = (IDXGIAdapter1)Marshal.GetObjectForIUnknown(pointer);
            // The pointer came from EnumAdapterByGpuPreference with a reference of ours; the
            // wrapper holds its own, so ours is dropped here and the wrapper is released in the
            // finally.
            Marshal.Release(pointer); // GetObjectForIUnknown AddRefed its own view of it
            try
            {
                if (adapter.GetDesc1(out var desc) < 0) continue;
                // Match by LUID: two adapters of the same model share vendor and device ids.
                var j = descs.FindIndex(d => d.AdapterLuidLowPart == desc.AdapterLuidLowPart && d.AdapterLuidHighPart == desc.AdapterLuidHighPart);
                if (j >= 0) ranked.Add(j);
            }
            finally { Marshal.ReleaseComObject(adapter); }
        }
        return [.. ranked];
    }

    /// <summary>
    /// Whether a D3D12 device at feature level 11_0 can be created on <paramref name="adapter"/>: the check, that is, rather than a device.
    /// </summary>
    static bool CanMakeDevice(IDXGIAdapter1 adapter)
    {
        var unknown = Marshal.GetIUnknownForObject(adapter);
        try
        {
            var iidDevice = new Guid("189819f1-1db6-4b57-be54-1821339b85f7"); // ID3D12Device
            // 45056 is 0xB000, D3D_FEATURE_LEVEL_11_0; the null output asks D3D12 only whether
            // creation would succeed, so no device is made or released.
            return D3D12CanCreateDevice(unknown, 45056, ref iidDevice, nint.Zero) >= 0;
        }
        finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// Whether an AMD adapter is integrated (UMA) and its minimum wave lane count (0 without wave ops), read from a D3D12 device of our own.
    /// </summary>
    static (bool Uma, uint WaveLaneCountMin) ReadAmdFacts(IDXGIAdapter1 adapter)
    {
        var unknown = Marshal.GetIUnknownForObject(adapter);
        try
        {
            var iidDevice = new Guid("189819f1-1db6-4b57-be54-1821339b85f7"); // ID3D12Device
            if (D3D12CreateDevice(unknown, 45056, ref iidDevice, out var device) < 0 || device == 0) return (false, 0);
            var vtable = Marshal.ReadIntPtr(device);
            try
            {
                // Slot 13 counts IUnknown's three methods and ID3D12Object's four before
                // ID3D12Device's own; a wrong slot calls an unrelated method with these arguments.
                var checkFeatureSupport = Marshal.ReadIntPtr(vtable, 13 * nint.Size); // ID3D12Device::CheckFeatureSupport

                var architecture = default(D3D12_FEATURE_DATA_ARCHITECTURE);
                var checkArchitecture = Marshal.GetDelegateForFunctionPointer<CheckFeatureSupportFn>(checkFeatureSupport);
                // Feature 1 is D3D12_FEATURE_ARCHITECTURE; NodeIndex stays 0, the first node, and
                // a failed query counts as not UMA.
                bool uma = checkArchitecture(device, 1, ref architecture, (uint)Marshal.SizeOf<D3D12_FEATURE_DATA_ARCHITECTURE>()) >= 0
                    && architecture.UMA != 0;

                var options1 = default(D3D12_FEATURE_DATA_D3D12_OPTIONS1);
                var checkOptions1 = Marshal.GetDelegateForFunctionPointer<CheckOptions1Fn>(checkFeatureSupport);
                // Feature 8 is D3D12_FEATURE_D3D12_OPTIONS1; without wave ops the lane counts are
                // not used and 0 is returned, which never matches RDNA's 32.
                uint waveLaneCountMin = checkOptions1(device, 8, ref options1, (uint)Marshal.SizeOf<D3D12_FEATURE_DATA_D3D12_OPTIONS1>()) >= 0
                    && options1.WaveOps != 0 ? options1.WaveLaneCountMin : 0;

                return (uma, waveLaneCountMin);
            }
            finally
            {
                // Release is IUnknown slot 2; the device was created here, so this releases the
                // only reference we hold, even if a feature query failed.
                Marshal.GetDelegateForFunctionPointer<ReleaseFn>(Marshal.ReadIntPtr(vtable, 2 * nint.Size))(device);
            }
        }
        finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// Enumerates the adapters, resolves <paramref name="options"/> with <see cref="ChooseAdapter"/>, and picks the API for the result;
    /// on AMD, UMA and wave lane size come from a separate device of our own. Null if DXGI fails or no adapter qualifies.
    /// </summary>
    static ChosenGpu? ReadChosenGpu(GpuOptions options, int windowsPreference)
    {
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory is null) return null;
            var adapters = new List<IDXGIAdapter1>();
            try
            {
                // In EnumAdapters1 order; an adapter without a description is kept for its index but never usable.
                var descs = new List<DXGI_ADAPTER_DESC1>();
                var described = new List<bool>();
                // Enumeration stops at the first failure, normally DXGI_ERROR_NOT_FOUND past the
                // last adapter.
                for (uint i = 0; factory.EnumAdapters1(i, out var adapter) >= 0 && adapter is not null; i++)
                {
                    adapters.Add(adapter);
                    bool ok = adapter.GetDesc1(out var desc) >= 0;
                    // Kept in step with adapters so every index means the same adapter in descs,
                    // described, software and the rankings.
                    descs.Add(ok ? desc : default);
                    described.Add(ok);
                }

                // Each adapter's device check runs at most once per decision, though ChooseAdapter
                // may ask about it repeatedly.
                var usableCache = new Dictionary<int, bool>();
                var software = descs.Select(d => (d.Flags & 2) != 0).ToArray(); // 2 = DXGI_ADAPTER_FLAG_SOFTWARE
                // Preference 2 is high performance and 1 minimum power, as
                // EnumAdapterByGpuPreference numbers them.
                var highPerformance = Rank(factory, 2, descs);
                var powerSaving = Rank(factory, 1, descs);
                var choice = ChooseAdapter(software, highPerformance, powerSaving,
                    options.AdapterOption ?? -1, options.AdapterOption.HasValue, options.PreferDedicated, windowsPreference,
                    i =>
                    {
                        if (i < 0 || i >= adapters.Count || !described[i]) return false;
                        if (!usableCache.TryGetValue(i, out var usable))
                            usableCache[i] = usable = CanMakeDevice(adapters[i]);
                        return usable;
                    });
                if (choice.Index < 0) return null;

                var chosen = descs[choice.Index];
                // Only AMD needs a device to tell integrated RDNA from the rest; other vendors
                // skip the cost of creating one.
                var (uma, waveLaneCountMin) = chosen.VendorId == VendorAmd ? ReadAmdFacts(adapters[choice.Index]) : (false, 0u);
                string api;
                if (!PrefersVulkan(chosen.VendorId, uma, waveLaneCountMin))
                    api = "d3d12";
                else
                {
                    // Vulkan counts as available if its loader library loads; it is freed at once
                    // since only its presence matters.
                    bool vulkanAvailable = NativeLibrary.TryLoad("vulkan-1.dll", out var vulkan);
                    if (vulkanAvailable) NativeLibrary.Free(vulkan);
                    api = AutomaticApiFor(chosen.VendorId, uma, waveLaneCountMin, vulkanAvailable);
                }
                return new ChosenGpu(choice.Index, chosen.Description, chosen.VendorId, chosen.DeviceId, api, choice);
            }
            finally
            {
                // Adapters are released after the choice, since the usable check and ReadAmdFacts
                // still use them until then.
                foreach (var adapter in adapters) Marshal.ReleaseComObject(adapter);
                Marshal.ReleaseComObject(factory);
            }
        }
        catch (Exception e) when (e is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException
            or MarshalDirectiveException or SEHException)
        {
            return null;
        }
    }
}
