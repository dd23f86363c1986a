using System.Text.Json.Serialization;

namespace VelleTia
{
    /// <summary>
    /// Source-generated JSON serializer context for <see cref="LauncherSettings"/>.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(LauncherSettings))]
    internal partial class SettingsJson : JsonSerializerContext
    {
    }
}
