using System.Collections.ObjectModel;

namespace VelleTia;

/// <summary>
/// The PCI vendor to tell the game to use: the GPU the launcher's own selection picks, otherwise the one
/// used last time if it is still present, otherwise the first adapter found.
/// </summary>
internal static class GpuVendor
{
	private static readonly Lazy<IReadOnlyList<uint>> Vendors = new(() =>
	{
		var seen = new List<uint>();

		seen.AddRange(DisplayDrivers.List().Select(adapter => adapter.Vendor));

		return new ReadOnlyCollection<uint>(seen);
	});

	/// <summary>
	/// 0 when no adapter is found.
	/// </summary>
	public static readonly Lazy<uint> First = new(() => Vendors.Value is { Count: > 0 } all ? all[0] : 0u);
	/// <summary>
	/// A lastUsed of 0, or one no longer present, gives First. When the adapter list is empty,
	/// lastUsed is kept as it is.
	/// </summary>
	public static uint For(uint lastUsed, DisplayDrivers.GpuOptions options) =>
		DisplayDrivers.ChooseGpu(options) is { } chosen ? chosen.Vendor
		: lastUsed == 0 || (Vendors.Value.Count != 0 && !Vendors.Value.Contains(lastUsed)) ? First.Value : lastUsed;
}
