using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Reader
{
    /// <summary>
    /// Native half of GarriTor.Reader.MP4Reader: unmanaged memory that holds a GCHandle to the
    /// parsed file. Module1.MP4ReaderDestroy closes the file and Module1.delete frees this memory.
    /// </summary>
    internal unsafe struct MP4Reader
    {
        public IntPtr File;

        /// <summary>
        /// Opens and parses the file; the exception of opening or reading it is passed on.
        /// </summary>
        public static MP4Reader* Open(string fileName)
        {
            MP4File file = new MP4File(fileName);
            MP4Reader* reader = (MP4Reader*)Marshal.AllocHGlobal(sizeof(MP4Reader));
            reader->File = GCHandle.ToIntPtr(GCHandle.Alloc(file));
            return reader;
        }

        public static MP4File Get(MP4Reader* reader)
        {
            return (MP4File)GCHandle.FromIntPtr(reader->File).Target;
        }
    }

    /// <summary>
    /// One audio or video track: its sample description and, per sample, its place in the file and
    /// its decoding time.
    /// </summary>
    internal class MP4Track
    {
        /// <summary>"vide" or "soun".</summary>
        public string Handler;
        /// <summary>The sample entry's type, such as "avc1" or "mp4a".</summary>
        public string Format;
        /// <summary>The esds objectTypeIndication: 0x40 for MPEG-4 audio, 0x69 and 0x6B for MP3.</summary>
        public int ObjectType;
        public int Width;
        public int Height;
        public int Channels;
        public int SampleSize;
        public int SampleRate;
        public uint TimeScale;
        public ulong Duration;
        /// <summary>The avcC record, or the esds decoder specific info.</summary>
        public byte[] DecoderConfig;
        public long[] Offsets;
        public int[] Sizes;
        /// <summary>Start of each sample in TimeScale units, and the end of the last one.</summary>
        public long[] Times;
        /// <summary>The sample that the next read returns.</summary>
        public int Next;
    }

    /// <summary>
    /// A plain reader of non-fragmented ISO base media (MP4) files: moov is read into memory, each
    /// sample is read from the file when asked for.
    /// </summary>
    internal unsafe class MP4File : IDisposable
    {
        public readonly List<MP4Track> Tracks = new List<MP4Track>();
        private readonly FileStream stream;

        private sealed class Box
        {
            public string Type;
            public int Start;
            public int End;
        }

        public MP4File(string fileName)
        {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                byte[] moov = ReadTopLevel("moov");
                if (moov == null)
                    throw new InvalidDataException("No moov box in " + fileName);
                foreach (Box trak in Boxes(moov, 0, moov.Length))
                {
                    if (trak.Type != "trak")
                        continue;
                    MP4Track track = ReadTrack(moov, trak);
                    if (track.Handler == "vide" || track.Handler == "soun")
                        Tracks.Add(track);
                }
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads the bytes of the track's next sample into native memory, or gives null after the
        /// last one.
        /// </summary>
        public Network.RawPacket* ReadSample(MP4Track track)
        {
            if (track.Next >= track.Sizes.Length)
                return null;
            int sample = track.Next++;
            Network.RawPacket* packet = (Network.RawPacket*)Module1.@new((uint)sizeof(Network.RawPacket));
            packet->Length = track.Sizes[sample];
            packet->Data = Marshal.AllocHGlobal(Math.Max(packet->Length, 1));
            stream.Position = track.Offsets[sample];
            stream.ReadExactly(new Span<byte>((void*)packet->Data, packet->Length));
            packet->StartTime = (double)track.Times[sample] / track.TimeScale;
            packet->EndTime = (double)track.Times[sample + 1] / track.TimeScale;
            return packet;
        }

        /// <summary>
        /// Moves every track to the last sample that starts at or before the time, in seconds.
        /// </summary>
        public void Seek(double seconds)
        {
            foreach (MP4Track track in Tracks)
            {
                long time = (long)Math.Round(seconds * track.TimeScale);
                int sample = 0;
                while (sample + 1 < track.Sizes.Length && track.Times[sample + 1] <= time)
                    sample++;
                track.Next = sample;
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        private static MP4Track ReadTrack(byte[] d, Box trak)
        {
            MP4Track track = new MP4Track();
            Box mdia = Need(d, trak, "mdia");
            Box hdlr = Need(d, mdia, "hdlr");
            track.Handler = Encoding.ASCII.GetString(d, hdlr.Start + 8, 4);

            // mdhd: version 1 has 64-bit times, version 0 32-bit ones.
            Box mdhd = Need(d, mdia, "mdhd");
            bool longTimes = d[mdhd.Start] == 1;
            track.TimeScale = U32(d, mdhd.Start + (longTimes ? 20 : 12));
            track.Duration = longTimes ? U64(d, mdhd.Start + 24) : U32(d, mdhd.Start + 16);

            Box stbl = Need(d, Need(d, mdia, "minf"), "stbl");
            ReadSampleEntry(d, Need(d, stbl, "stsd"), track);

            // stsz: one size for all samples, or a size per sample.
            Box stsz = Need(d, stbl, "stsz");
            uint fixedSize = U32(d, stsz.Start + 4);
            track.Sizes = new int[U32(d, stsz.Start + 8)];
            for (int i = 0; i < track.Sizes.Length; i++)
                track.Sizes[i] = (int)(fixedSize != 0 ? fixedSize : U32(d, stsz.Start + 12 + 4 * i));

            Box stco = Find(d, stbl, "stco");
            Box chunks = stco ?? Find(d, stbl, "co64") ?? throw new InvalidDataException("No stco or co64 box in a track.");
            long[] chunkOffsets = new long[U32(d, chunks.Start + 4)];
            for (int i = 0; i < chunkOffsets.Length; i++)
                chunkOffsets[i] = stco != null ? U32(d, chunks.Start + 8 + 4 * i) : (long)U64(d, chunks.Start + 8 + 8 * i);

            // stsc: runs of chunks that hold the same number of samples, each run lasting up to the
            // first chunk of the next run; the samples of a chunk lie one after the other.
            Box stsc = Need(d, stbl, "stsc");
            uint runs = U32(d, stsc.Start + 4);
            track.Offsets = new long[track.Sizes.Length];
            int sample = 0;
            for (int run = 0; run < runs; run++)
            {
                int entry = stsc.Start + 8 + 12 * run;
                long lastChunk = run + 1 < runs ? U32(d, entry + 12) - 1 : chunkOffsets.Length;
                for (long chunk = U32(d, entry) - 1; chunk < lastChunk && chunk < chunkOffsets.Length; chunk++)
                {
                    long offset = chunkOffsets[chunk];
                    for (uint i = 0; i < U32(d, entry + 4) && sample < track.Sizes.Length; i++)
                    {
                        track.Offsets[sample] = offset;
                        offset += track.Sizes[sample++];
                    }
                }
            }
            if (sample < track.Sizes.Length)
                throw new InvalidDataException("The stsc box places fewer samples than stsz has.");

            // stts: runs of samples that last the same time.
            Box stts = Need(d, stbl, "stts");
            track.Times = new long[track.Sizes.Length + 1];
            sample = 0;
            for (int run = 0; run < U32(d, stts.Start + 4); run++)
            {
                uint delta = U32(d, stts.Start + 12 + 8 * run);
                for (uint i = 0; i < U32(d, stts.Start + 8 + 8 * run) && sample < track.Sizes.Length; i++, sample++)
                    track.Times[sample + 1] = track.Times[sample] + delta;
            }
            for (; sample < track.Sizes.Length; sample++)
                track.Times[sample + 1] = track.Times[sample];
            return track;
        }

        /// <summary>
        /// The first sample entry of stsd: its type, the picture size or the audio format, and the
        /// decoder configuration from avcC or esds.
        /// </summary>
        private static void ReadSampleEntry(byte[] d, Box stsd, MP4Track track)
        {
            Box entry = null;
            foreach (Box box in Boxes(d, stsd.Start + 8, stsd.End))
            {
                entry = box;
                break;
            }
            if (entry == null)
                throw new InvalidDataException("No sample entry in a track.");
            track.Format = entry.Type;
            // Both entry kinds start with 6 reserved bytes and a data reference index.
            if (track.Handler == "vide")
            {
                track.Width = U16(d, entry.Start + 24);
                track.Height = U16(d, entry.Start + 26);
                Box avcC = Find(d, new Box { Start = entry.Start + 78, End = entry.End }, "avcC");
                if (avcC != null)
                    track.DecoderConfig = d[avcC.Start..avcC.End];
            }
            else if (track.Handler == "soun")
            {
                track.Channels = U16(d, entry.Start + 16);
                track.SampleSize = U16(d, entry.Start + 18);
                track.SampleRate = U16(d, entry.Start + 24);
                Box esds = Find(d, new Box { Start = entry.Start + 28, End = entry.End }, "esds");
                if (esds != null)
                    ReadEsds(d, esds.Start + 4, esds.End, track);
                // An MP4 file's entry gives 2 channels whatever the stream has; AAC's config
                // (object type, frequency index, channel configuration) has the real count.
                byte[] config = track.DecoderConfig;
                if (track.ObjectType == 0x40 && config != null && config.Length >= 2 && (config[0] >> 3) != 31
                    && ((config[0] & 7) << 1 | config[1] >> 7) != 15 && (config[1] >> 3 & 0xF) != 0)
                    track.Channels = config[1] >> 3 & 0xF;
            }
        }

        /// <summary>
        /// Walks the descriptors of an esds box: ES (3) holds DecoderConfig (4), which starts with
        /// the object type and holds DecoderSpecificInfo (5).
        /// </summary>
        private static void ReadEsds(byte[] d, int pos, int end, MP4Track track)
        {
            while (pos < end)
            {
                int tag = d[pos++];
                int length = 0;
                for (int i = 0; i < 4; i++)
                {
                    byte b = d[pos++];
                    length = (length << 7) | (b & 0x7F);
                    if ((b & 0x80) == 0)
                        break;
                }
                if (tag == 3)
                {
                    int flags = d[pos + 2];
                    pos += 3 + ((flags & 0x80) != 0 ? 2 : 0) + ((flags & 0x40) != 0 ? 1 + d[pos + 3] : 0) + ((flags & 0x20) != 0 ? 2 : 0);
                }
                else if (tag == 4)
                {
                    track.ObjectType = d[pos];
                    pos += 13;
                }
                else
                {
                    if (tag == 5)
                        track.DecoderConfig = d[pos..(pos + length)];
                    pos += length;
                }
            }
        }

        /// <summary>
        /// Reads the first top-level box of the type into memory, or gives null.
        /// </summary>
        private byte[] ReadTopLevel(string type)
        {
            byte[] header = new byte[16];
            long pos = 0;
            while (pos + 8 <= stream.Length)
            {
                stream.Position = pos;
                // A box that ends the file may be shorter than the 16 bytes read: what is not
                // read stays zero.
                Array.Clear(header);
                stream.ReadExactly(header, 0, (int)Math.Min(16, stream.Length - pos));
                long size = BoxSize(header, 0, stream.Length - pos, out int headerSize);
                if (Encoding.ASCII.GetString(header, 4, 4) == type)
                {
                    stream.Position = pos + headerSize;
                    byte[] box = new byte[size - headerSize];
                    stream.ReadExactly(box);
                    return box;
                }
                pos += size;
            }
            return null;
        }

        private static IEnumerable<Box> Boxes(byte[] d, int start, int end)
        {
            while (start + 8 <= end)
            {
                long size = BoxSize(d, start, end - start, out int headerSize);
                if (start + size > end)
                    throw new InvalidDataException("A box runs past the box that holds it.");
                yield return new Box { Type = Encoding.ASCII.GetString(d, start + 4, 4), Start = start + headerSize, End = start + (int)size };
                start += (int)size;
            }
        }

        /// <summary>
        /// The size of the box at i, and the length of its header: a size of 1 means a 64-bit size
        /// follows the type, 0 that the box takes the rest, the left bytes.
        /// </summary>
        private static long BoxSize(byte[] d, int i, long left, out int headerSize)
        {
            long size = U32(d, i);
            headerSize = 8;
            if (size == 1)
            {
                size = (long)U64(d, i + 8);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = left;
            }
            if (size < headerSize)
                throw new InvalidDataException("A box is shorter than its header.");
            return size;
        }

        /// <summary>
        /// The first child box of the type, or null.
        /// </summary>
        private static Box Find(byte[] d, Box parent, string type)
        {
            foreach (Box box in Boxes(d, parent.Start, parent.End))
            {
                if (box.Type == type)
                    return box;
            }
            return null;
        }

        private static Box Need(byte[] d, Box parent, string type)
        {
            return Find(d, parent, type) ?? throw new InvalidDataException("No " + type + " box in a track.");
        }

        private static ushort U16(byte[] d, int i) => (ushort)(d[i] << 8 | d[i + 1]);

        private static uint U32(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        private static ulong U64(byte[] d, int i) => (ulong)U32(d, i) << 32 | U32(d, i + 4);
    }
}
