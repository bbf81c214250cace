/*
 * Lets async callers wait for a signal: each Set releases one queued waiter in FIFO order. With no
 * waiter queued, Set leaves a single stored signal that the next WaitAsync consumes. Repeated Sets
 * do not add further signals. The queue and the flag are both guarded by locking the queue.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace taldalio.services;
public class AsyncAutoResetEvent
{
    private readonly static Task s_completed = Task.FromResult(true);
    private readonly Queue<TaskCompletionSource<bool>> m_waits = new Queue<TaskCompletionSource<bool>>();
    private bool m_signaled;

    public Task WaitAsync()
    {
        lock (m_waits)
        {
            if (m_signaled)
            {
                m_signaled = false;
                return s_completed;
            }
            else
            {
                var tcs = new TaskCompletionSource<bool>();
                m_waits.Enqueue(tcs);
                return tcs.Task;
            }
        }
    }

    public void Set()
    {
        TaskCompletionSource<bool> toRelease = null;
        lock (m_waits)
        {
            if (m_waits.Count > 0)
            {
                toRelease = m_waits.Dequeue();
            }
            else if (!m_signaled)
            {
                m_signaled = true;
            }
        }
        // Completing outside the lock keeps continuations that run inline on SetResult from
        // executing while the lock is held.
        if (toRelease != null)
        {
            toRelease.SetResult(true);
        }
    }
}
