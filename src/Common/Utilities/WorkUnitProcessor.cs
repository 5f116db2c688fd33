using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    /// <summary>
    /// Runs queued work units one at a time, in order, on one background worker. A capacity of 0
    /// leaves the waiting queue unbounded.
    /// </summary>
    public sealed class WorkUnitProcessor : IWorkUnitProcessor
    {
        private readonly ILog _log;
        private readonly string _name;
        private readonly uint _capacity;
        private readonly Queue<IWorkUnit> _queue = new Queue<IWorkUnit>();
        private bool _disposed;

        public WorkUnitProcessor(ILog log, string name, uint capacity)
        {
            _log = log;
            _name = name;
            _capacity = capacity;
            new Thread(ProcessQueue) { IsBackground = true, Name = name }.Start();
        }

        public void AddWorkUnitToQueue(IWorkUnit workUnit)
        {
            lock (_queue)
            {
                if (_disposed || (_capacity != 0 && _queue.Count >= _capacity))
                {
                    _log.Warning($"[{_name}] {nameof(AddWorkUnitToQueue)} - Queue is full or stopped; {workUnit.GetType().Name} refused.");
                    return;
                }
                _queue.Enqueue(workUnit);
                Monitor.Pulse(_queue);
            }
        }

        public void ClearQueue()
        {
            lock (_queue)
            {
                _queue.Clear();
            }
        }

        public void Dispose()
        {
            lock (_queue)
            {
                _disposed = true;
                _queue.Clear();
                Monitor.Pulse(_queue);
            }
        }

        private void ProcessQueue()
        {
            while (true)
            {
                IWorkUnit workUnit;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_disposed)
                    {
                        Monitor.Wait(_queue);
                    }
                    if (_disposed)
                    {
                        return;
                    }
                    workUnit = _queue.Dequeue();
                }

                try
                {
                    if (!workUnit.PerformProcessing())
                    {
                        _log.Warning($"[{_name}] {workUnit.GetType().Name} did not succeed.");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[{_name}] {workUnit.GetType().Name} failed: {ex.Message}");
                    _log.Trace(ex);
                }
            }
        }
    }
}
