namespace VelleTia;

// Until "The wizard's development options".
internal static class WizardShots
{
    public static Task TakeAsync(string name) => Task.CompletedTask;
}
