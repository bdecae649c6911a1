/*
 * Writes audio and video frames into a RIFF AVI file and builds its header from what was written.
 * Start reserves a fixed block for the header and opens the movi list. Add registers a track and
 * gives it a stream number. Write appends each frame as a chunk and records its idx1 entry in
 * memory. Close appends idx1, patches the RIFF and movi sizes, and writes hdrl into the reserved
 * block. The header needs the TrackInfo given to Add and the counts gathered by Write, so it can
 * only be built at Close; Write fails until Start has run, and AVITrackInfo pointers must not be
 * used after Close frees them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GarriTor;

namespace Writer
{
    /// <summary>
    /// Native half of GarriTor.Writer.AVIWriter: unmanaged memory that holds a GCHandle to the
    /// file being written.
    /// </summary>
    internal struct AVICapsule
    {
        public IntPtr File;
    }

    /// <summary>
    /// One stream of the file, in unmanaged memory: the track it holds and what was written to it.
    /// </summary>
    internal struct AVITrackInfo
    {
        /// <summary>
        /// Find matches this against the caller's track number; Stream is the record's index into
        /// tracks and infos, and the number in its chunk id.
        /// </summary>
        public uint TrackNumber;
        public int Stream;
        /// <summary>
        /// Frames, MaxFrameSize and Bytes accumulate in Write; Hdrl reads them for the strh length,
        /// the suggested buffer size and the audio byte rate.
        /// </summary>
        public int Frames;
        public int MaxFrameSize;
        public long Bytes;
        /// <summary>
        /// Nonzero makes Write refuse further frames for this stream.
        /// </summary>
        public byte Ended;
    }

    /// <summary>
    /// A plain RIFF AVI 1.0 muxer. The file starts with room for hdrl, then movi, where each frame
    /// is a "##dc" (video) or "##wb" (audio) chunk; Close writes idx1, hdrl and the final sizes.
    /// </summary>
    internal unsafe class AVIFile
    {
        /// <summary>Room for hdrl between the RIFF header and movi.</summary>
        private const int HeaderSpace = 4096;
        /// <summary>
        /// Serves both as an idx1 entry's key-frame flag and as the avih flags value, where 0x10
        /// marks a file that has an index.
        /// </summary>
        private const int KeyFrameFlag = 0x10;

        private readonly FileStream stream;
        /// <summary>The idx1 entries, written as the frames are.</summary>
        private readonly BinaryWriter index = new BinaryWriter(new MemoryStream());
        /// <summary>
        /// Pointers from Module1.@new; a record's list position equals its Stream, and infos is
        /// kept in step, so infos[Stream] is its TrackInfo.
        /// </summary>
        private readonly List<IntPtr> tracks = new List<IntPtr>();
        private readonly List<TrackInfo> infos = new List<TrackInfo>();
        /// <summary>Where the "movi" type stands: idx1 offsets count from it.</summary>
        private long moviStart = -1;

        public AVIFile(string fileName)
        {
            // FileMode.Create truncates a file that already exists.
            stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        }

        public bool Start()
        {
            // A second call would write another header among the frames, so only the first call
            // writes and later ones return false.
            if (moviStart != -1)
                return false;
            stream.Write(Chunk("RIFF", Encoding.ASCII.GetBytes("AVI ")));
            // The RIFF header takes 12 bytes and this JUNK chunk 4096, so the movi LIST starts at
            // 4108; Close later overwrites this block with hdrl and a smaller JUNK.
            stream.Write(Chunk("JUNK", new byte[HeaderSpace - 8]));
            stream.Write(Encoding.ASCII.GetBytes("LIST"));
            // Placeholder for the movi list size, patched by Close at moviStart - 4.
            stream.Write(BitConverter.GetBytes(0));
            // With the layout above this is 4116.
            moviStart = stream.Position;
            stream.Write(Encoding.ASCII.GetBytes("movi"));
            return true;
        }

        public AVITrackInfo* Find(uint trackNumber)
        {
            foreach (IntPtr track in tracks)
            {
                // Linear scan; with duplicate numbers the first added wins, and an unknown number
                // gives null.
                if (((AVITrackInfo*)track)->TrackNumber == trackNumber)
                    return (AVITrackInfo*)track;
            }
            return null;
        }

        /// <summary>
        /// Gives the track the next stream number.
        /// </summary>
        public AVITrackInfo* Add(TrackInfo info)
        {
            AVITrackInfo* track = (AVITrackInfo*)Module1.@new((uint)sizeof(AVITrackInfo));
            track->TrackNumber = info.TrackNumber;
            // Streams are numbered 0, 1, 2 in the order they are added, whatever their kind.
            track->Stream = tracks.Count;
            tracks.Add((IntPtr)track);
            infos.Add(info);
            return track;
        }

        public bool Write(AVITrackInfo* track, byte[] data, bool keyFrame)
        {
            if (moviStart == -1 || track->Ended != 0)
                return false;
            bool video = infos[track->Stream].TrackCategory == TrackCategories.Video;
            // For example, an audio stream numbered 1 gets "01wb".
            string id = track->Stream.ToString("00") + (video ? "dc" : "wb");
            index.Write(Encoding.ASCII.GetBytes(id));
            // Each entry is 16 bytes: id, flags, offset and the unpadded data size.
            index.Write(keyFrame ? KeyFrameFlag : 0);
            // Counts from the "movi" type to the chunk header, so the first frame in the file, at
            // moviStart + 4, gets offset 4.
            index.Write((int)(stream.Position - moviStart));
            index.Write(data.Length);
            stream.Write(Chunk(id, data));
            track->Frames++;
            track->MaxFrameSize = Math.Max(track->MaxFrameSize, data.Length);
            track->Bytes += data.Length;
            return true;
        }

        /// <summary>
        /// Writes idx1, the sizes and hdrl into the file and closes it, then frees the tracks.
        /// </summary>
        public void Close()
        {
            try
            {
                if (moviStart != -1)
                {
                    // Taken before idx1 is written, so the movi size excludes the index.
                    long moviEnd = stream.Position;
                    stream.Write(Chunk("idx1", ((MemoryStream)index.BaseStream).ToArray()));
                    stream.Position = 4;
                    // The RIFF size covers everything after its own 8-byte header, idx1 included.
                    stream.Write(BitConverter.GetBytes((int)(stream.Length - 8)));
                    stream.Position = moviStart - 4;
                    stream.Write(BitConverter.GetBytes((int)(moviEnd - moviStart)));
                    byte[] hdrl = Hdrl();
                    // Chunk pads to even, so hdrl and the JUNK after it fill exactly the 4096
                    // reserved bytes and end at 4108. If this throws, idx1 and the sizes are
                    // already written but the block stays JUNK.
                    if (hdrl.Length > HeaderSpace - 8)
                        throw new InvalidOperationException("The AVI header of " + tracks.Count + " tracks is too large.");
                    stream.Position = 12;
                    stream.Write(hdrl);
                    stream.Write(Chunk("JUNK", new byte[HeaderSpace - 8 - hdrl.Length]));
                }
            }
            finally
            {
                // Runs even when the header is too large; after this the AVITrackInfo pointers are
                // freed.
                stream.Dispose();
                foreach (IntPtr track in tracks)
                    Marshal.FreeHGlobal(track);
                tracks.Clear();
            }
        }

        /// <summary>
        /// avih, then for each stream an strl with strh and strf (BITMAPINFOHEADER or WAVEFORMATEX).
        /// </summary>
        private byte[] Hdrl()
        {
            MemoryStream strls = new MemoryStream();
            TrackInfo firstVideo = null;
            int videoFrames = 0;
            int maxFrameSize = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                AVITrackInfo* track = (AVITrackInfo*)tracks[i];
                TrackInfo info = infos[i];
                bool video = info.TrackCategory == TrackCategories.Video;
                // The largest frame of any stream becomes the avih suggested buffer size.
                maxFrameSize = Math.Max(maxFrameSize, track->MaxFrameSize);
                // Only the first video stream supplies the avih frame time, frame count and
                // picture size.
                if (video && firstVideo == null)
                {
                    firstVideo = info;
                    videoFrames = track->Frames;
                }
                // Video counts frames at its frame rate; audio counts one codec frame a chunk.
                int scale = video ? 1000 : SamplesPerFrame(info);
                // For example, 29.97 fps gives rate 29970 over scale 1000, and AAC at 44100 Hz
                // gives 44100 / 1024, about 43.07 chunks per second.
                int rate = video ? (int)Math.Round(FrameRate(info) * 1000) : info.Audio.SampleFrequency;
                MemoryStream strh = new MemoryStream();
                BinaryWriter h = new BinaryWriter(strh);
                h.Write(Encoding.ASCII.GetBytes(video ? "vids" : "auds"));
                h.Write(video ? FourCC(info.TrackType) : 0);
                h.Write(0);
                h.Write(0);
                h.Write(0);
                h.Write(scale);
                h.Write(rate);
                h.Write(0);
                // The length counts chunks, which are units of scale / rate seconds.
                h.Write(track->Frames);
                h.Write(track->MaxFrameSize);
                // Quality -1 and sample size 0, because chunk sizes vary; rcFrame then ends with
                // width and height as right and bottom.
                h.Write(-1);
                h.Write(0);
                h.Write((short)0);
                h.Write((short)0);
                h.Write((short)(video ? info.Video.Width : 0));
                h.Write((short)(video ? info.Video.Height : 0));

                // H.264 and AAC carry their decoder configuration after the format.
                byte[] extra = (info.TrackType == TrackTypes.H264 || info.TrackType == TrackTypes.AAC)
                    ? (video ? info.Video.DecoderData : info.Audio.DecoderData) ?? new byte[0] : new byte[0];
                MemoryStream strf = new MemoryStream();
                BinaryWriter f = new BinaryWriter(strf);
                if (video)
                {
                    // biSize includes the appended decoder configuration, so the extra bytes count
                    // as part of the header.
                    f.Write(40 + extra.Length);
                    f.Write(info.Video.Width);
                    f.Write(info.Video.Height);
                    f.Write((short)1);
                    f.Write((short)24);
                    f.Write(FourCC(info.TrackType));
                    f.Write(info.Video.Width * info.Video.Height * 3);
                    f.Write(new byte[16]);
                }
                else
                {
                    f.Write((short)FormatTag(info.TrackType));
                    f.Write((short)info.Audio.Channels);
                    f.Write(info.Audio.SampleFrequency);
                    // Average bytes per second is bytes per chunk times chunks per second. For
                    // example, 400000 bytes in 1000 AAC chunks at 44100 Hz gives
                    // 400000*44100/(1000*1024) = 17226 after truncation. The product is computed
                    // in long, and zero frames gives 0.
                    f.Write(track->Frames == 0 ? 0 : (int)(track->Bytes * rate / ((long)track->Frames * scale)));
                    // The block alignment is the number of samples in one codec frame.
                    f.Write((short)scale);
                    f.Write((short)info.Audio.BitsPerSample);
                    f.Write((short)extra.Length);
                }
                f.Write(extra);
                strls.Write(List("strl", Chunk("strh", strh.ToArray()), Chunk("strf", strf.ToArray())));
            }

            MemoryStream avih = new MemoryStream();
            BinaryWriter a = new BinaryWriter(avih);
            // For example, 25 fps gives 40000 microseconds per frame; with no video stream the
            // value is 0.
            a.Write(firstVideo == null ? 0 : (int)Math.Round(1000000 / FrameRate(firstVideo)));
            a.Write(0);
            a.Write(0);
            a.Write(KeyFrameFlag);
            a.Write(videoFrames);
            a.Write(0);
            a.Write(tracks.Count);
            a.Write(maxFrameSize);
            a.Write(firstVideo == null ? 0 : firstVideo.Video.Width);
            a.Write(firstVideo == null ? 0 : firstVideo.Video.Height);
            a.Write(new byte[16]);
            return List("hdrl", Chunk("avih", avih.ToArray()), strls.ToArray());
        }

        private static double FrameRate(TrackInfo info)
        {
            // Falls back to 25 when the track gives no positive rate.
            return info.Video.Framerate > 0 ? info.Video.Framerate : 25;
        }

        /// <summary>
        /// Samples in one frame of the codec: AAC 1024; MP3 1152 at 32 kHz and above (MPEG-1), 576
        /// below (MPEG-2).
        /// </summary>
        private static int SamplesPerFrame(TrackInfo info)
        {
            if (info.TrackType == TrackTypes.AAC)
                return 1024;
            if (info.TrackType == TrackTypes.MP3)
                return info.Audio.SampleFrequency >= 32000 ? 1152 : 576;
            // Other audio gets scale 1, so each chunk counts as one sample.
            return 1;
        }

        private static int FourCC(TrackTypes type)
        {
            string code;
            switch (type)
            {
                case TrackTypes.H264: code = "H264"; break;
                case TrackTypes.FLV: code = "FLV1"; break;
                case TrackTypes.JPEG: code = "MJPG"; break;
                case TrackTypes.VP6: code = "VP6F"; break;
                default: return 0;
            }
            // The four ASCII bytes read as an int, so BinaryWriter's little-endian output writes
            // the characters back in order on a little-endian host; unlisted types give 0.
            return BitConverter.ToInt32(Encoding.ASCII.GetBytes(code), 0);
        }

        private static int FormatTag(TrackTypes type)
        {
            switch (type)
            {
                case TrackTypes.MP3: return 0x55;
                case TrackTypes.AAC: return 0xFF;
                default: return 0;
            }
        }

        /// <summary>
        /// A chunk: its id, its size and its data, padded to an even size.
        /// </summary>
        private static byte[] Chunk(string id, byte[] data)
        {
            // The size field holds the unpadded length, and odd data gets one zero byte; 5 data
            // bytes make a 14-byte chunk.
            byte[] chunk = new byte[8 + data.Length + (data.Length & 1)];
            Encoding.ASCII.GetBytes(id).CopyTo(chunk, 0);
            BitConverter.GetBytes(data.Length).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            return chunk;
        }

        private static byte[] List(string type, params byte[][] items)
        {
            MemoryStream list = new MemoryStream();
            list.Write(Encoding.ASCII.GetBytes(type));
            foreach (byte[] item in items)
                list.Write(item);
            // The LIST size includes its 4-byte type.
            return Chunk("LIST", list.ToArray());
        }
    }
}
