/*
 * Checks Verified.FetchAsync with a fetch delegate that counts its calls and writes given bytes. A
 * file already there with the right hash is kept. One of the right length but wrong content is
 * fetched again. A fetch that yields wrong content or the wrong length throws SetupException and
 * leaves no file behind.
 */
using System.Security.Cryptography;
using System.Text;
using VelleTia.Setup;

namespace VelleTia.Tests;

public class VerifiedTests
{
    [Fact]
    public async Task AFileIsReusedFetchedAgainOrRefused()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, "tool.zip");
        var good = Encoding.UTF8.GetBytes("the release's tool");
        var sha = Convert.ToHexString(SHA256.HashData(good));
        var fetches = 0;
        var log = new List<string>();
        // Size and hash are always those of good, so any bytes written are judged against them.
        Task Fetch(byte[] bytes) => Verified.FetchAsync("the tool", file, good.Length, sha,
            (dest, _, ct) => { fetches++; return File.WriteAllBytesAsync(dest, bytes, ct); }, new Progress<long>(), log.Add, default);

        File.WriteAllBytes(file, good);
        await Fetch(good);
        Assert.Equal(0, fetches);
        Assert.Contains(log, line => line.Contains("used as it is"));

        var other = Encoding.UTF8.GetBytes("another file, as long");
        // This has the same length as the good file but different bytes, so only the hash check
        // tells them apart.
        File.WriteAllBytes(file, other[..good.Length]);
        await Fetch(good);
        Assert.Equal(1, fetches);
        Assert.Equal(good, File.ReadAllBytes(file));
        Assert.Contains(log, line => line.Contains("fetched again"));

        File.Delete(file);
        var wrong = await Assert.ThrowsAsync<SetupException>(() => Fetch(other[..good.Length]));
        Assert.Contains("the tool", wrong.Plain);
        Assert.Contains("SHA-256", wrong.Plain);
        var shorter = await Assert.ThrowsAsync<SetupException>(() => Fetch(good[1..]));
        Assert.Contains("bytes", shorter.Plain);
        Assert.Empty(Directory.GetFiles(temp.Path));
    }
}
