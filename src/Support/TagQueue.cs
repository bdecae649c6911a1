/*
 * Holds FLV tags for one track in arrival order; Dequeue returns null when the queue is empty
 * instead of throwing.
 */
using System.Collections.Generic;

namespace Support
{
    sealed class TagQueue
    {
        public GarriTor.TrackInfo Track;
        private System.Collections.Generic.Queue<GarriTor.Reader.FLVTag> tags;
        public TagQueue(GarriTor.TrackInfo track)
        {
            Track = track;
            tags = new System.Collections.Generic.Queue<GarriTor.Reader.FLVTag>();
        }

        ~TagQueue()
        {
            tags.Clear();
        }

        public void Enqueue(GarriTor.Reader.FLVTag tag)
        {
            tags.Enqueue(tag);
        }

        /// <summary>
        /// A null result means the queue is empty, so callers must check it before use.
        /// </summary>
        public GarriTor.Reader.FLVTag Dequeue()
        {
            if (tags.Count == 0)
                return null;

            return tags.Dequeue();
        }
    }
}
