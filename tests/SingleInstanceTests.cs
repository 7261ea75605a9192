/*
 * Checks that the named mutex blocks a second acquire until it is released.
 */
using ScreenLock.Services;

namespace ScreenLock.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void SecondAcquireFailsUntilReleased()
    {
        // OnExit releases even when this process never took the mutex.
        SingleInstance.Release();

        Assert.True(SingleInstance.TryAcquire());
        try
        {
            // The name already exists while held, so even the same process is refused.
            Assert.False(SingleInstance.TryAcquire());
        }
        finally
        {
            SingleInstance.Release();
        }
        // After release the name is free again.
        Assert.True(SingleInstance.TryAcquire());
        SingleInstance.Release();
    }
}
