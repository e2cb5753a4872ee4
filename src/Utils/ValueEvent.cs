/*
 * Passes values from producers to a waiting consumer through a blocking queue; Wait gives up after
 * its timeout in milliseconds.
 */
using System;
using System.Collections.Concurrent;

namespace MelveNix.src.Utils
{
	public class ValueEvent<T> : IDisposable
	{
		public BlockingCollection<T> queue { get; }
		public ValueEvent()
		{
			this.queue = new BlockingCollection<T>();
		}

		public void Put(T value)
		{
			this.queue.Add(value);
		}

		public T? Wait(int timeout = 100)
		{
			// On timeout TryTake leaves receivedValue at default, which callers read as nothing
			// received.
			this.queue.TryTake(out T? receivedValue, timeout);
			return receivedValue;
		}

		public void Dispose()
		{
			this.queue.CompleteAdding();
			this.queue.Dispose();
		}
	}
}
