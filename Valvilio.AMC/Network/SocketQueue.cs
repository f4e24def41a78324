using System.Collections.Generic;
using System.Threading;

namespace Valvilio.AMC.Network
{
    public class SocketQueue
    {
        private Pointer<IClientSocket> head;
        private Pointer<IClientSocket> tail;

        public SocketQueue(IEnumerable<IClientSocket> initialPool)
        {
            var n = new Node<IClientSocket>();
            this.head.Ptr = this.tail.Ptr = n;

            foreach (var clientSocket in initialPool)
            {
                //will enqueue client on tail
                Enqueue(clientSocket);
            }
        }
       
        private class Node<T>
        {
            public T Value;
            public Pointer<T> Next;
        }

        private struct Pointer<T>
        {
            //this structure is recomended to be the exact size of pointer for CAS64 to succeed
            public long Count;
            public Node<T> Ptr;
            public Pointer(Node<T> node, long count)
            {
                this.Ptr = node;
                this.Count = count;
            }
        }

        private static bool CAS(ref Pointer<IClientSocket> destination, Pointer<IClientSocket> compared, Pointer<IClientSocket> exchange)
        {
            if (compared.Ptr != Interlocked.CompareExchange(ref destination.Ptr, exchange.Ptr, compared.Ptr))
            {
                return false;
            }

            Interlocked.Exchange(ref destination.Count, exchange.Count);
            return true;
        }

        //dequeue sets the value of t to null and returns false if there are no elements in the queue. 
        //Otherwise it sets t to the value of the top of the queue and returns true.
        public bool Dequeue(out IClientSocket t)
        {
            t = null;

            Pointer<IClientSocket> currentHeadPtr;
            bool keepTrying = true;

            while (keepTrying)
            {
                currentHeadPtr = head;
                Pointer<IClientSocket> currentTail = tail;
                Pointer<IClientSocket> currentNext = currentHeadPtr.Ptr.Next;
                if (currentHeadPtr.Count == head.Count && currentHeadPtr.Ptr == head.Ptr)
                {
                    if (currentHeadPtr.Ptr == currentTail.Ptr)
                    {
                        // is queue empty or tail falling behind
                        if (currentNext.Ptr == null)
                            // is queue empty
                            return false;
                        // tail is falling behind, help move the tail object to next one
                        CAS(ref tail, currentTail, new Pointer<IClientSocket>(currentNext.Ptr, currentTail.Count + 1));
                    }
                    else
                    {
                        // read value before we try to remove
                        t = currentNext.Ptr.Value;

                        // If we cannot set the head the object, the queue has changed,
                        // so continue trying to dequeue until we know this is not the case
                        if (CAS(ref head, currentHeadPtr, new Pointer<IClientSocket>(currentNext.Ptr, currentHeadPtr.Count + 1)))
                            keepTrying = false;
                    }
                }
            }
            //do not dispose IClientSocket, they are shared on all sockets
            return true;
        }

        //Enqueue inserts a new node containing t at the tail of the queue.
        public void Enqueue(IClientSocket t)
        {
            var newObject = new Node<IClientSocket> { Value = t };

            bool keepTrying = true;
            Pointer<IClientSocket> currentTail, currentNext;

            while (keepTrying)
            {
                currentTail = tail;
                currentNext = currentTail.Ptr.Next;

                // are tail and next consistent?
                if (currentTail.Count == tail.Count && currentTail.Ptr == tail.Ptr)
                {
                    // was tail pointing to the last object?
                    if (currentNext.Ptr == null)
                    {
                        // try to link obj at end of the linked list
                        if (CAS(ref currentTail.Ptr.Next, currentNext, new Pointer<IClientSocket>(newObject, currentNext.Count + 1)))
                            keepTrying = false;
                    }
                    else
                        // tail was not pointing to the last object, try to move tail to the next one
                        CAS(ref tail, currentTail, new Pointer<IClientSocket>(currentNext.Ptr, currentTail.Count + 1));
                }
            }
        }
    }
}
