/*
 * Drives StartupReceiptWait.Wait with a fake clock whose sleep only advances now, so each case
 * runs at once.
 */
using System.IO;
using Xunit;

public class StartupReceiptWaitTests
{
    [Fact]
    public void OnlyTheExpectedReceiptInTimeConfirmsAndTheDelayNoticeShowsOnceAt20Seconds()
    {
        long now = 0; int notices = 0;
        // The wrong id never confirms. At 30000 ms the expected receipt with a trailing CRLF does.
        Assert.True(StartupReceiptWait.Wait(() => false, () => now >= 30000 ? "42|tcad-viewer\r\n" : "41|tcad-viewer", () => now, ms => now += ms, () => { notices++; Assert.Equal(20000, now); }, "42|tcad-viewer", 120000));
        Assert.Equal(1, notices);
        now = 0;
        // An exit reported at 500 ms ends the wait unconfirmed there.
        Assert.False(StartupReceiptWait.Wait(() => now >= 500, () => null, () => now, ms => now += ms, () => { }, "42|tcad-viewer", 120000));
        Assert.Equal(500, now);
        now = 0;
        // A read that always throws is retried until the 120000 ms limit.
        Assert.False(StartupReceiptWait.Wait(() => false, () => { throw new IOException("locked"); }, () => now, ms => now += ms, () => { }, "42|tcad-viewer", 120000));
        Assert.Equal(120000, now);
    }
}
