namespace VelleTia.Setup;

/// <summary>The setup's steps; their names are kept in install.json.</summary>
internal enum StepId { Game, Tools, Source, Translate, Build, Shaders }

internal enum StepState { Waiting, Running, Done, Skipped, Failed, Cancelled }

internal sealed record StepStatus(StepId Id,
                                  string Title,
                                  StepState State,
                                  double? Fraction,
                                  string Text,
                                  string Remaining)
{
    /// <summary>
    /// Only Done and Failed count as finished, so a failed step is done too.
    /// </summary>
    public bool Finished => State is StepState.Done or StepState.Failed;
}

/// <summary>
/// GameArguments defaults to empty when no extra arguments are chosen.
/// </summary>
internal sealed record SetupChoices(string InstallRoot,
                                    string GamePath,
                                    bool UseInPlace,
                                    string GameArguments = "");
