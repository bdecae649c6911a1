/*
 * Copies media through AVIWriter, then parses the resulting RIFF file by hand to check the stream
 * headers, the movi chunks and the idx1 index. Chunks walks a flat run of RIFF chunks. ReadAvi
 * uses it to split the file into strh/strf pairs per stream, the movi chunks with their file
 * positions, and the raw idx1 bytes. Copy drains each reader track through FLVReaderTests.ReadAll
 * into one writer and calls EndTrack after each track, so all frames of one track land before the
 * next track's. The tests then compare byte offsets and header fields against what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarriTor;
using GarriTor.Reader;
using GarriTor.Writer;
using Xunit;

public class AVIWriterTests
{
    // The chunks from start to end: id, where the chunk starts, its data.
    static List<(string Id, int At, byte[] Data)> Chunks(byte[] f, int start, int end)
    {
        List<(string, int, byte[])> chunks = new List<(string, int, byte[])>();
        // Each chunk is a 4-byte ASCII id, a little-endian Int32 size and the data; the loop stops
        // once fewer than 8 header bytes remain before end.
        while (start + 8 <= end)
        {
            int size = BitConverter.ToInt32(f, start + 4);
            chunks.Add((Encoding.ASCII.GetString(f, start, 4), start, f[(start + 8)..(start + 8 + size)]));
            // An odd size is followed by one pad byte that the size leaves out: a chunk of size 3
            // starting at 100 puts the next one at 100 + 8 + 3 + 1 = 112.
            start += 8 + size + (size & 1);
        }
        return chunks;
    }

    static string Text(byte[] d, int at) => Encoding.ASCII.GetString(d, at, 4);

    // Reads the file back: the strh and strf of each stream, the movi chunks, the idx1 entries.
    static (List<(byte[] Strh, byte[] Strf)> Streams, List<(string Id, int At, byte[] Data)> Movi, int MoviAt, byte[] Idx1) ReadAvi(string path)
    {
        byte[] f = File.ReadAllBytes(path);
        Assert.Equal(("RIFF", "AVI "), (Text(f, 0), Text(f, 8)));
        // The RIFF size counts everything after its first 8 bytes, so it must equal the file
        // length minus 8.
        Assert.Equal(f.Length - 8, BitConverter.ToInt32(f, 4));
        // Top-level chunks begin after the 12-byte RIFF header of id, size and form type.
        List<(string Id, int At, byte[] Data)> top = Chunks(f, 12, f.Length);
        byte[] hdrl = top.First(c => c.Id == "LIST" && Text(c.Data, 0) == "hdrl").Data;
        // Starting at 4 skips the hdrl list type; each LIST inside is a stream list whose first
        // two chunks are taken as strh and then strf.
        List<(byte[], byte[])> streams = Chunks(hdrl, 4, hdrl.Length).Where(c => c.Id == "LIST")
            .Select(c => Chunks(c.Data, 4, c.Data.Length)).Select(s => (s[0].Data, s[1].Data)).ToList();
        (string Id, int At, byte[] Data) movi = top.First(c => c.Id == "LIST" && Text(c.Data, 0) == "movi");
        // Movi chunks start 12 bytes into the LIST, past its header and type, and end with its
        // data; MoviAt points at the movi type field, the base idx1 offsets are measured from, and
        // idx1 is taken as the last top-level chunk.
        return (streams, Chunks(f, movi.At + 12, movi.At + 8 + movi.Data.Length), movi.At + 8, top.Last().Data);
    }

    /// <summary>
    /// Marks the first frame written and every second one after it as key, across all tracks, and
    /// returns the frames in writing order for comparison.
    /// </summary>
    static List<MediaPackage> Copy(GarriTor.Reader.Reader reader, TrackInfo[] tracks, string avi)
    {
        List<MediaPackage> written = new List<MediaPackage>();
        using AVIWriter writer = new AVIWriter(avi);
        Assert.True(writer.Init());
        foreach (TrackInfo t in tracks)
        {
            foreach (MediaPackage p in FLVReaderTests.ReadAll(reader, t.TrackNumber))
            {
                Assert.True(writer.WriteTrack(t, p, written.Count % 2 == 0));
                written.Add(p);
            }
            writer.EndTrack(t);
        }
        return written;
    }

    [Fact]
    public void WritesTheFramesOfFlvAndMp4Files()
    {
        string avi = Path.GetTempFileName();
        using FLVReader flv = new FLVReader { FileName = FLVReaderTests.Data("flv1_mp3.flv") };
        Assert.True(flv.Init());
        List<MediaPackage> written = Copy(flv, new[] { flv.GetTrack(0), flv.GetTrack(1) }, avi);
        var file = ReadAvi(avi);
        Assert.Equal(2, file.Streams.Count);
        (byte[] strh, byte[] strf) = file.Streams[0];
        // strh: type, handler, scale, rate, length; strf: WAVEFORMATEX.
        Assert.Equal(("auds", 576, 22050), (Text(strh, 0), BitConverter.ToInt32(strh, 20), BitConverter.ToInt32(strh, 24)));
        Assert.Equal((0x55, 1, 22050), (BitConverter.ToInt16(strf, 0), BitConverter.ToInt16(strf, 2), BitConverter.ToInt32(strf, 4)));
        (strh, strf) = file.Streams[1];
        // For video, the length at dword 32 is 30, the same frame count FLVReaderTests reads from
        // this file; in strf, width and height sit at 4 and 8 and the compression code at 16.
        Assert.Equal(("vids", "FLV1", 30), (Text(strh, 0), Text(strh, 4), BitConverter.ToInt32(strh, 32)));
        Assert.Equal((64, 48, "FLV1"), (BitConverter.ToInt32(strf, 4), BitConverter.ToInt32(strf, 8), Text(strf, 16)));
        Assert.Equal(117, BitConverter.ToInt32(file.Streams[0].Strh, 32));
        Assert.Equal(written.Count, file.Movi.Count);
        // Each idx1 entry takes 16 bytes: id, flags, offset and size.
        Assert.Equal(written.Count * 16, file.Idx1.Length);
        for (int i = 0; i < written.Count; i++)
        {
            Assert.Equal(written[i].Buffer, file.Movi[i].Data);
            Assert.Equal(file.Movi[i].Id, Text(file.Idx1, 16 * i));
            // Flags come out as 0x10 exactly for the frames written with the key flag true, the
            // even positions Copy chose.
            Assert.Equal(i % 2 == 0 ? 0x10 : 0, BitConverter.ToInt32(file.Idx1, 16 * i + 4));
            // Subtracting MoviAt from the chunk's file position must give the offset stored in the
            // index.
            Assert.Equal(file.Movi[i].At - file.MoviAt, BitConverter.ToInt32(file.Idx1, 16 * i + 8));
        }

        using MP4Reader mp4 = new MP4Reader(FLVReaderTests.Data("h264_aac.mp4"));
        // Writing to the same temp path replaces the earlier file; stream 0 is now the MP4's video
        // track.
        Copy(mp4, new[] { mp4[0], mp4[1] }, avi);
        file = ReadAvi(avi);
        Assert.Equal(("H264", 10000), (Text(file.Streams[0].Strh, 4), BitConverter.ToInt32(file.Streams[0].Strh, 24)));
        // H.264 and AAC carry their decoder configuration after the format.
        Assert.Equal(mp4[0].Video.DecoderData, file.Streams[0].Strf[40..]);
        Assert.Equal((0xFF, 1024), (BitConverter.ToInt16(file.Streams[1].Strf, 0), BitConverter.ToInt32(file.Streams[1].Strh, 20)));
        // WAVEFORMATEX takes 18 bytes, so the AAC configuration follows at 18, as the H.264 one
        // follows the 40-byte bitmap header.
        Assert.Equal(mp4[1].Audio.DecoderData, file.Streams[1].Strf[18..]);
        // Ids are the two-digit stream number plus dc for video or wb for audio; with video
        // written first, index 10 being 01wb means the video track gave at most ten frames.
        Assert.Equal(("00dc", "01wb"), (file.Movi[0].Id, file.Movi[10].Id));
        File.Delete(avi);
    }

    [Fact]
    public void EndingAndErrors()
    {
        // The constructor opens the output path, so a missing folder throws at construction.
        Assert.Throws<DirectoryNotFoundException>(() => new AVIWriter("/no/such/folder/out.avi"));
        string avi = Path.GetTempFileName();
        TrackInfo track = new TrackInfo { TrackCategory = TrackCategories.Video, TrackType = TrackTypes.JPEG, Video = new VideoTrack { Width = 2, Height = 2 } };
        MediaPackage frame = new MediaPackage { Buffer = new byte[] { 1, 2, 3 } };
        using (AVIWriter writer = new AVIWriter(avi))
        {
            // Writes are refused until Init has succeeded.
            Assert.False(writer.WriteTrack(track, frame));
            // Ending a track the writer has never seen does not throw.
            writer.EndTrack(new TrackInfo { TrackNumber = 9 });
            Assert.True(writer.Init());
            // A second Init is refused.
            Assert.False(writer.Init());
            Assert.True(writer.WriteTrack(track, frame));
            writer.EndTrack(track);
            // Once its track has ended, a further frame for it is refused.
            Assert.False(writer.WriteTrack(track, frame));
            // The using block disposes it a second time.
            writer.Dispose();
        }
        // After disposal the file reads back with one stream, handler MJPG for the JPEG type,
        // length 1 and the single three-byte frame.
        var file = ReadAvi(avi);
        Assert.Single(file.Streams);
        Assert.Equal(("MJPG", 1), (Text(file.Streams[0].Strh, 4), BitConverter.ToInt32(file.Streams[0].Strh, 32)));
        Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(file.Movi).Data);
        File.Delete(avi);
    }

    [Fact]
    public void MuxerRules()
    {
        string avi = Path.GetTempFileName();
        TrackInfo video = new TrackInfo { TrackNumber = 4, TrackCategory = TrackCategories.Video, TrackType = TrackTypes.VP6, Video = new VideoTrack() };
        TrackInfo audio = new TrackInfo { TrackNumber = 2, TrackCategory = TrackCategories.Audio, TrackType = TrackTypes.MP3, Audio = new AudioTrack { SampleFrequency = 44100, Channels = 2 } };
        using (AVIWriter writer = new AVIWriter(avi))
        {
            // Return values go unchecked here; only the file content is tested.
            writer.Init();
            writer.WriteTrack(video, new MediaPackage { Buffer = new byte[] { 7 } });
            writer.WriteTrack(audio, new MediaPackage { Buffer = new byte[] { 8, 9, 10 } });
            writer.WriteTrack(video, new MediaPackage { Buffer = new byte[] { 11, 12 } });
        }
        var file = ReadAvi(avi);
        // One stream number per track, in the order the tracks joined.
        Assert.Equal(new[] { "00dc", "01wb", "00dc" }, file.Movi.Select(c => c.Id));
        // VP6 maps to VP6F, and the 44100 Hz MP3 stream gets scale 1152 where the 22050 Hz one
        // above got 576.
        Assert.Equal(("VP6F", 1152), (Text(file.Streams[0].Strh, 4), BitConverter.ToInt32(file.Streams[1].Strh, 20)));
        // Odd sizes are padded to even ones; the index keeps the real size.
        Assert.Equal(new[] { 0, 10, 22 }, file.Movi.Select(c => c.At - file.Movi[0].At));
        // The size field at offset 12 of each entry holds 1, 3 and 2, the lengths without padding.
        Assert.Equal(new[] { 1, 3, 2 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt32(file.Idx1, 16 * i + 12)));
        File.Delete(avi);
    }
}
