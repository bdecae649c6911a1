/*
 * Pairs one track's metadata with a first-in, first-out buffer of FLV tags, so tags come back out
 * in the order they were added.
 */
using System.Collections.Generic;
using GarriTor;

namespace GarriTor.Reader
{
    class TrackContainer
    {
        public TrackInfo Track;
        private Queue<FLVTag> Queue;

        public TrackContainer(TrackInfo ti)
        {
            Track = ti;
            Queue = new Queue<FLVTag>();
        }

        ~TrackContainer()
        {
            Queue.Clear();
        }

        public void Enqueue(FLVTag tag)
        {
            Queue.Enqueue(tag);
        }

        public FLVTag Dequeue()
        {
            // An empty queue yields null instead of throwing, so callers must check for null.
            if (Queue.Count == 0)
            {
                return null;
            }
            return Queue.Dequeue();
        }
    }
}
