namespace VelleTia.Setup;

/// <summary>The version an install can move to: a release, or the latest main.</summary>
internal sealed record UpdateTarget(string Ref, string Commit, string Label, ReleaseInfo? Release, ReleaseSource? Source, bool IsMain, bool SwitchBack);
