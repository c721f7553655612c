using System;
using System.Collections.Generic;
using System.Threading;

namespace sbPopper
{
	/// <summary>
	/// Thread-safe queue. Dequeue blocks until an item arrives or Term ends the queue, and then
	/// returns null.
	/// </summary>
	class mtQueue<T>
	{
		// DATA
		public volatile bool mShutdown = false;
		private Queue<T> mQueue = new Queue<T>();

		public int Count
		{
			get { lock (mQueue) { return mQueue.Count; } }
		}

		public void Enqueue(T item)
		{
			lock (mQueue)
			{
				mQueue.Enqueue(item);
				Monitor.Pulse(mQueue);
			}
		}

		public T Dequeue()
		{
			lock (mQueue)
			{
				while ((mQueue.Count == 0) && !mShutdown)
				{
					Monitor.Wait(mQueue);
				}
				return mShutdown ? default(T) : mQueue.Dequeue();
			}
		}

		/// <summary>
		/// Ends the queue and wakes every waiting Dequeue.
		/// </summary>
		public void Term()
		{
			lock (mQueue)
			{
				mShutdown = true;
				Monitor.PulseAll(mQueue);
			}
		}
	}
}
