/*
 * Blocking FIFO queue shared between producer and consumer threads. A semaphore counts the queued
 * items, so Dequeue blocks until something is enqueued, and a lock on the inner Queue guards every
 * change. Producers release one permit per item after leaving the lock, and consumers take a
 * permit before dequeuing, which keeps the permit count and the queue length in step.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MilaLia.Neutro.Agent
{
    internal class ManagedQueue<T>
    {
        Semaphore sem;
        Queue<T> queue = new Queue<T>();

        // Note: the fist constructor (Default constructor) calls this private one.
        private ManagedQueue(int maxCapacity)
        {
            // The count starts at zero, so a Dequeue made before any Enqueue waits.
            this.sem = new Semaphore(0, maxCapacity);
        }

        internal ManagedQueue() : this(Int32.MaxValue)
        {            
        }

        internal int Count { get { return queue.Count; } }

        internal void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
            sem.Release();
        }

        /// <summary>
        /// Null entries are skipped, and only the number actually added is released, in one call.
        /// </summary>
        internal void Enqueue(IList<T> itemList)
        {
            int counter = 0;
            lock (queue)
            {
                foreach (T item in itemList)
                {
                    if (item != null)
                    {
                        queue.Enqueue(item);
                        counter++;
                    }
                }
            }
            if (counter > 0)
            {
                sem.Release(counter);
            }
        }

        internal T Dequeue()
        {
            // Note: WaitOne by default waits infinitely.
            sem.WaitOne();

            T item;
            lock (queue)
            {
                item = queue.Dequeue();
            }

            return item;
        }

        /// <summary>
        /// Takes a permit and immediately gives it back. This blocks until at least one item is
        /// queued without using it up.
        /// </summary>
        internal void WaitForElements()
        {
            sem.WaitOne();
            sem.Release();
        }

        /// <summary>
        /// Releases 100 permits so that threads waiting in Dequeue or WaitForElements return, then
        /// empties the queue.
        /// </summary>
        internal void Dispose()
        {
            sem.Release(100);
            this.queue.Clear();
        }
    }
}
