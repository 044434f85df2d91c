using System.Diagnostics;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Tests.Common;

public class ThreadingTests
{
    [Fact]
    public async Task ThreadDispatcher_runs_posted_work_in_order_on_its_own_thread()
    {
        using var dispatcher = new ThreadDispatcher();
        var ran = new List<(int Item, int Thread)>();

        var posts = Enumerable.Range(0, 20).Select(i => dispatcher.Post(() => ran.Add((i, Environment.CurrentManagedThreadId)))).ToList();
        await Task.WhenAll(posts);

        Assert.Equal(Enumerable.Range(0, 20), ran.Select(r => r.Item));
        Assert.All(ran, r => Assert.Equal(dispatcher.ThreadId, r.Thread));
        Assert.NotEqual(Environment.CurrentManagedThreadId, dispatcher.ThreadId);
        Assert.Equal(42, await dispatcher.Post(() => 42));
        Assert.Throws<InvalidOperationException>(dispatcher.VerifyThread);
        await dispatcher.Post(dispatcher.VerifyThread);
    }

    [Fact]
    public async Task ThreadDispatcher_awaits_an_async_lambda_resumes_it_on_its_thread_and_survives_a_failure()
    {
        using var dispatcher = new ThreadDispatcher();
        var resumedOn = 0;

        await dispatcher.Post(async () =>
        {
            await Task.Delay(50);
            resumedOn = Environment.CurrentManagedThreadId;
        });
        await Assert.ThrowsAsync<FormatException>(() => dispatcher.Post(() => throw new FormatException()));

        Assert.Equal(dispatcher.ThreadId, resumedOn);
        Assert.Equal("after", await dispatcher.Post(() => "after"));
    }

    [Fact]
    public async Task ThreadDispatcher_finishes_queued_work_when_disposed_then_refuses_more()
    {
        var dispatcher = new ThreadDispatcher();
        var finished = false;
        var queued = dispatcher.Post(() => { Thread.Sleep(50); finished = true; });

        dispatcher.Dispose();

        Assert.True(finished);
        await queued;
        await Assert.ThrowsAsync<ObjectDisposedException>(() => dispatcher.Post(() => { }));
    }

    [Fact]
    public async Task DispatchTimer_ticks_only_while_started()
    {
        var ticks = 0;
        object? sender = null;
        using var timer = new DispatchTimer(TimeSpan.FromMilliseconds(20), (s, _) => { sender = s; Interlocked.Increment(ref ticks); }, autoStart: false);

        await Task.Delay(100);
        Assert.Equal(0, ticks);
        timer.Start();
        await WaitUntil(() => ticks >= 2);
        timer.Stop();
        await Task.Delay(50);
        var afterStop = ticks;
        await Task.Delay(150);

        Assert.Equal(afterStop, ticks);
        Assert.Same(timer, sender);
        Assert.False(timer.IsEnabled);
    }

    [Fact]
    public async Task Debouncer_runs_a_burst_once_a_delay_after_its_last_call_and_nothing_once_disposed()
    {
        var clock = Stopwatch.StartNew();
        var runs = new List<TimeSpan>();
        var delay = TimeSpan.FromMilliseconds(200);
        var debouncer = new Debouncer(delay, () => { lock (runs) runs.Add(clock.Elapsed); });

        var lastCall = TimeSpan.Zero;
        for (var i = 0; i < 5; i++, Thread.Sleep(20))
        {
            lastCall = clock.Elapsed;
            debouncer.Invoke();
        }
        await WaitUntil(() => runs.Count > 0);
        await Task.Delay(300);
        debouncer.Invoke();
        debouncer.Dispose();
        await Task.Delay(300);

        var run = Assert.Single(runs);
        // a timer may fire a millisecond or so early; a run timed from the first call would come 80 ms earlier still
        Assert.True(run >= lastCall + delay - TimeSpan.FromMilliseconds(20), $"ran at {run}, last call at {lastCall}");
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            Assert.True(waited < 5000, "timed out");
            await Task.Delay(10);
        }
    }
}
