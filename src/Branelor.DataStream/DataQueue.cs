using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Branelor.DataStream
{
    /// Queue that hands every added item, in the order added, to EvtData on one background worker
    public class DataQueue<T>
    {
        /// <summary>
        /// Unbounded, so Add never blocks; the default backing is FIFO, which keeps items in order.
        /// </summary>
        private readonly BlockingCollection<T> items = new BlockingCollection<T>();
        private Thread worker;
        private ExceptionDispatchInfo workerException;

        /// Raised on the worker for every added item
        public event EventHandler<T> EvtData;
        /// Raised on the worker when the queue changes its state
        public event EventHandler<DataQueueState> EvtState;

        /// Starts the background worker
        public void Start()
        {
            // A background thread does not keep the process alive if Finish is never called.
            worker = new Thread(Run) { IsBackground = true };
            worker.Start();
        }

        /// Queues the item and returns at once
        public void Add(T item)
        {
            items.Add(item);
        }

        /// No more items come: waits until every queued item is handed on and Closing is raised.
        /// Throws again the exception that ended the worker, if any.
        public void Finish()
        {
            items.CompleteAdding();
            worker?.Join();
            // Throws on the caller's thread, keeping the worker's stack trace.
            workerException?.Throw();
        }

        private void Run()
        {
            try
            {
                // Blocks while the queue is empty and ends only once CompleteAdding was called and
                // every item is taken.
                foreach (T item in items.GetConsumingEnumerable())
                {
                    EvtData?.Invoke(this, item);
                }
                EvtState?.Invoke(this, new DataQueueState(enDataQueueState.Closing));
            }
            catch (Exception exc)
            {
                // A throwing handler ends the worker: later items are not handed on and Closing is
                // not raised.
                workerException = ExceptionDispatchInfo.Capture(exc);
            }
        }
    }
}
