/*
 * Checks that MP4Reader opens an MP4 file's tracks, returns each track's samples as frames with
 * exact payloads and back-to-back times, seeks every track at once, and works out sample places
 * and times from the sample tables. Two tests read a fixture file and a CSV of its packets.
 * SampleTableRules builds a one-track file from boxes in code, so that every offset and time is
 * known in advance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarriTor;
using GarriTor.Reader;
using Xunit;

public class MP4ReaderTests
{
    [Fact]
    public void OpensTheTracks()
    {
        using MP4Reader r = new MP4Reader(FLVReaderTests.Data("h264_aac.mp4"));
        Assert.Equal(2u, r.TrackCount);
        TrackInfo video = r[0], audio = r[1];
        Assert.Equal((TrackCategories.Video, TrackTypes.H264), (video.TrackCategory, video.TrackType));
        Assert.Equal((64, 48, 10.0, 1.0), (video.Video.Width, video.Video.Height, video.Video.Framerate, video.Video.Duration));
        Assert.Equal(1, video.Video.DecoderData[0]);
        Assert.Equal(43, video.Video.DecoderData.Length);
        Assert.Equal((TrackCategories.Audio, TrackTypes.AAC), (audio.TrackCategory, audio.TrackType));
        Assert.Equal((22050, 1, 16), (audio.Audio.SampleFrequency, audio.Audio.Channels, audio.Audio.BitsPerSample));
        Assert.Equal(new byte[] { 0x13, 0x88 }, audio.Audio.DecoderData.Take(2));
        // Opening a path that does not exist throws from the constructor itself.
        Assert.Throws<FileNotFoundException>(() => new MP4Reader(FLVReaderTests.Data("missing.mp4")));
    }

    [Fact]
    public void FramesAreTheFilesSamplesInOrder()
    {
        string path = FLVReaderTests.Data("h264_aac.mp4");
        // The whole file is loaded so that each frame can be compared with the bytes at the offset
        // and length the CSV gives.
        byte[] file = File.ReadAllBytes(path);
        // Each packet's track, size and place in the file, as ffprobe gave them.
        int[][] packets = File.ReadAllLines(path + ".csv").Where(l => l.Length > 0)
            .Select(l => l.Split(',').Take(3).Select(int.Parse).ToArray()).ToArray();
        using MP4Reader r = new MP4Reader(path);
        for (uint track = 0; track < 2; track++)
        {
            List<MediaPackage> frames = FLVReaderTests.ReadAll(r, track);
            // The CSV columns are track, size and offset, so expected[i][2] and expected[i][1]
            // below give the span the i-th frame must equal.
            int[][] expected = packets.Where(p => p[0] == track).ToArray();
            Assert.Equal(expected.Length, frames.Count);
            for (int i = 0; i < frames.Count; i++)
            {
                Assert.Equal(file.AsSpan(expected[i][2], expected[i][1]).ToArray(), frames[i].Buffer);
                // Times must be contiguous: the first frame starts at 0, and each later frame
                // starts exactly where the previous one ended.
                Assert.Equal(i == 0 ? 0 : frames[i - 1].endTime, frames[i].startTime);
            }
        }
        // Once track 0 is exhausted, a further read returns null.
        Assert.Null(r.GetNextFrame(0));
    }

    [Fact]
    public void PositionMovesEveryTrack()
    {
        using MP4Reader r = new MP4Reader(FLVReaderTests.Data("h264_aac.mp4"));
        // Reading one audio frame first means the seek must also reset a track that has already
        // advanced.
        r.GetNextFrame(1);
        r.Position = 0.55;
        // At 10 frames a second, video frames start every 0.1 s, so a seek to 0.55 lands on the
        // frame that starts at 0.5.
        Assert.Equal(0.5, r.GetNextFrame(0).startTime, 6);
        MediaPackage audio = r.GetNextFrame(1);
        // The audio frame need not start at 0.55; it must be the frame whose span contains it.
        Assert.True(audio.startTime <= 0.55 && audio.endTime > 0.55);
        r.Position = 0;
        Assert.Equal(0, r.GetNextFrame(1).startTime);
    }

    /// <summary>
    /// Builds a box: a 4-byte big-endian size that counts the 8-byte header, then the 4-character
    /// type, then the payloads joined in order. For example, stts with 24 payload bytes is 32 bytes
    /// long.
    /// </summary>
    static byte[] Box(string type, params byte[][] payload)
    {
        byte[] body = payload.SelectMany(p => p).ToArray();
        return U32((uint)body.Length + 8).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
    }

    /// <summary>
    /// Writes each value as 4 big-endian bytes, so U32(0, c) is the 8-byte form of a co64 entry.
    /// </summary>
    static byte[] U32(params uint[] values) => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();

    [Fact]
    public void SampleTableRules()
    {
        // Six samples of 1 to 6 bytes in four chunks: stsc gives 2 samples a chunk from chunk 1
        // and 1 from chunk 3 on; stts gives three samples of 100 ticks, then three of 200; co64
        // holds the chunk offsets.
        byte[] mdat = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        long[] chunks = { 8, 20, 40, 50 };
        byte[] stbl = Box("stbl",
            Box("stsd", U32(0, 1), Box("xyzw", new byte[78])),
            Box("stts", U32(0, 2, 3, 100, 3, 200)),
            Box("stsc", U32(0, 2, 1, 2, 1, 3, 1, 1)),
            Box("stsz", U32(0, 0, 6, 1, 2, 3, 4, 5, 6)),
            Box("co64", U32(0, 4), chunks.SelectMany(c => U32(0, (uint)c)).ToArray()));
        // mdhd gives a timescale of 1000 and a duration of 900, so 100 ticks are 0.1 s and the
        // track ends at 0.9 s.
        byte[] moov = Box("moov", Box("trak", Box("mdia",
            Box("hdlr", U32(0, 0), Encoding.ASCII.GetBytes("vide"), new byte[12]),
            Box("mdhd", U32(0, 0, 0, 1000, 900), new byte[4]),
            Box("minf", stbl))));
        string path = Path.GetTempFileName();
        // The mdat header fills file bytes 0 to 7 and its payload starts with the value 8, so
        // every file offset below 64 holds its own value.
        File.WriteAllBytes(path, Box("mdat", mdat.Skip(8).ToArray()).Concat(moov).ToArray());
        MP4Reader r = new MP4Reader(path);
        List<MediaPackage> frames = FLVReaderTests.ReadAll(r, 0);
        r.Dispose();
        File.Delete(path);
        // Worked from stsc and stsz: the chunk at 8 holds samples of 1 and 2 bytes (at 8 and 9),
        // the chunk at 20 holds 3 and 4 bytes (at 20 and 23), and the chunks at 40 and 50 hold one
        // sample each.
        long[] offsets = { 8, 9, 20, 23, 40, 50 };
        // The running stts totals over 1000 ticks are 0, 100, 200 and 300, then each step adds
        // 200, giving 500 and 700.
        double[] starts = { 0, 0.1, 0.2, 0.3, 0.5, 0.7 };
        for (int i = 0; i < 6; i++)
        {
            Assert.Equal(mdat.Skip((int)offsets[i]).Take(i + 1), frames[i].Buffer);
            Assert.Equal(starts[i], frames[i].startTime, 6);
        }
        Assert.Equal(0.9, frames[5].endTime, 6);
        // The sample entry type xyzw is not a known codec, so the track type is Unknown.
        Assert.Equal(TrackTypes.Unknown, r[0].TrackType);
    }
}
