using System.Collections.Generic;

#if UNITY_STANDALONE || UNITY_EDITOR
using UnityEngine;
#endif

/// <summary>
/// A JobToken is used to synchronize between the game thread, the handler(thread),
/// and the completion process. This is accomplished via boolean flags on it. When cancelling,
/// of a Job, one should specify a reason for the job being cancelled.
/// </summary>
public class JobToken
{
    private static Stack<JobToken> jobTokenPool = new Stack<JobToken>();

    private JobToken()
    {
        locker = new object();
        Reset();
    }

    /// <summary>
    /// This will get a (probably cached) reference of a job token.
    /// </summary>
    /// <returns>A reference to a usable JobToken object.</returns>
    public static JobToken GetJobToken()
    {
        if (jobTokenPool.Count > 0)
        {
            JobToken retObj = jobTokenPool.Pop();
            retObj.Reset();
            return retObj;
        }
        else
        {
            return new JobToken();
        }
    }

    /// <summary>
    /// Once a JobToken is returned to the pool via
    /// a call to this method, one should not use the JobToken again.
    /// </summary>
    public void ReturnToPool()
    {
        jobTokenPool.Push(this);
    }

#region properties
    private object locker;
    private bool isCancelled;
    public bool IsComplete
    {
        get { lock (locker) { return isComplete; } }
    }
    public bool IsCancelled
    {
        get { lock (locker) { return isCancelled; } }
    }

    private string cancellationReason;
    public string CancellationReason
    {
        get { lock (locker) { return cancellationReason; } }
    }
    #endregion

#region methods
    private bool isComplete;
    public void SetComplete()
    {
        lock (locker)
        {
            isComplete = true;
        }
    }

    public void Cancel(string reason = null)
    {
        lock (locker)
        {
            isCancelled = true;
            cancellationReason = reason;
        }
    }

    public void Reset()
    {
        lock (locker)
        {
            isComplete = false;
            isCancelled = false;
            cancellationReason = null;
        }
    }
    #endregion
}
