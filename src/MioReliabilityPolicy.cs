/*
 * Holds stateless decision helpers and one small job runner. Decide maps the watchdog's
 * observations to a recovery action, and the other static methods combine the flags they are given
 * into yes/no answers. MioWorkGate runs one background job at a time under a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal enum MioRecoveryAction { Stop, Wait, Launch, Replace }

internal static class MioReliabilityPolicy
{
    /// <summary>
    /// Checks run in this order: Stop if unwanted or a different process; Wait right after a wake;
    /// Wait while running if age is under 60 s or heartbeatAge is between 0 and 60; Stop at 3 or
    /// more attempts; otherwise Replace if running, else Launch. For example, running, age 200,
    /// heartbeatAge 75 and attempts 1 gives Replace.
    /// </summary>
    internal static MioRecoveryAction Decide(bool wanted, bool running, bool sameProcess, double age, double heartbeatAge, bool justWoke, int attempts) {
        if (!wanted || !sameProcess) return MioRecoveryAction.Stop;
        if (justWoke) return MioRecoveryAction.Wait;
        if (running && (age < 60 || heartbeatAge >= 0 && heartbeatAge < 60)) return MioRecoveryAction.Wait;
        if (attempts >= 3) return MioRecoveryAction.Stop;
        return running ? MioRecoveryAction.Replace : MioRecoveryAction.Launch;
    }

    internal static bool InterceptKey(uint scan, bool injected, bool keyEvent, bool modifiers, bool held, bool own, bool practice) {
        // Returns true only for a non-injected key event with scan code 0x29, where either held is
        // set or no modifiers are down, and where own is false or practice is true.
        return scan == 0x29 && !injected && keyEvent && (held || !modifiers) && (!own || practice);
    }

    internal static bool Current(int expected, int actual, string originalAccount, string currentAccount, bool cancelled) {
        return expected == actual && originalAccount == currentAccount && !cancelled;
    }

    internal static bool KeepShortcut(bool previouslyConnected, bool hasToken, bool unauthorized) {
        return previouslyConnected && hasToken && !unauthorized;
    }
}

internal sealed class MioWorkGate<T>
{
    Task<T> pending;
    internal async Task<T> Run(Func<T> work, int timeoutMs, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        // Only one job may be outstanding. While an earlier job is still running, even one whose
        // caller already timed out, a new call fails at once instead of queueing.
        if (pending != null && !pending.IsCompleted) throw new TimeoutException("The editor is still responding. Try again in a moment.");
        Task<T> task = Task.Run(work);
        pending = task;
        // Reading the exception marks a faulted job's exception as observed even when no caller
        // awaits it after a timeout.
        task.ContinueWith(t => { var unused = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        if (await Task.WhenAny(task, Task.Delay(timeoutMs, cancellation)) != task) {
            cancellation.ThrowIfCancellationRequested();
            throw new TimeoutException("The editor took too long to respond. Your text is unchanged.");
        }
        cancellation.ThrowIfCancellationRequested();
        return await task;
    }
}
