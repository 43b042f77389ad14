/*
 * Holds work for background delivery: TimedBatchQueue collects items under a lock on its list, and
 * a worker thread hands them to a callback as one batch. Enqueue and Stop wake the worker through
 * Monitor.Pulse on that same list, and the callback runs outside the lock so enqueuing isn't
 * blocked while a batch is handled. Start must run before Stop, which joins the worker.
 * ReceiveParameters pairs an id with a body as a data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

namespace WCFCommunications.Interface.Biz_Entities.Queue
{
    [DataContract]
    public class ReceiveParameters<T>
    {
        public ReceiveParameters(string id, T body)
        {
            Id = id;
            Body = body;
        }

        [DataMember] public string Id { get; private set; }
        [DataMember] public T Body { get; private set; }
    }

    public interface IAsyncBatchQueue<T>
    {
        void Start();
        void Stop();
        void Enqueue(T item);
    }

    /// <summary>
    /// Hands queued items on, on its own thread, as soon as batchSize of them are queued or the
    /// interval has passed with at least one queued. Stop hands on what is left.
    /// </summary>
    public class TimedBatchQueue<T> : IAsyncBatchQueue<T>
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly int _batchSize;
        private readonly Action<IEnumerable<T>> _onBatchReady;
        private readonly List<T> _items = new List<T>();
        private Thread _worker;
        /// <summary>
        /// Set before the worker starts, then cleared under the lock by Stop.
        /// </summary>
        private bool _running;

        public TimedBatchQueue(string name, TimeSpan interval, int batchSize, Action<IEnumerable<T>> onBatchReady)
        {
            _name = name;
            _interval = interval;
            _batchSize = batchSize;
            _onBatchReady = onBatchReady;
        }

        public void Start()
        {
            _running = true;
            _worker = new Thread(Run) { IsBackground = true, Name = _name };
            _worker.Start();
        }

        public void Stop()
        {
            lock (_items)
            {
                _running = false;
                Monitor.Pulse(_items);
            }
            _worker.Join();
        }

        public void Enqueue(T item)
        {
            lock (_items)
            {
                _items.Add(item);
                // Wakes the worker early only when the batch is full; otherwise it waits for its
                // deadline.
                if (IsFull)
                {
                    Monitor.Pulse(_items);
                }
            }
        }

        private bool IsFull
        {
            // A batch size of 0 or less never counts as full, so only the interval or Stop hands
            // items on.
            get { return _batchSize > 0 && _items.Count >= _batchSize; }
        }

        private void Run()
        {
            bool running = true;
            while (running)
            {
                List<T> batch;
                lock (_items)
                {
                    // The deadline is counted from when the worker starts waiting: with a 5 s
                    // interval and batch size 3, three quick items go at once, while a lone item
                    // waits until the deadline.
                    DateTime due = DateTime.UtcNow + _interval;
                    while (_running && !IsFull && (_items.Count == 0 || DateTime.UtcNow < due))
                    {
                        // With nothing queued the deadline keeps moving forward, so a first item
                        // waits at most one interval from the last reset.
                        if (_items.Count == 0 && DateTime.UtcNow >= due)
                        {
                            due = DateTime.UtcNow + _interval;
                        }
                        Monitor.Wait(_items, due - DateTime.UtcNow);
                    }
                    // After Stop the loop takes what is left, hands it on and ends, so Join in
                    // Stop returns only after that last callback.
                    running = _running;
                    batch = new List<T>(_items);
                    _items.Clear();
                }

                // Empty batches are skipped, so the callback never sees zero items.
                if (batch.Count > 0)
                {
                    _onBatchReady(batch);
                }
            }
        }
    }
}
