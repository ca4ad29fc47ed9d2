/*
 * Queues typed work on the thread pool, casting the state back for the callback.
 */
using System.Threading;

namespace olbu
{
	public static class ThreadPoolHelper
	{
		public static bool QueueUserWorkItem<T>(T state, WaitCallback<T> callback)
		{
			// Returns the pool's answer on whether the item was queued.
			return ThreadPool.QueueUserWorkItem(s => callback((T)s), state);
		}
	}
	public delegate void WaitCallback<T>(T state);
}
