namespace VelleTia;

internal enum PrepareKind { Manual, AfterBuild, BeforePlay }

/// <summary>Whether a start needs shader work (the reason, or null) and how long telling took.</summary>
internal sealed record PrepareCheck(string? Reason, long Milliseconds);

// Until "Shaders and Play": the declarations their callers need.
internal sealed class ShaderPrepProgress
{
    public double? Percent => throw new NotImplementedException();
    public string Describe() => throw new NotImplementedException();
}

internal sealed class ShaderPrepRun
{
    public ShaderPrepRun(string gameExe, string arguments, Action<ShaderPrepProgress> progress, string logsDir, string? reason, bool manual) => throw new NotImplementedException();
    public static string PackFile(string repo) => throw new NotImplementedException();
    public static string Describe(int code, string? errorMessage) => throw new NotImplementedException();
    public static bool IsTransient(int code) => throw new NotImplementedException();
    public Task<int> Completion => throw new NotImplementedException();
    public bool StopRequested => throw new NotImplementedException();
    public string? Reason => throw new NotImplementedException();
    public string? ErrorMessage => throw new NotImplementedException();
    public long PipelinesCreated => throw new NotImplementedException();
    public bool ImportDisabled => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}

internal static partial class ShaderStamp
{
    public static string? PackHash(string packFile) => throw new NotImplementedException();
}
