/*
 * Records holding descriptive data for assets, tools, games, SDK bundles and shader packs, most of
 * them carrying a SHA-256 string and a byte size.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Setup;

internal sealed record ReleaseAsset(string Asset, string Sha256, long Size, string? SourceCommit = null);
internal sealed record ReleaseTool(string Version, string Url, string Sha256, long Size);
/// <summary>
/// ToFingerprint hands the game's title, title id, XEX version and file list, as they are, to a new
/// GameFingerprint.
/// </summary>
internal sealed record ReleaseGame(string Title, string TitleId, string XexVersion, List<GameFileInfo> Files) { public GameFingerprint ToFingerprint() => new(Title, TitleId, XexVersion, Files); }
internal sealed record ReleaseBundle(string Asset, string Sha256, long Size, string SdkCommit, string Toolchain, string LlvmMingw, string PatchesDigest);
internal sealed record ReleaseShaderPack(string Path, string Sha256, long Size);
