using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
// Generic Producer Consumer Queue
//
// The idea here is simple, when a device is waiting on a communications function
// it blocks the UI thread. We want to do everything we can to continue to use
// the UI thread. So rather than run a command, we queue it, and return immediately
// creating an asynchronous response. In general, all Send() functions should be
// queued. So if you've got Joins, TimeInList, Control Subscriptions, etc., they
// should also try to be queued.
//
// The C# framework has its own concurrent classes, which are considered to be the
// state of the art. So we use those.
namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable {
		// construction
		public PCQueue(string name, System.Threading.ThreadPriority threadPriority = System.Threading.ThreadPriority.Normal, int maxQueueDepth = 100) {
			Name = name;
			Tasks = new System.Collections.Concurrent.BlockingCollection<T>(maxQueueDepth);
			NewThread = new System.Threading.Thread(Dequeue) { IsBackground= true, Priority= threadPriority };
			NewThread.Start();
		}

		/// <summary>
		/// Read on the worker thread for each item; when it is null the item is still taken and
		/// then discarded.
		/// </summary>
		public Action<T> onDequeued;

		// Private Members 
		private string Name { get; set; }
		private System.Threading.Thread NewThread { get; set; }
		private System.Collections.Concurrent.BlockingCollection<T> Tasks{ get; set; }

		public Action<string> onConsole;
		public Action<string,Exception> onException;

		// PUBLIC FUNCTIONS
		// Stop accepting tasks and wait for the worker to finish
		public void Stop() {
			try {
				if( Tasks.IsAddingCompleted) return;
				Tasks.CompleteAdding();
				// A join from the worker thread itself, such as Stop called inside onDequeued,
				// would only wait on itself, so it is skipped. Otherwise the wait is capped at one
				// second.
				if(System.Threading.Thread.CurrentThread != NewThread)
					NewThread?.Join(1000);
			} catch(System.Exception) {}
		}

        public void Clear() {
            try {
                T discard;
                // Removes only items the worker has not taken yet; an item already being processed
                // runs to the end.
                while(Tasks.TryTake(out discard, 0)) {}
            } catch (System.Exception ex) {
                onException?.Invoke($"PCQueue<{Name}>:Error discarding queue.",ex);
            }
        }		

		// Add jobs to the work queue
		public void Enqueue(T item) {
			try {
                onConsole?.Invoke($"PCQueue<{Name}> Adding to Queue {item}");
                // Blocks the caller while maxQueueDepth items are waiting. After Stop this throws
                // InvalidOperationException, which is dropped without a report.
                Tasks.Add(item);
            } catch (System.InvalidOperationException) { // we've stopped
			} catch (Exception ex) {
                onException?.Invoke($"PCQueue<{Name}>:Error adding to queue.",ex);
			}
		}

		public bool TryEnqueue(T item) {
			try {
                // Never waits: returns false when the queue is full or adding has completed.
                if(!Tasks.TryAdd(item,0)) return false;
                onConsole?.Invoke($"PCQueue<{Name}> Adding to Queue {item}");
                return true;
			} catch (System.InvalidOperationException) { // we've stopped
				return false;
			} catch (Exception ex) {
                onException?.Invoke($"PCQueue<{Name}>:Error trying to add to queue.",ex);
				return false;
			}
		}
		void Dequeue() {
			onConsole?.Invoke($"PCQueue<{Name}> Started");
            try {
                // Tasks.GetConsumingEnumerable() blocks until tasks are available.
                // When tasks are available, the loop executes with each element being handled as  item.
                foreach (var item in Tasks.GetConsumingEnumerable()) {
                    try {
                        // run the job
                        onDequeued?.Invoke(item);
                    } catch (Exception ex) {
						onException?.Invoke($"PCQueue<{Name}> Exception processing item.",ex);
                    }
                }
            } catch(System.ObjectDisposedException) { // we got dumped
            } catch (Exception ex) {
				onException?.Invoke($"PCQueue<{Name}> Exited with exception,",ex);
            }
			onConsole?.Invoke($"PCQueue<{Name}> Exited");
        }

        public void Dispose() {
            try {
                Stop();
                Tasks.Dispose();
            } catch (System.Exception) {
            }
        }
    }
}
