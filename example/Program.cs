// Prints the tracks and first frames of an .flv file (a path or an http:// URL) or an .mp4 file,
// or writes its frames into an .avi file,
// or runs an RTSP session (OPTIONS, DESCRIBE, SETUP of each track, PLAY, TEARDOWN) against an
// rtsp:// URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarriTor;
using GarriTor.Reader;
using GarriTor.Writer;
using RTSPManager = GarriTor.RTSP.RTSPManager;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <file.flv | file.mp4 | http://... [out.avi] | rtsp://... [user password]>");
    return 1;
}
if (args[0].StartsWith("rtsp://"))
    return RunRtsp(args[0], args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);

GarriTor.Reader.Reader reader;
TrackInfo[] tracks;
if (args[0].EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
{
    MP4Reader mp4 = new MP4Reader(args[0]);
    reader = mp4;
    tracks = new TrackInfo[reader.TrackCount];
    for (uint i = 0; i < tracks.Length; i++)
        tracks[i] = mp4[i];
}
else
{
    FLVReader flv = new FLVReader();
    flv.FileName = args[0];
    if (!flv.Init())
    {
        Console.WriteLine("not an FLV: " + args[0]);
        return 1;
    }
    reader = flv;
    tracks = new TrackInfo[reader.TrackCount];
    for (uint i = 0; i < tracks.Length; i++)
        tracks[i] = flv.GetTrack(i);
}

foreach (TrackInfo t in tracks)
{
    if (t.TrackCategory == TrackCategories.Audio)
        Console.WriteLine($"track {t.TrackNumber}: {t.TrackCategory} {t.TrackType} {t.Audio.SampleFrequency} Hz, {t.Audio.Channels} channel(s)");
    else
        Console.WriteLine($"track {t.TrackNumber}: {t.TrackCategory} {t.TrackType} {t.Video.Width}x{t.Video.Height} at {t.Video.Framerate} fps");
    for (int n = 0; n < 5 && args.Length < 2; n++)
    {
        MediaPackage frame = reader.GetNextFrame(t.TrackNumber);
        if (frame == null)
            break;
        Console.WriteLine($"  frame at {frame.startTime:0.000} s, {frame.Buffer.Length} bytes");
    }
}
if (args.Length > 1)
{
    // Every frame, in time order, into the AVI file; FLV tags say which video frames are key frames.
    List<(TrackInfo Track, MediaPackage Frame)> frames = new List<(TrackInfo, MediaPackage)>();
    foreach (TrackInfo t in tracks)
        for (MediaPackage frame = reader.GetNextFrame(t.TrackNumber); frame != null; frame = reader.GetNextFrame(t.TrackNumber))
            frames.Add((t, frame));
    using AVIWriter avi = new AVIWriter(args[1]);
    avi.Init();
    foreach ((TrackInfo t, MediaPackage frame) in frames.OrderBy(f => f.Frame.startTime))
        avi.WriteTrack(t, frame, t.TrackCategory == TrackCategories.Audio || (frame.ExtendedInfo as FLVTag)?.videoTag.FrameType == FLVFrameTypes.KeyFrame);
    foreach (TrackInfo t in tracks)
        avi.EndTrack(t);
    Console.WriteLine($"wrote {frames.Count} frames to {args[1]}");
}
return 0;

static int RunRtsp(string url, string user, string password)
{
    using RTSPManager rtsp = new RTSPManager();
    SemaphoreSlim replied = new SemaphoreSlim(0);
    rtsp.OnResponseReceived = reply =>
    {
        Console.Write(reply.ResponseLine.ToString());
        // A 401 is answered by the manager itself when it has credentials; its retry's reply follows.
        if (reply.ResponseLine.ResponseCode != 401 || user == null)
            replied.Release();
    };
    if (user != null)
    {
        rtsp.SetCredentials(user, password);
        rtsp.AutomaticAuthentication = true;
    }
    if (!rtsp.Init("0.0.0.0", 0, url))
        return 1;
    rtsp.Start();
    bool Await() => replied.Wait(5000);
    rtsp.SendOptions();
    rtsp.SendDescribe();
    Await(); Await();
    for (uint i = 0; i < rtsp.GetTrackCount(); i++)
    {
        GarriTor.RTSP.TrackInfo t = rtsp.GetTrackInfo(i);
        Console.WriteLine($"track {i}: {t.mediaAttribute.MediaType}, control {t.trackID}");
        rtsp.Send(rtsp.CreateSetup(t, 5000 + 2 * i));
        Await();
    }
    rtsp.Send(rtsp.CreatePlay(0, 0));
    Await();
    rtsp.Send(rtsp.CreateTeardown());
    Await();
    rtsp.Stop();
    return 0;
}
