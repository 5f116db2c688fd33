using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Xunit;

public class WorkUnitProcessorTests
{
    /// <summary>
    /// These are shared by the helpers, so a test that blocks twice must reset both events.
    /// </summary>
    private readonly BlockingCollection<string> _ran = new BlockingCollection<string>();
    private readonly ManualResetEventSlim _started = new ManualResetEventSlim();
    private readonly ManualResetEventSlim _release = new ManualResetEventSlim();

    private sealed class WorkUnit : IWorkUnit
    {
        private readonly Func<bool> _work;
        public WorkUnit(Func<bool> work) => _work = work;
        public bool PerformProcessing() => _work();
    }

    /// <summary>
    /// A capacity of 0 means the waiting queue has no bound.
    /// </summary>
    private WorkUnitProcessor Processor(uint capacity) =>
        new WorkUnitProcessor(new ConsoleAgent(".").CreateLogger("TEST", GetType()), "Test", capacity);

    private IWorkUnit Record(string name) => new WorkUnit(() => { _ran.Add(name); return true; });

    // Holds the worker busy until released, so that the next units wait in the queue.
    private void Block(WorkUnitProcessor processor)
    {
        processor.AddWorkUnitToQueue(new WorkUnit(() => { _started.Set(); _release.Wait(); return true; }));
        // This waits until the worker has taken the blocking unit, so later units wait in the
        // queue and count against capacity.
        Assert.True(_started.Wait(10000));
    }

    private List<string> RanUntil(string last)
    {
        var names = new List<string>();
        string name;
        do
        {
            // Names come in run order; any gap over 10 seconds fails the test.
            Assert.True(_ran.TryTake(out name, 10000), $"{last} did not run");
            names.Add(name);
        } while (name != last);
        return names;
    }

    [Fact]
    public void RunsInOrderAndGoesOnAfterAThrowingWorkUnit()
    {
        using var processor = Processor(0);
        processor.AddWorkUnitToQueue(Record("first"));
        // The exception must not stop the worker, so "second" still runs.
        processor.AddWorkUnitToQueue(new WorkUnit(() => throw new InvalidOperationException("boom")));
        processor.AddWorkUnitToQueue(Record("second"));
        Assert.Equal(new[] { "first", "second" }, RanUntil("second"));
    }

    [Fact]
    public void CapacityBoundsTheWaitingQueueAndZeroIsNoBound()
    {
        using var bounded = Processor(1);
        Block(bounded);
        bounded.AddWorkUnitToQueue(Record("waiting"));
        // With the worker busy and one slot taken, this unit is refused. If it had run, it would
        // show up before "last".
        bounded.AddWorkUnitToQueue(Record("refused"));
        _release.Set();
        Assert.Equal(new[] { "waiting" }, RanUntil("waiting"));
        bounded.AddWorkUnitToQueue(Record("last"));
        Assert.Equal(new[] { "last" }, RanUntil("last"));

        // Both events are reset so Block waits for the new processor's own worker.
        _started.Reset();
        _release.Reset();
        using var unbounded = Processor(0);
        Block(unbounded);
        // 200 units would exceed any small bound, so all of them running in order shows that 0
        // sets no limit.
        var names = Enumerable.Range(0, 200).Select(i => i.ToString()).ToList();
        names.ForEach(name => unbounded.AddWorkUnitToQueue(Record(name)));
        _release.Set();
        Assert.Equal(names, RanUntil("199"));
    }

    [Fact]
    public void ClearQueueDropsTheWaitingWorkUnits()
    {
        using var processor = Processor(0);
        Block(processor);
        processor.AddWorkUnitToQueue(Record("dropped"));
        // Only waiting units are cleared; the blocking unit already running is not affected.
        processor.ClearQueue();
        _release.Set();
        processor.AddWorkUnitToQueue(Record("after"));
        // "dropped" would come before "after" if clearing had not removed it.
        Assert.Equal(new[] { "after" }, RanUntil("after"));
    }
}
