/*
 * Tests that InstallLock refuses a second holder of the same install root with a message naming
 * that root, and can be taken again once the first holder is disposed.
 */
using VelleTia.Setup;

namespace VelleTia.Tests;

public class InstallLockTests
{
    [Fact]
    public void TheInstallIsHeldUntilLetGo()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Path, "install");
        using (InstallLock.Acquire(root))
        {
            var refused = Assert.Throws<SetupException>(() => InstallLock.Acquire(root));
            Assert.Contains(root, refused.Plain);
        }

        InstallLock.Acquire(root).Dispose();
    }
}
