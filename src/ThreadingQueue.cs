using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A thread-safe queue, not unlike BlockingQueue<T>, except that it blocks when a thread tries to dequeue while the queue is empty.
/// </summary>
/// <typeparam name="T"></typeparam>
public class ThreadingQueue<T> : IEnumerable<T> {
	
	
	readonly Queue<T> queue = new Queue<T>();
    bool closing = false;

	public int Count => queue.Count;


	public void Close() {
        lock (queue) {
			closing = true;
			Monitor.PulseAll(queue);
        }
    }

	public void Clear() {
		lock (queue) {
			queue.Clear();
		}
	}

	public void Enqueue(T item) {
        lock (queue) {
			queue.Enqueue(item);
            // Consumers wait only while the queue is empty, so only the change from empty to one
            // item needs to wake them.
            if (queue.Count == 1) {
                Monitor.PulseAll(queue);
            }
        }
    }

	public bool TryDequeue(out T value) {
        lock (queue) {
            // The count is checked again after each wake because another consumer may have taken
            // the item first. Items still queued are handed out after Close, and false comes only
            // once the queue is both closed and empty.
            while (queue.Count == 0) {
                if (closing) {
					value = default(T);
					return false;
				}
                Monitor.Wait(queue);
            }
            value = queue.Dequeue();
			return true;
        }
    }

	public bool TryDequeueNow(out T value) {
		lock(queue) {
			// This never blocks. Unlike TryDequeue, it returns false as soon as the queue is
			// closed, even if items remain.
			if(closing == false && queue.Count > 0) {
				value = queue.Dequeue();
				return true;
			} else {
				value = default(T);
				return false;
			}
		}
	}

	// Enumerates a copy taken under the lock, so other threads may go on using the queue.
	public IEnumerator<T> GetEnumerator() {
		lock (queue) {
			return new List<T>(queue).GetEnumerator();
		}
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return GetEnumerator();
	}
}
