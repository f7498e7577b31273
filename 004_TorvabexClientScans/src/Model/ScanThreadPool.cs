using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// Defines an "action", with additional policy on how to handle the action.
    /// For example, the number of times to retry.
    /// </summary>
    public class ActionWorkItem
    {
        /// <summary>
        /// Shared placeholder item. Its ActionItem is null, so running it would throw a
        /// NullReferenceException.
        /// </summary>
        public static ActionWorkItem Empty { get; } = new ActionWorkItem("EmptyAction", eActionFailureBehavior.LogAndContinue, null);
        /// <summary>
        /// Mutable flag that callers use to mark an item as already handled. The pool in this file
        /// never reads it.
        /// </summary>
        public bool NeedsProcessing { get; set; } = true;

        public eActionFailureBehavior FailureBehavior { get; }

        // The action to execute
        public Action ActionItem { get; }
        public string Name { get; }

        /// <summary>
        /// A timeout of 0 is the default. The pool in this file never applies it.
        /// </summary>
        public int Timeout { get; }

        public ActionWorkItem( string name, eActionFailureBehavior failureBehavior, Action actionItem, int timeout = 0 )
        {
            Name = name;
            FailureBehavior = failureBehavior;
            ActionItem = actionItem;
            Timeout = timeout;
        }
    }

    /// <summary>
    /// A thread pool that is specifically optimized for scans. Keeps the requested number of threads in the
    /// pool, reused after each job.
    /// </summary>
    public class ScanThreadPool : IScanThreadPool<ActionWorkItem>
    {
        /// <summary>
        /// Worker threads wait on this monitor, and both AddTask and shutdown pulse it.
        /// </summary>
        private readonly object _lockObject = new object();

        private int _requestedThreadCount;
        private int _running;
        protected List<Thread> _threads = new List<Thread>();
        protected string _name;

        private readonly ConcurrentQueue<ActionWorkItem> _taskQueue = new ConcurrentQueue<ActionWorkItem>();

        /// <summary>
        /// The threads start immediately, so the pool is already running when the constructor
        /// returns.
        /// </summary>
        public ScanThreadPool( string name, int numThreads )
        {
            _name = name;
            _requestedThreadCount = numThreads;

            Start();
        }

        /// <summary>
        /// Wakes one waiting worker. A pulse sent while no worker is waiting is lost; workers
        /// recheck the queue count before each wait.
        /// </summary>
        public void NotifyWorkAvailable()
        {
            lock( _lockObject )
            {
                Monitor.Pulse( _lockObject );
            }
        }

        /// <summary>
        /// Reports whether the pool currently holds any threads. The count drops to zero only after
        /// ShutdownAllTaskThreads.
        /// </summary>
        public bool PoolStatus()
        {
            lock( _threads )
            {
                if( _threads.Count == 0 )
                    return false;
            }

            return true;
        }

        // The pool must be started before accepting threads.
        public bool Start()
        {
            try
            {
                // The CompareExchange lets only the first caller create threads; any later call
                // returns true without adding any.
                if( Interlocked.CompareExchange( ref _running, 1, 0 ) == 0 )
                {
                    // Create the requested number of threads and start them running
                    for( int i = 0; i < _requestedThreadCount; i++ )
                    {
                        _threads.Add( new Thread( ProcessTasks ) );
                        _threads[i].IsBackground = true;
                        _threads[i].Start();
                    }
                }
                return true;
            }
            catch( Exception ex )
            {
                return false;
            }
        }

        /// <summary>
        /// Adding a task wakes only one worker, so tasks added in a burst are handled by however
        /// many workers are already awake.
        /// </summary>
        public void AddTask( ActionWorkItem task )
        {
            _taskQueue.Enqueue( task );
            NotifyWorkAvailable();
        }

        /// <summary>
        /// Runs the tasks one after another on the calling thread. The first exception stops the
        /// loop and reaches the caller, and the remaining tasks never run.
        /// </summary>
        public void RunSequentialTasks( List<ActionWorkItem> Tasks )
        {
            try
            {
                foreach( ActionWorkItem taskItem in Tasks )
                {
                    taskItem.ActionItem();
                }
            }
            catch( Exception ex )
            {
                throw;
            }
        }

        public void ShutdownAllTaskThreads()
        {
            // Moves the state from 1 to 0. PulseAll then wakes every waiting worker so it can see
            // the new state and exit.
            Interlocked.CompareExchange( ref _running, 0, 1 );
            lock( _lockObject )
            {
                Monitor.PulseAll( _lockObject );
            }

            // Join blocks until each worker finishes the action it is running. Any tasks left in
            // the queue are then thrown away.
            foreach( Thread thread in _threads )
            {
                thread.Join();
            }

            _threads.Clear();
            _taskQueue.Clear();
        }

        private void ProcessTasks()
        {
            try
            {
                // A worker exits once _running is 0. An exception from an action is caught so the
                // worker keeps serving the queue.
                while( _running == 1 )
                {
                    // Wait for a task to become available
                    lock( _lockObject )
                    {
                        while( _taskQueue.Count == 0 )
                        {
                            if( _running == 0 )
                                return;

                            Monitor.Wait( _lockObject );
                        }
                    }

                    ActionWorkItem currentAction;

                    // Another worker may take the item first, so TryDequeue can fail; the loop
                    // then just goes around again.
                    if( _taskQueue.TryDequeue( out currentAction ) )
                    {
                        try
                        {
                            currentAction.ActionItem();
                        }
                        catch( Exception ex )
                        {
                        }
                    }
                }
            }
            catch( Exception ex )
            {
            }
        }
    }
}
