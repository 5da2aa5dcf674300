using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class MioLinkTests
{
    static readonly string Code = new string('a', 32) + new string('0', 32);

    [Fact]
    public void IsCodeTakesExactlySixtyFourLowercaseHexCharacters()
    {
        Assert.True(MioLink.IsCode(Code));
        Assert.False(MioLink.IsCode(Code.ToUpperInvariant()));
        Assert.False(MioLink.IsCode(Code.Substring(1)));
        Assert.False(MioLink.IsCode(Code + "\n"));
        Assert.False(MioLink.IsCode(null));
    }

    [Theory]
    [InlineData("open", "open", "")]
    [InlineData("background", "background", "")]
    [InlineData("mio://instruction", "instruction", "")]
    [InlineData("mio://connect?code=" + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000", "connect", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    public void TryParseAcceptsTheFourLaunchActions(string link, string action, string code)
    {
        string parsedAction, parsedCode;
        Assert.True(MioLink.TryParse(link, out parsedAction, out parsedCode));
        Assert.Equal(action, parsedAction);
        Assert.Equal(code, parsedCode);
    }

    [Theory]
    [InlineData("mio://connect?code=%61aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("mio://connect?code= aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("mio://connect?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000&x=1")]
    [InlineData("mio://connect:80?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("mio://connect?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000#top")]
    [InlineData("mio://connect/more?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("mio://someone@connect?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("https://connect?code=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa00000000000000000000000000000000")]
    [InlineData("mio://instruction?x=1")]
    [InlineData("")]
    public void TryParseRefusesEverythingElse(string link)
    {
        string action, code;
        Assert.False(MioLink.TryParse(link, out action, out code));
        Assert.Equal("", action);
    }
}

public class MioPrivateTextTests
{
    [Theory]
    [InlineData("write to ann.lee@example.com today", "ann.lee@example.com")]
    [InlineData("see https://example.org/a?b=1 first", "https://example.org/a?b=1")]
    [InlineData("my password: hunter2 is old", "password: hunter2")]
    [InlineData("the key sk_live_51Habc9XyZ0pQrStUvWx22 leaked", "sk_live_51Habc9XyZ0pQrStUvWx22")]
    [InlineData("call +44 20 7946 0958 now", "+44 20 7946 0958")]
    [InlineData("card 4111 1111 1111 1111 expired", "4111 1111 1111 1111")]
    [InlineData("pay GB29 NWBK 6016 1331 9268 19 soon", "GB29 NWBK 6016 1331 9268 19")]
    [InlineData("we live at 221 Baker Street now", "221 Baker Street")]
    [InlineData("post it to SW1A 1AA please", "SW1A 1AA")]
    public void EachKindOfDetailIsMaskedAndRestored(string text, string detail)
    {
        var shield = new MioPrivateText(text);
        Assert.DoesNotContain(detail, shield.Text);
        Assert.Matches(MioPrivateText.TokenPattern, shield.Text);
        Assert.Equal(text, shield.Restore(shield.Text));
    }

    [Fact]
    public void OrdinaryWordsStayAndPrivateWordsAreMaskedWhateverTheirCase()
    {
        const string sentence = "hey could you send me them notes when you has a moment";
        Assert.Equal(0, new MioPrivateText(sentence).Count);
        var shield = new MioPrivateText(sentence, new[] { "NOTES", " " });
        Assert.Equal(1, shield.Count);
        Assert.DoesNotContain("notes", shield.Text);
        Assert.Equal(sentence, shield.Restore(shield.Text));
    }

    [Fact]
    public void AReplyWithAChangedMissingOrRepeatedLabelIsRefused()
    {
        var shield = new MioPrivateText("mail ann@example.com or bob@example.com");
        string first = shield.Text.Substring(shield.Text.IndexOf("[MIO_", StringComparison.Ordinal), 43);
        string other = first.Replace("_0000]", "_0007]");
        Assert.Throws<InvalidOperationException>(() => shield.Restore(shield.Text.Replace(first, other)));
        Assert.Throws<InvalidOperationException>(() => shield.Restore(shield.Text.Replace(first, "")));
        Assert.Throws<InvalidOperationException>(() => shield.Restore(shield.Text + " " + first));
        Assert.Throws<InvalidOperationException>(() => shield.Restore(shield.Text + " [MIO_"));
        Assert.Throws<InvalidOperationException>(() => new MioPrivateText("not [MIO_ mine"));
    }
}

public class MioCoachPolicyTests
{
    [Fact]
    public void OffNeverShowsAndAlwaysWaitsOnlyTenSeconds()
    {
        var policy = new MioCoachPolicy { Mode = 2 };
        Assert.False(policy.Eligible(1e9, "2026-01-01"));
        policy = new MioCoachPolicy { Mode = 1, Shown = 100, Successes = 100, Day = "2026-01-01", Today = 100, Last = 1000 };
        Assert.False(policy.Eligible(1009, "2026-01-01"));
        Assert.True(policy.Eligible(1010, "2026-01-01"));
    }

    [Fact]
    public void AutomaticKeepsSixHundredSecondsApartAndTwoADay()
    {
        var policy = new MioCoachPolicy();
        Assert.True(policy.Eligible(10000, "2026-01-01"));
        policy.Impression(10000, "2026-01-01");
        Assert.False(policy.Eligible(10599, "2026-01-01"));
        Assert.True(policy.Eligible(10600, "2026-01-01"));
        policy.Impression(10600, "2026-01-01");
        Assert.False(policy.Eligible(20000, "2026-01-01"));
        Assert.True(policy.Eligible(20000, "2026-01-02"));
        policy.Impression(20000, "2026-01-02");
        Assert.Equal(1, policy.Today);
        Assert.Equal(3, policy.Shown);
    }

    [Fact]
    public void AutomaticStopsAfterSixHintsOrThreeSuccesses()
    {
        Assert.False(new MioCoachPolicy { Shown = 6 }.Eligible(1e9, "d"));
        Assert.False(new MioCoachPolicy { Successes = 3 }.Eligible(1e9, "d"));
    }
}

public class MioReliabilityPolicyTests
{
    [Fact]
    public void DecideChecksInItsOrder()
    {
        Assert.Equal(MioRecoveryAction.Stop, MioReliabilityPolicy.Decide(false, false, true, 100, 100, false, 0));
        Assert.Equal(MioRecoveryAction.Stop, MioReliabilityPolicy.Decide(true, true, false, 100, 100, true, 0));
        Assert.Equal(MioRecoveryAction.Wait, MioReliabilityPolicy.Decide(true, false, true, 100, 100, true, 3));
        Assert.Equal(MioRecoveryAction.Wait, MioReliabilityPolicy.Decide(true, true, true, 30, 100, false, 3));
        Assert.Equal(MioRecoveryAction.Wait, MioReliabilityPolicy.Decide(true, true, true, 90, 59, false, 3));
        Assert.Equal(MioRecoveryAction.Stop, MioReliabilityPolicy.Decide(true, true, true, 90, 70, false, 3));
        Assert.Equal(MioRecoveryAction.Replace, MioReliabilityPolicy.Decide(true, true, true, 90, 70, false, 2));
        Assert.Equal(MioRecoveryAction.Replace, MioReliabilityPolicy.Decide(true, true, true, 90, -1, false, 2));
        Assert.Equal(MioRecoveryAction.Launch, MioReliabilityPolicy.Decide(true, false, true, 10, 0, false, 2));
    }

    [Fact]
    public void InterceptKeyTakesOnlyARealBacktick()
    {
        Assert.True(MioReliabilityPolicy.InterceptKey(0x29, false, true, false, false, false, false));
        Assert.False(MioReliabilityPolicy.InterceptKey(0x28, false, true, false, false, false, false));
        Assert.False(MioReliabilityPolicy.InterceptKey(0x29, true, true, false, false, false, false));
        Assert.False(MioReliabilityPolicy.InterceptKey(0x29, false, false, false, false, false, false));
        Assert.False(MioReliabilityPolicy.InterceptKey(0x29, false, true, true, false, false, false));
        Assert.True(MioReliabilityPolicy.InterceptKey(0x29, false, true, true, true, false, false));
        Assert.False(MioReliabilityPolicy.InterceptKey(0x29, false, true, false, false, true, false));
        Assert.True(MioReliabilityPolicy.InterceptKey(0x29, false, true, false, false, true, true));
    }

    [Fact]
    public void CurrentAndKeepShortcutNeedEveryCondition()
    {
        Assert.True(MioReliabilityPolicy.Current(2, 2, "a", "a", false));
        Assert.False(MioReliabilityPolicy.Current(1, 2, "a", "a", false));
        Assert.False(MioReliabilityPolicy.Current(2, 2, "a", "b", false));
        Assert.False(MioReliabilityPolicy.Current(2, 2, "a", "a", true));
        Assert.True(MioReliabilityPolicy.KeepShortcut(true, true, false));
        Assert.False(MioReliabilityPolicy.KeepShortcut(false, true, false));
        Assert.False(MioReliabilityPolicy.KeepShortcut(true, false, false));
        Assert.False(MioReliabilityPolicy.KeepShortcut(true, true, true));
    }
}

public class MioWorkGateTests
{
    [Fact]
    public async Task ATimedOutJobKeepsBlockingUntilItEnds()
    {
        var gate = new MioWorkGate<int>();
        var release = new ManualResetEventSlim();
        var error = await Assert.ThrowsAsync<TimeoutException>(() => gate.Run(() => { release.Wait(); return 1; }, 50, CancellationToken.None));
        Assert.Contains("took too long", error.Message);
        error = await Assert.ThrowsAsync<TimeoutException>(() => gate.Run(() => 2, 1000, CancellationToken.None));
        Assert.Contains("still responding", error.Message);
        release.Set();
        Thread.Sleep(100);
        Assert.Equal(3, await gate.Run(() => 3, 1000, CancellationToken.None));
    }

    [Fact]
    public async Task ACancellationWinsOverAFinishedResult()
    {
        var gate = new MioWorkGate<int>();
        var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.Run(() => { cancellation.Cancel(); return 1; }, 1000, cancellation.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.Run(() => 1, 1000, cancellation.Token));
    }
}

public class MioRecoveryTests
{
    [Fact]
    public void TryArgumentsTakesExactlyTheWatchArguments()
    {
        int pid, attempts;
        long start;
        string session;
        string id = Guid.NewGuid().ToString("N");
        Assert.True(MioRecovery.TryArguments(new[] { "--watch", "12", "345", id.ToUpperInvariant(), "3" }, out pid, out start, out session, out attempts));
        Assert.Equal(12, pid);
        Assert.Equal(345L, start);
        Assert.Equal(id, session);
        Assert.Equal(3, attempts);
        foreach (var bad in new[] {
            new[] { "--watch", "12", "345", id },
            new[] { "--watch", "0", "345", id, "1" },
            new[] { "--watch", "12", "0", id, "1" },
            new[] { "--watch", "12", "345", "../x", "1" },
            new[] { "--watch", "12", "345", id, "4" },
            new[] { "--watch", "12", "345", id, "-1" } })
            Assert.False(MioRecovery.TryArguments(bad, out pid, out start, out session, out attempts));
    }
}

public class MioRemovalTests
{
    [Fact]
    public void DeleteOwnedTreeRemovesALinkWithoutEnteringIt()
    {
        string root = Path.Combine(Path.GetTempPath(), "mio-tree-" + Guid.NewGuid().ToString("N"));
        string outside = root + "-outside", tree = Path.Combine(root, "Mio");
        Directory.CreateDirectory(Path.Combine(tree, "Runtime"));
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "mine");
        File.WriteAllText(Path.Combine(tree, "Runtime", "x.heartbeat"), "run:1");
        File.WriteAllText(Path.Combine(tree, "session.dat"), "x");
        File.SetAttributes(Path.Combine(tree, "session.dat"), FileAttributes.ReadOnly);
        Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(tree, "linked") + "\"").WaitForExit();
        try
        {
            MioRemoval.DeleteOwnedTree(tree);
            Assert.False(Directory.Exists(tree));
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        }
        finally { Directory.Delete(root, true); Directory.Delete(outside, true); }
    }
}
