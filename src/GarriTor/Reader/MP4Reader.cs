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

        /// <summary>
        /// Opens a MP4 file and reads the description of its tracks.
        /// </summary>
        ///
        /// <param name="fileName">Full path of a file.</param>
        public unsafe MP4Reader(string fileName)
        {
            this.filename_ = fileName;
            this.reader = global::Reader.MP4Reader.Open(fileName);
            global::Reader.MP4File file = global::Reader.MP4Reader.Get(this.reader);
            this.tracks = new GarriTor.TrackInfo[file.Tracks.Count];
            for (int i = 0; i < this.tracks.Length; i++)
            {
                global::Reader.MP4Track native = file.Tracks[i];
                GarriTor.TrackInfo track = new GarriTor.TrackInfo();
                double duration = native.TimeScale == 0 ? 0 : (double)native.Duration / native.TimeScale;
                track.TrackNumber = (uint)i;
                track.TrackType = GarriTor.TrackTypes.Unknown;
                if (native.Handler == "vide")
                {
                    track.TrackCategory = GarriTor.TrackCategories.Video;
                    if (native.Format == "avc1")
                        track.TrackType = GarriTor.TrackTypes.H264;
                    track.Video = new GarriTor.VideoTrack();
                    track.Video.DecoderData = native.DecoderConfig;
                    track.Video.Width = native.Width;
                    track.Video.Height = native.Height;
                    track.Video.Duration = duration;
                    track.Video.Framerate = duration > 0 ? native.Sizes.Length / duration : 0;
                }
                else
                {
                    track.TrackCategory = GarriTor.TrackCategories.Audio;
                    // MP3 comes as an ".mp3" entry, or as "mp4a" with MPEG-1 or MPEG-2 audio's
                    // object type.
                    if (native.Format == ".mp3" || native.ObjectType == 0x69 || native.ObjectType == 0x6B)
                        track.TrackType = GarriTor.TrackTypes.MP3;
                    else if (native.Format == "mp4a")
                        track.TrackType = GarriTor.TrackTypes.AAC;
                    track.Audio = new GarriTor.AudioTrack();
                    track.Audio.DecoderData = native.DecoderConfig;
                    track.Audio.SampleFrequency = native.SampleRate;
                    track.Audio.Channels = native.Channels;
                    track.Audio.BitsPerSample = native.SampleSize;
                    track.Audio.Duration = duration;
                }
                this.tracks[i] = track;
            }
            this.delManager = new GarriTor.DelegateManager();
        }

        /// <summary>
        /// Closes the native reader when the object is collected without Dispose having been
        /// called.
        /// </summary>
        ~MP4Reader()
        {
            Dispose(false);
        }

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
            byte[] buffer = null;
            rawPacket = global::Module1.MP4ReaderGetNextPacket(this.reader, track, false);
            GarriTor.MediaPackage result;
            // When no frame is available, the caller gets null and nothing is freed.
            if (rawPacket == null)
            {
                result = null;
            }
            else
            {
                package = new GarriTor.MediaPackage();
                // The bytes are copied into a managed array so the returned package does not
                // depend on native memory once the packet is freed below. A zero length gives an
                // empty buffer.
                buffer = new byte[rawPacket->Length];
                Marshal.Copy(rawPacket->Data, buffer, 0, buffer.Length);
                package.startTime = rawPacket->StartTime;
                package.endTime = rawPacket->EndTime;
                package.Buffer = buffer;
                rawPacket->FreeData = 1;
                // The packet is released only after its data and times are copied out, so it is
                // never read after deletion.
                global::Module1.RawPacketDestroy(rawPacket);
                global::Module1.delete(rawPacket);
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
                return this.filename_;
            }
        }

        /// <summary>
        /// Number of tracks in a file.
        /// </summary>
        public virtual unsafe uint TrackCount
        {
            get
            {
                return global::Module1.MP4ReaderGetTrackCount(this.reader);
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
                return this.tracks[(int)index];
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
                global::Module1.MP4ReaderSeek(this.reader, value);
            }
        }

        /// <summary>
        /// Clearing the pointer after deletion makes a second call do nothing, so repeated Dispose
        /// calls never release the native reader twice.
        /// </summary>
        private unsafe void Close()
        {
            if (this.reader != null)
            {
                global::Module1.MP4ReaderDestroy(this.reader);
                global::Module1.delete(this.reader);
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
                    this.delManager.Dispose();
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
