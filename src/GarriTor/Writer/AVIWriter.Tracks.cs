namespace GarriTor.Writer
{
    using System.Runtime.InteropServices;

    public partial class AVIWriter
    {
        /// <summary>
        /// Creates the file; a path that can't be written throws the exception of creating it.
        /// </summary>
        public unsafe AVIWriter(string fileName)
        {
            writer = NativeMethods.CreateCapsule(fileName);
        }

        /// <summary>
        /// Writes one frame of a track; a track joins the file on its first frame. keyFrame marks
        /// the frame as a key frame in the index. False before Init and after EndTrack.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool WriteTrack(TrackInfo track, MediaPackage mediaPack, [MarshalAs(UnmanagedType.U1)] bool keyFrame)
        {
            global::Writer.AVITrackInfo* trackPtr = NativeMethods.GetTrack(writer, track.TrackNumber);

            if (trackPtr == null)
                trackPtr = NativeMethods.AddTrack(writer, track);

            return NativeMethods.WriteFrame(writer, trackPtr, mediaPack.Buffer, keyFrame);
        }
    }
}
