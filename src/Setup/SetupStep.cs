namespace VelleTia.Setup;

internal sealed record StepStatus(StepId Id,
                                  string Title,
                                  StepState State,
                                  double? Fraction,
                                  string Text,
                                  string Remaining)
{
    /// <summary>
    /// Only Completed and Failed count as finished, so a failed step is done too.
    /// </summary>
    public bool Finished => State is StepState.Completed or StepState.Failed;
}

/// <summary>
/// GameArguments defaults to empty when no extra arguments are chosen.
/// </summary>
internal sealed record SetupChoices(string InstallRoot,
                                    string GamePath,
                                    bool UseInPlace,
                                    string GameArguments = "");
