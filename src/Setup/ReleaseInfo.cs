using System.Text.Json;

namespace VelleTia.Setup;

/// <summary>One file a release needs from the player's downloads folder, and whether it is there.</summary>
internal sealed record OfflineFile(string Name, string Url, long Size, bool Present);

/// <summary>
/// A release's release.json: its tag and commit, the game it is built from, the build tools and the SDK bundle it
/// names, its shader pack, and the launcher and its installer when the release has them.
/// </summary>
internal sealed record ReleaseInfo(string Tag, string Commit, ReleaseGame Game, IReadOnlyDictionary<string, ReleaseTool> Tools,
    ReleaseBundle SdkBundle, ReleaseShaderPack? ShaderPack = null, ReleaseAsset? Launcher = null, ReleaseAsset? Installer = null)
{
    /// <summary>The tools the setup unpacks into the install's tools folder.</summary>
    public static IEnumerable<string> RequiredTools { get; } = ["mingit"];

    /// <summary>A part the records require that is missing or null makes the text no release.json.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Reads release.json's text; throws JsonException when it isn't one.</summary>
    public static ReleaseInfo Parse(string json) =>
        JsonSerializer.Deserialize<ReleaseInfo>(json, Options) ?? throw new JsonException("release.json is empty");
}
