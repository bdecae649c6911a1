/*
 * Wraps a native AVI capsule pointer and forwards header writing and track ending to native calls
 * on it. EndTrack first looks up the native track by its number. The pointer is released through
 * the dispose pattern, by Dispose or by the finalizer.
 */
namespace GarriTor.Writer
{
    using System;
    using System.Runtime.InteropServices;

    public partial class AVIWriter : GarriTor.Writer.Writer, IDisposable
    {
        /// <summary>
        /// Owned native object; every release path checks it for null first.
        /// </summary>
        private unsafe global::Writer.AVICapsule* writer;

        ~AVIWriter()
        {
            Dispose(false);
        }

        private unsafe void ReleaseOnDispose()
        {
            if (writer != null)
            {
                // The capsule is destroyed before Delete releases its memory.
                NativeMethods.DestroyCapsule(writer);
                NativeMethods.Delete(writer);
                // Nulling makes a repeated Dispose call do nothing.
                writer = null;
            }
        }

        private unsafe void ReleaseOnFinalize()
        {
            if (writer != null)
            {
                NativeMethods.DestroyCapsule(writer);
                NativeMethods.Delete(writer);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteTrack(TrackInfo track, MediaPackage mediaPack)
        {
            return WriteTrack(track, mediaPack, false);
        }

        public virtual unsafe void EndTrack(TrackInfo track)
        {
            global::Writer.AVITrackInfo* trackPtr = NativeMethods.GetTrack(writer, track.TrackNumber);

            // An unknown track number yields null, so nothing is ended.
            if (trackPtr == null)
                return;

            NativeMethods.EndWrite(writer, trackPtr);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool Init()
        {
            return NativeMethods.WriteHeader(writer);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseOnDispose();
            }
            else
            {
                ReleaseOnFinalize();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The pointer is already released, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
