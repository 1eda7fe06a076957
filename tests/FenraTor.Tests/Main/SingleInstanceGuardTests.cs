/*
 * Checks that SingleInstanceGuard.TryAcquire returns a holder for a named guard, or null while
 * another thread holds it. A holder whose thread ended without releasing must not block later
 * callers. Each test instance uses a fresh name, so runs do not collide.
 */
using FenraTor.Startup;

namespace FenraTor.Tests.Main;

public class SingleInstanceGuardTests
{
    private readonly string _name = "FenraTor.Tests." + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Tries on a new thread and waits for it. This matters because a mutex held by the calling
    /// thread could be entered again by that same thread.
    /// </summary>
    private bool AcquireOnOtherThread(bool release = true)
    {
        var acquired = false;
        var thread = new Thread(() =>
        {
            var guard = SingleInstanceGuard.TryAcquire(_name);
            acquired = guard != null;
            // With release false, the thread ends while still holding the guard.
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

        // The runtime abandons an ended thread's mutex just after Join returns, so the next holder
        // may need a moment.
        SingleInstanceGuard next = null;
        // Retries for up to five seconds. If acquiring never succeeds, next stays null and the
        // assert fails.
        SpinWait.SpinUntil(() => (next = SingleInstanceGuard.TryAcquire(_name)) != null, TimeSpan.FromSeconds(5));
        using (next) Assert.NotNull(next);
    }
}
