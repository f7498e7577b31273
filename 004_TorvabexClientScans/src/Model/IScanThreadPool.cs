/*
 * Defines failure policies, worker states and a generic contract for queuing scan tasks on pooled
 * threads.
 */
using System;

namespace Torvabex.Client.Scans.Model
{
    public enum eActionFailureBehavior
    {
        LogAndContinue,
        FailAndAnnounce,
        PauseAndAnnounce

    }

    /// <summary>
    /// NotStarted is zero, so HasFlag(NotStarted) is always true; Running|Paused gives 3.
    /// </summary>
    [Flags]
    public enum eWorkerState
    {
        NotStarted=0,
        Running=1,
        Paused=2
    }

    public interface IScanThreadPool<T>
    {
        void NotifyWorkAvailable();
        bool Start();
        void AddTask(T worker);
        void ShutdownAllTaskThreads();
    }
}
