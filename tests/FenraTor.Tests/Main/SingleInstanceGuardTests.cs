using FenraTor.Startup;

namespace FenraTor.Tests.Main;

public class SingleInstanceGuardTests
{
    private readonly string _name = "FenraTor.Tests." + Guid.NewGuid().ToString("N");

    private bool AcquireOnOtherThread(bool release = true)
    {
        var acquired = false;
        var thread = new Thread(() =>
        {
            var guard = SingleInstanceGuard.TryAcquire(_name);
            acquired = guard != null;
            if (release) guard?.Dispose();
        });
        thread.Start();
        thread.Join();
        return acquired;
    }

    [Fact]
    public void SecondHolder_IsRefusedUntilTheFirstReleases()
    {
        using (var first = SingleInstanceGuard.TryAcquire(_name))
        {
            Assert.NotNull(first);
            Assert.False(AcquireOnOtherThread());
        }

        Assert.True(AcquireOnOtherThread());
    }

    [Fact]
    public void HolderThatEndedWithoutReleasing_DoesNotBlockTheNext()
    {
        Assert.True(AcquireOnOtherThread(release: false));

        using var next = SingleInstanceGuard.TryAcquire(_name);
        Assert.NotNull(next);
    }
}
