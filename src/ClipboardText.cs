/*
 * Puts text on the Windows clipboard through a data package, and turns the three caught exception
 * types into a returned message instead of a throw.
 */
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace VelleTia;

internal static class ClipboardText
{
	/// <returns>null on success, otherwise what went wrong.</returns>
	public static string? Copy(string text)
	{
		try
		{
			var package = new DataPackage();
			package.SetText(text);
			Clipboard.SetContent(package);
			return null;
		}
		catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
		{
			return ex.Message;
		}
	}
}
