#if WINDOWS
namespace VelleTia.Setup;

sealed partial class SetupEngine
{
    /// <summary>
    /// Writes the record into the install, and beside the program as the pointer the next start finds the install
    /// by. <see cref="PointerSaved"/> says whether the pointer could be written.
    /// </summary>
    void Save()
    {
        lock (saveGate)
        {
            InstallRecord current;
            lock (gate)
            {
                current = record;
            }

            current.Save(ctx.Layout.RecordFile);
            try
            {
                InstallChannel.SavePointer(current, ctx.ExeDirectory);
                PointerSaved = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (PointerSaved)
                {
                    Log(StepId.Game, "the note of where the install is can't be written beside the program: " + e.Message);
                }

                PointerSaved = false;
            }
        }
    }

    /// <summary>The steps are to be made again: they leave the record.</summary>
    void UnmarkDone(params string[] stepNames)
    {
        lock (gate)
        {
            record = record with { StepsDone = record.StepsDone.Except(stepNames).ToList() };
        }

        Save();
    }
}
#endif
