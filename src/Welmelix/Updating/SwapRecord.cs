using System;
using System.IO;
using System.Text.Json;

namespace Welmelix.Updating;

/// <summary>A swap of a staged tree into <see cref="Target"/>.</summary>
public sealed class SwapRecord
{
    /// <summary>The folder the staged tree was made current in.</summary>
    public required string Target { get; init; }

    /// <summary>Where the previous tree was put.</summary>
    public string? Previous { get; init; }
}

/// <summary>
///     Thrown when a staged tree can NOT be made current. Carries
///     <see cref="Previous"/> so a caller can name what it left standing.
/// </summary>
public sealed class SwapFailedException : IOException
{
    /// <summary>
    /// Unlike SwapRecord.Previous, previous is required here, so a failed swap always names a
    /// folder; oldFolderIsBack tells the caller whether that folder can be relied on.
    /// </summary>
    public SwapFailedException (string message, string previous,
        bool oldFolderIsBack, Exception? inner = null)
        : base(message, inner)
    {
        Previous = previous;
        OldFolderIsBack = oldFolderIsBack;
    }

    /// <summary>Where the previous tree was put back - the old build, untouched.</summary>
    public string Previous { get; }

    /// <summary>Whether <see cref="Previous"/> still holds the real old build (if not, manual help is needed).</summary>
    public bool OldFolderIsBack { get; }
}
