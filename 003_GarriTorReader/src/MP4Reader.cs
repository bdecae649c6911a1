using System;
using System.Runtime.InteropServices;

namespace GarriTor.Reader
{
	/// <summary>
	/// Class for extracting audio/video data from MP4 files.
	/// </summary>
    public class MP4Reader : Reader, System.IDisposable
    {
        /// <summary>Full path of a file</summary>
        private string filename_;

        /// <summary>MP4Reader class instance in native code (internal use).</summary>
        private unsafe global::Reader.MP4Reader* reader;

        /// <summary>Information about all tracks in a file</summary>
        private GarriTor.TrackInfo[] tracks;

        /// <summary>This class handles event styled native callbacks(internal use).</summary>
        private readonly GarriTor.DelegateManager delManager;

        private void DisposeManaged()
        {
            this.Close();
        }

        private void DisposeUnmanaged()
        {
            this.Close();
        }

        /// <summary>
        /// Retrieves next available frame from a track.
        /// </summary>
        ///
        /// <param name="track">Track index.</param>
        ///
        /// <returns>Media package. Null if frame isn't available.</returns>
        public virtual unsafe GarriTor.MediaPackage GetNextFrame(uint track)
        {
            global::Network.RawPacket* rawPacket;
            GarriTor.MediaPackage package = null;
            global::Network.RawPacket* packetToDelete;
            byte[] buffer = null;
            rawPacket = global::Module1.eh(this.reader, track, false);
            GarriTor.MediaPackage result;
            // When no frame is available, the caller gets null and nothing is freed.
            if (rawPacket == null)
            {
                result = null;
            }
            else
            {
                package = new GarriTor.MediaPackage();
                // Length is read from offset 0x8 and the data address from offset 0x4. The bytes
                // are copied into a managed array so the returned package does not depend on
                // native memory once the packet is freed below. A zero length gives an empty
                // buffer.
                buffer = new byte[*((int*)(((byte*)rawPacket) + 0x8))];
                System.IntPtr dataPointer = new System.IntPtr(*((int*)(((byte*)rawPacket) + 0x4)));
                Marshal.Copy(dataPointer, buffer, 0, buffer.Length);
                package.startTime = *((double*)(((byte*)rawPacket) + 0x30));
                package.endTime = *((double*)(((byte*)rawPacket) + 0x38));
                package.Buffer = buffer;
                *(((byte*)rawPacket) + 0x2a) = 1;
                // The packet is released only after its data and times are copied out, so it is
                // never read after deletion.
                packetToDelete = rawPacket;
                if (packetToDelete != null)
                {
                    global::Module1.eg(packetToDelete);
                    global::Module1.delete((void*)packetToDelete);
                }
                result = package;
            }
            return result;
        }

        /// <summary>
        /// Gets path of a MP4 file.
        /// </summary>
        public virtual string FileName
        {
            get
            {
                string fileName = this.filename_;
                return fileName;
            }
        }

        /// <summary>
        /// Number of tracks in a file.
        /// </summary>
        public virtual unsafe uint TrackCount
        {
            get
            {
                uint count = global::Module1.em(this.reader);
                return count;
            }
        }

        /// <summary>
        /// Gets information about a track.
        /// </summary>
        ///
        /// <param name="index">Index of a track.</param>
        ///
        /// <returns>Track information.</returns>
        [System.Runtime.CompilerServices.IndexerName("Track")]
        public virtual GarriTor.TrackInfo this[uint index]
        {
            get
            {
                // The uint index is cast to int, and an index outside the array throws
                // IndexOutOfRangeException.
                GarriTor.TrackInfo trackInfo = this.tracks[(int)index];
                return trackInfo;
            }
        }

        /// <summary>
        /// Sets new position in a file.
        /// </summary>
        ///
        /// <param name="value">New position in a file (time inseconds).</param>
        public virtual unsafe double Position
        {
            set
            {
                // The value is in seconds and is passed unchanged to the native reader.
                global::Module1.ds(this.reader, value);
            }
        }

        /// <summary>
        /// Clearing the pointer after deletion makes a second call do nothing, so repeated Dispose
        /// calls never release the native reader twice.
        /// </summary>
        private unsafe void Close()
        {
            global::Reader.MP4Reader* nativeReader = this.reader;
            if (nativeReader != null)
            {
                global::Module1.ek(nativeReader);
                global::Module1.delete((void*)nativeReader);
                this.reader = null;
            }
        }

        /// <summary>
        /// Disposes all unmanaged resources
        /// </summary>
        ///
        /// <param name="disposing">Indicates whether object is disposing.</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The finally block disposes the delegate manager even when closing the native
                // reader throws.
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    ((IDisposable)this.delManager).Dispose();
                }
            }
            else
            {
                DisposeUnmanaged();
            }
        }


        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already complete, so finalization is suppressed.
            System.GC.SuppressFinalize(this);
        }
    }
}
