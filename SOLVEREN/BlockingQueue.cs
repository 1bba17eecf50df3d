using System.Collections.Generic;
using System.Threading;
using System;

namespace SOLVEREN
{
    // C#.NET 2.0 Blocking queue with dismissal feature
    // - this queue is able to stop all threads blocked at putting/getting item queue
    //   by simple DismissQueue call
    //
    // C#.NET 2.0 blokujici fronta s moznosti zastaveni procesu
    // - tato fronta umi zastavit vsechny thready, blokovane v pokusu nacist/vlozit
    //   prvek metodou DismissQueue
    //
    internal class BlockingQueue<T>
    {

        /// <summary>
        /// Lock object for every member, and the monitor used by Wait and PulseAll, so producers
        /// and consumers share one wait set.
        /// </summary>
        private readonly Queue<T> queue;
        private readonly int capacity;
        /// <summary>
        /// Once set it is never cleared: the queue cannot be reopened after CompleteAdding or
        /// DismissQueue.
        /// </summary>
        private volatile bool isAddingComplete;

        // monitoring
        // monitorovani
        private volatile int totalItemsEnqueued;
        public int TotalItemsEnqueued { get { return totalItemsEnqueued; } }
        private volatile int queueFullWaitCnt;
        public int QueueFullWaitCnt { get { return queueFullWaitCnt; } }
        private volatile int queueEmptyWaitCnt;
        public int QueueEmptyWaitCnt { get { return queueEmptyWaitCnt; } }
        public int Capacity { get { return capacity; } }
        /// <summary>
        /// Read without the lock, so the value can be stale by the time the caller uses it.
        /// </summary>
        public int Count { get { return queue.Count; } }

        // constructor
        // konstruktor
        public BlockingQueue(int capacity)
        {
            // Capacity is not validated; with zero or less, Enqueue would wait until
            // CompleteAdding and then throw.
            this.capacity = capacity;
            this.queue = new Queue<T>(capacity);
        }


        // insert item into queue (block until item can fit into queue)
        // vlozi nejaky prvek do fronty (blokuje dokud se vyhradne nemuze vlozit)
        public void Enqueue(T obj)
        {
            lock (queue)
            {
                // queue is full - we have to wait until we have space
                // fronta je plna - musime cekat dokud neuvolni se misto
                while (queue.Count >= capacity)
                {
                    // Counts wakeups, not distinct waits: each spurious or unrelated pulse adds
                    // one more.
                    queueFullWaitCnt++; // monitoring
                    Monitor.Wait(queue);
                }

                // Checked after the wait so a producer blocked on a full queue is released by
                // CompleteAdding with an exception instead of waiting forever.
                if (isAddingComplete)
                    throw new QueueCompleteException();

                // lock successfull, we have space in queue so insert item into queue
                // zamek uspel, mame misto ve fronte, muzeme pridat prvek do fronty
                queue.Enqueue(obj);
                // volatile does not make ++ atomic; this is only correct because every write
                // happens under the lock.
                totalItemsEnqueued++; // monitoring

                // if queue was empty before, notify readers about item add in queue
                // jestlize byla queue prazdna, notifikuj cteare o pridani prvku
                if (queue.Count == 1)
                    Monitor.PulseAll(queue);
            }
        }


        // insert items into queue (block until items fit into queue)
        // vlozi prvky do fronty (blokuje dokud se nevlozi vsechny do fronty)
        public void BulkEnqueue(List<T> objects)
        {
            lock (queue)
            {
                // queue is full - we have to wait until we have space
                // fronta je plna - musime cekat dokud neuvolni se misto
                while (queue.Count >= capacity)
                {
                    // Adds the list size per wakeup, so this counter is in items rather than
                    // waits, unlike Enqueue.
                    queueFullWaitCnt += objects.Count; // monitoring
                    Monitor.Wait(queue);
                }

                if (isAddingComplete)
                    throw new QueueCompleteException();

                // lock successfull, we have space in queue so insert items into queue
                // zamek uspel, mame misto ve fronte, muzeme pridat prvky do fronty

                // to fix a bug in queue.Count after Monitor.PulseAll()
                bool wasQueueEmpty = queue.Count == 0;

                // An empty list adds nothing and, with wasQueueEmpty true, still pulses; readers
                // then recheck and wait again.
                foreach (T obj in objects)
                {
                    queue.Enqueue(obj);
                }
                totalItemsEnqueued += objects.Count; // monitoring

                // if queue was empty before, notify readers about item add in queue
                // jestlize byla queue prazdna, notifikuj cteare o pridani prvkul
                if (wasQueueEmpty)
                    Monitor.PulseAll(queue);
            }
        }


