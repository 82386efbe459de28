/*
 * Checks the Scheduler's two modes: delays counted in game time across frames, and named queues
 * that run one action at a time until it is marked complete.
 */
using System.Collections.Generic;
using Xunit;

public class SchedulerTests : GameTest
{
    [Fact]
    public void DelayedActionRunsOnceItsDelayHasPassedInFrames()
    {
        var calls = new List<string>();
        // This passes only if 21 frame steps reach half a second but 11 don't.
        Scheduler.instance.DelayAction(() => calls.Add("late"), 0.5f);
        Scheduler.instance.DelayAction(() => calls.Add("now"));

        frames(1);
        Assert.Equal(new[] { "now" }, calls);
        frames(10);
        Assert.Equal(new[] { "now" }, calls);
        frames(10);
        Assert.Equal(new[] { "now", "late" }, calls);
    }

    [Fact]
    public void QueuedActionsRunOneAtATime()
    {
        var calls = new List<int>();
        Scheduler.instance.EnqueueAction("q", () => calls.Add(1));
        Scheduler.instance.EnqueueAction("q", () => calls.Add(2));

        frames(3);
        Assert.Equal(new[] { 1 }, calls);
        // The second action on q waits for this completion, not for frames.
        Scheduler.instance.CompletedAction("q");
        frames(1);
        Assert.Equal(new[] { 1, 2 }, calls);
    }
}
