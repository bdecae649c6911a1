using System;
using System.Runtime.InteropServices;

namespace GarriTor.Writer
{
    /// <summary>
    /// The native functions that AVIWriter calls: each one works on the AVIFile that the capsule
    /// holds a handle to.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        public static global::Writer.AVICapsule* CreateCapsule(string fileName)
        {
            global::Writer.AVIFile file = new global::Writer.AVIFile(fileName);
            global::Writer.AVICapsule* capsule = (global::Writer.AVICapsule*)Marshal.AllocHGlobal(sizeof(global::Writer.AVICapsule));
            capsule->File = GCHandle.ToIntPtr(GCHandle.Alloc(file));
            return capsule;
        }

        private static global::Writer.AVIFile File(global::Writer.AVICapsule* capsule)
        {
            return (global::Writer.AVIFile)GCHandle.FromIntPtr(capsule->File).Target;
        }

        /// <summary>
        /// Starts the file; false when it was started already.
        /// </summary>
        public static bool WriteHeader(global::Writer.AVICapsule* capsule)
        {
            return File(capsule).Start();
        }

        /// <summary>
        /// The stream of a track number, or null when no frame of it was written.
        /// </summary>
        public static global::Writer.AVITrackInfo* GetTrack(global::Writer.AVICapsule* capsule, uint trackNumber)
        {
            return File(capsule).Find(trackNumber);
        }

        public static global::Writer.AVITrackInfo* AddTrack(global::Writer.AVICapsule* capsule, TrackInfo track)
        {
            return File(capsule).Add(track);
        }

        public static bool WriteFrame(global::Writer.AVICapsule* capsule, global::Writer.AVITrackInfo* track, byte[] data, bool keyFrame)
        {
            return File(capsule).Write(track, data, keyFrame);
        }

        /// <summary>
        /// Ends a track: later frames of it are refused.
        /// </summary>
        public static void EndWrite(global::Writer.AVICapsule* capsule, global::Writer.AVITrackInfo* track)
        {
            track->Ended = 1;
        }

        /// <summary>
        /// Completes and closes the file, and frees the tracks' native memory.
        /// </summary>
        public static void DestroyCapsule(global::Writer.AVICapsule* capsule)
        {
            GCHandle file = GCHandle.FromIntPtr(capsule->File);
            ((global::Writer.AVIFile)file.Target).Close();
            file.Free();
        }

        public static void Delete(global::Writer.AVICapsule* capsule)
        {
            Marshal.FreeHGlobal((IntPtr)capsule);
        }
    }
}
