/*
 * Exercises FLVReader and FLVTag against sample files in a data folder next to the test binary, an
 * in-memory copy with a renamed metadata key, a local HTTP server and hand-built tag bytes. Data
 * resolves sample paths, Open builds a reader by file name and requires Init to succeed, and
 * ReadAll pulls frames from one track until GetNextFrame returns null; AVIWriterTests reuses Data
 * and ReadAll. The tests cover track and metadata discovery, frame order and end-of-stream status,
 * seeking, and the header fields and AMF values FLVTag parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GarriTor;
using GarriTor.Reader;
using Xunit;

public class FLVReaderTests
{
    internal static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    static FLVReader Open(string name)
    {
        FLVReader r = new FLVReader();
        r.FileName = Data(name);
        Assert.True(r.Init());
        return r;
    }

    /// <summary>
    /// Stops at the first null, so the list holds every frame the track gives up to its end.
    /// </summary>
    internal static List<MediaPackage> ReadAll(GarriTor.Reader.Reader r, uint track)
    {
        List<MediaPackage> frames = new List<MediaPackage>();
        for (MediaPackage p = r.GetNextFrame(track); p != null; p = r.GetNextFrame(track))
            frames.Add(p);
        return frames;
    }

    [Fact]
    public void OpensFromPathWithTracksAndMetadata()
    {
        using FLVReader r = Open("flv1_mp3.flv");
        Assert.Equal(2u, r.TrackCount);
        TrackInfo audio = r.GetTrack(0), video = r.GetTrack(1);
        Assert.Equal(TrackCategories.Audio, audio.TrackCategory);
        Assert.Equal(TrackTypes.MP3, audio.TrackType);
        Assert.Equal(22050, audio.Audio.SampleFrequency);
        Assert.Equal(1, audio.Audio.Channels);
        Assert.Equal(TrackCategories.Video, video.TrackCategory);
        Assert.Equal(TrackTypes.FLV, video.TrackType);
        Assert.Equal((64, 48, 10.0), (video.Video.Width, video.Video.Height, video.Video.Framerate));
        // Duration is compared to one decimal place.
        Assert.Equal(3.0, (double)r.ScriptDataTag.ObjectValues["duration"].DataValue, 1);
        Assert.Equal("Lavf59.27.100", r.ScriptDataTag.ObjectValues["encoder"].DataValue);

        // Without a framerate entry the frame rate stays unknown.
        byte[] file = File.ReadAllBytes(Data("flv1_mp3.flv"));
        // ASCII decoding maps each byte to one char, so the string index is also the byte index.
        int at = System.Text.Encoding.ASCII.GetString(file).IndexOf("framerate");
        // Changing the first letter renames the key, so the reader no longer finds a framerate
        // entry.
        file[at] = (byte)'F';
        using FLVReader noRate = new FLVReader();
        // Init also accepts a stream in place of FileName.
        Assert.True(noRate.Init(new MemoryStream(file)));
        Assert.Equal(0.0, noRate.GetTrack(1).Video.Framerate);
    }

    [Fact]
    public void OpensFromStreamWithDecoderData()
    {
        using FLVReader r = new FLVReader();
        Assert.True(r.Init(File.OpenRead(Data("h264_aac.flv"))));
        TrackInfo audio = r.GetTrack(0), video = r.GetTrack(1);
        Assert.Equal(TrackTypes.AAC, audio.TrackType);
        Assert.Equal(TrackTypes.H264, video.TrackType);
        // AudioSpecificConfig: AAC LC (2), 22050 Hz (index 7), one channel.
        Assert.Equal(0x13, audio.Audio.DecoderData[0]);
        Assert.Equal(0x88, audio.Audio.DecoderData[1]);
        // AVCDecoderConfigurationRecord starts with version 1.
        Assert.Equal(1, video.Video.DecoderData[0]);
    }

    [Fact]
    public async Task OpensFromHttpUrl()
    {
        // Binding to port 0 lets the system pick a free port, which is then released for the
        // HttpListener.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Answers one request with the whole sample file, whatever path is asked for.
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext ctx = await server.GetContextAsync();
            byte[] body = File.ReadAllBytes(Data("flv1_mp3.flv"));
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        using FLVReader r = new FLVReader();
        r.FileName = $"http://127.0.0.1:{port}/flv1_mp3.flv";
        Assert.True(r.Init());
        Assert.Equal(2u, r.TrackCount);
        // Reading over HTTP yields the same 30 video frames as the local file.
        Assert.Equal(30, ReadAll(r, 1).Count);
        // Awaiting the server task surfaces any exception it threw.
        await serve;
    }

    [Fact]
    public void StreamThatIsNotFlvFailsInit()
    {
        using FLVReader r = new FLVReader();
        // Sixty-four zero bytes lack the FLV signature, so Init returns false instead of throwing.
        Assert.False(r.Init(new MemoryStream(new byte[64])));
    }

    [Fact]
    public void FramesComeInFileOrderThenNull()
    {
        using FLVReader r = Open("flv1_mp3.flv");
        // Before any frame is read the track is still Filling.
        Assert.Equal(TrackStatus.Filling, r.GetTrackStatus(0));
        List<MediaPackage> audio = ReadAll(r, 0);
        // The first two frames were the ones swapped when Init queued them out of order.
        Assert.Equal(0.0, audio[0].startTime);
        Assert.Equal(0.026, audio[1].startTime);
        // Start times must rise strictly across the whole audio track.
        for (int i = 1; i < audio.Count; i++)
            Assert.True(audio[i].startTime > audio[i - 1].startTime);
        // Draining the audio track leaves all 30 video frames to be read.
        Assert.Equal(30, ReadAll(r, 1).Count);
        // EOS is reported once GetNextFrame has returned null for the track.
        Assert.Equal(TrackStatus.EOS, r.GetTrackStatus(0));
    }

    [Fact]
    public void PositionSeeksEveryTrackAndDropsQueuedFrames()
    {
        using FLVReader r = Open("flv1_mp3.flv");
        Assert.NotNull(r.GetNextFrame(0));
        Assert.NotNull(r.GetNextFrame(1));
        // Both tracks have given a frame, so their next frames would be early ones; after seeking
        // to 2.0 both come from around 2 seconds instead.
        r.Position = 2.0;
        Assert.InRange(r.GetNextFrame(0).startTime, 1.0, 2.5);
        Assert.InRange(r.GetNextFrame(1).startTime, 1.0, 2.5);
    }

    [Fact]
    public void TagHeaderFieldsAreParsed()
    {
        // Audio tag: 3 bytes of data, timestamp 0x000102 with extension 0x01, AAC raw, 44 kHz,
        // 16-bit, stereo; then the 4 bytes of the previous tag size.
        byte[] audio = { 8, 0, 0, 3, 0, 1, 2, 1, 0, 0, 0, 0xAF, 1, 0x55, 0, 0, 0, 14 };
        uint offset = 0;
        // The 11-byte header is type, 3-byte size, 3-byte timestamp, its extension byte and a
        // 3-byte stream id.
        FLVTag tag = new FLVTag(audio, ref offset);
        Assert.Equal(FLVTagTypes.AudioData, tag.TagType);
        // The extension byte becomes the top byte: 0x01 above 0x000102 gives 0x01000102.
        Assert.Equal(0x01000102, tag.TimestampComplete);
        Assert.Equal(FLVSoundFormats.AAC, tag.audioTag.Format);
        Assert.Equal(KHzValues.Khz_44, tag.audioTag.Khz);
        Assert.Equal(ChannelMode.sndStereo, tag.audioTag.Channels);
        Assert.Equal(AACPacketType.RawData, tag.audioTag.AACType);
        // Of the 3 data bytes, the flags byte 0xAF and the packet type leave one payload byte; the
        // trailing 14 is 11 + 3.
        Assert.Equal(new byte[] { 0x55 }, tag.Data);

        // Video tag: AVC key frame, NALU, composition time 0x000010, two payload bytes.
        byte[] video = { 9, 0, 0, 7, 0, 0, 0, 0, 0, 0, 0, 0x17, 1, 0, 0, 0x10, 0xAA, 0xBB, 0, 0, 0, 18 };
        offset = 0;
        tag = new FLVTag(video, ref offset);
        Assert.Equal(FLVFrameTypes.KeyFrame, tag.videoTag.FrameType);
        Assert.Equal(AVCPacketType.NALU, tag.videoTag.AVC.AVCType);
        Assert.Equal(0x10, tag.videoTag.AVC.CompositionTime);
        // The 7 data bytes minus flags, packet type and 3-byte composition time leave 2; the
        // trailing 18 is 11 + 7.
        Assert.Equal(new byte[] { 0xAA, 0xBB }, tag.Data);

        // A data size larger than the buffer is refused.
        byte[] shortTag = { 8, 0, 0, 50, 0, 0, 0, 0, 0, 0, 0, 0x2E, 1, 0, 0, 0, 0 };
        offset = 0;
        // The size field claims 50 bytes, but only 6 follow the header.
        Assert.Throws<InvalidDataException>(() => new FLVTag(shortTag, ref offset));
    }

    [Fact]
    public void MetadataValuesOfEachTypeAreParsed()
    {
        MemoryStream body = new MemoryStream();
        void Name(string s) { body.WriteByte(0); body.WriteByte((byte)s.Length); body.Write(System.Text.Encoding.ASCII.GetBytes(s)); }
        // In AMF0, marker 2 is a string with a 2-byte big-endian length, the form Name writes.
        body.WriteByte(2); Name("onMetaData");
        // Marker 8 is an ECMA array whose count says 3 though five entries follow; the later ones
        // are still found.
        body.WriteByte(8); body.Write(new byte[] { 0, 0, 0, 3 });
        // A date and a long string, whose values are skipped.
        Name("created"); body.WriteByte(11); body.Write(new byte[10]);
        Name("notes"); body.WriteByte(12); body.Write(new byte[] { 0, 0, 0, 1, 0x79 });
        // Numbers are 8-byte big-endian doubles; BitConverter gives host order, reversed here for
        // a little-endian host.
        Name("width"); body.WriteByte(0); byte[] d = BitConverter.GetBytes(320.0); Array.Reverse(d); body.Write(d);
        Name("stereo"); body.WriteByte(1); body.WriteByte(1);
        Name("encoder"); body.WriteByte(2); Name("x");
        // An empty name followed by marker 9 ends the object.
        body.Write(new byte[] { 0, 0, 9 });
        byte[] data = body.ToArray();
        byte[] tag = new byte[11 + data.Length + 4];
        // Type 18 is script data; only the low size byte is set, which holds while the body stays
        // under 256 bytes.
        tag[0] = 18; tag[3] = (byte)data.Length;
        // The body goes after the 11-byte header, and the last 4 bytes stay zero.
        data.CopyTo(tag, 11);
        uint offset = 0;
        FLVTag t = new FLVTag(tag, ref offset);
        Assert.Equal(320.0, t.ObjectValues["width"].DataValue);
        Assert.Equal(true, t.ObjectValues["stereo"].DataValue);
        Assert.Equal("x", t.ObjectValues["encoder"].DataValue);

        // A script tag of another name is read the same way.
        System.Text.Encoding.ASCII.GetBytes("onCuePoint").CopyTo(tag, 14);
        offset = 0;
        // The name starts at 14, after the marker at 11 and its 2-byte length; onCuePoint has the
        // same ten letters, so the length still fits.
        Assert.Equal(320.0, new FLVTag(tag, ref offset).ObjectValues["width"].DataValue);
    }
}
