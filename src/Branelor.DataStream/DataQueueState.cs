using System;

namespace Branelor.DataStream
{
    /// States raised by a DataQueue
    public enum enDataQueueState
    {
        /// <summary>
        /// Raised once, after the last item was handed on.
        /// </summary>
        Closing
    }

    /// Event data of DataQueue.EvtState
    public class DataQueueState : EventArgs
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public enDataQueueState State { get; private set; }

        /// Constructor
        public DataQueueState(enDataQueueState state)
        {
            State = state;
        }
    }
}