        // remove item from queue (block until item is available in queue)
        // odebere nejaky prvek z fronty (blokuje az do nejakeho zustane poslednich dostupny v queue)
        public bool Dequeue(out T obj)
        {
            // queue is empty but not marked complete - we wait until there's something other to read
            // fronta je prazdna a zaroven neoznacena za kompletni - budeme cekat dokud se objevi nejaky novy prvek k vyzvednuti
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    // Only an empty, completed queue returns false; items left after
                    // CompleteAdding are still handed out.
                    if (isAddingComplete)
                    {
                        obj = default(T);
                        return false; //"Waiting failed" - "Cekani na queue vzdano"
                    }
                    queueEmptyWaitCnt++; // monitoring
                    // Wait releases the lock and reacquires it before returning, so the loop
                    // rechecks Count and the completion flag each time.
                    Monitor.Wait(queue);
                }

                // queue is not empty, return item and wait for new item until queue runs out
                // queue neni prazdna, vrat prvek a pocka dokud se znova query nezaplni
                obj = queue.Dequeue();
                // Pulses only when leaving exactly one free slot. If BulkEnqueue pushed Count past
                // capacity, blocked producers wake only once the queue drains down to capacity -
                // 1.
                if (queue.Count == capacity - 1)
                    Monitor.PulseAll(queue);

                return true; // "Waiting succeeded"
            }
        }


        // dismiss queue and stop all waiting threads
        // True to deconstruct all remaining items in queue using IDisposable::Dispose
        // vynti o blokujici queue a zastavi vsechny cekajici thready
        // True pro uvolneni prvku queue pomoci volani IDisposable::Dispose
        public void DismissQueue(bool disposeItems)
        {
            lock (queue)
            {
                // Disposal is decided by the declared type T; with T as object, items that
                // implement IDisposable are cleared without being disposed.
                if (disposeItems && typeof(IDisposable).IsAssignableFrom(typeof(T)))
                {
                    while (queue.Count > 0)
                    {
                        IDisposable item = queue.Dequeue() as IDisposable;
                        if (item != null)
                            item.Dispose(); // deconstructing IDisposable // vynicime IDisposable prvky
                    }
                }
                else
                    queue.Clear(); // just clear queue // pouze vymazeme queue
                // Also pulses, so all threads blocked in Enqueue throw QueueCompleteException and
                // blocked readers return false.
                CompleteAdding();
            }
        }


        // check if queue is closed and empty
        // zjisti jestli je fronta uzavrena a prazdna
        public bool IsComplete()
        {
            lock (queue)
            {
                // True only when closed and drained; a closed queue with items left reports false.
                return isAddingComplete && queue.Count == 0;
            }
        }


        // mark this queue as closed. so if queue is empty consumers will get negative result with no block
        // oznaci tuto queuu jako uzavrenou. takze po vyprazdneni queue konzumenti dostanou hned negativni vysledek bez blokovani
        public void CompleteAdding()
        {
            lock (queue)
            {
                isAddingComplete = true;
                Monitor.PulseAll(queue);
            }
        }

        // RETURN queue monitoring report for debug purposes
        // VRATI monitorovani queue pro debug ucely
        public override string ToString()
        {
            // Reads queue.Count without the lock, so the figures are not a consistent snapshot.
            return string.Format("#Items in queue: {0}, Capacity: {4}, #Items inserted: {1}, Empty wait locks: {2}, Full wait locks: {3}", queue.Count, TotalItemsEnqueued, QueueEmptyWaitCnt, QueueFullWaitCnt, capacity);
        }
    }
}
