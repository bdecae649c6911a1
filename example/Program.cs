// Prints the tracks of an .flv file (a path or an http:// URL) and its first frames.
using System;
using GarriTor;
using GarriTor.Reader;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <file.flv | http://...>");
    return 1;
}

FLVReader flv = new FLVReader();
flv.FileName = args[0];
if (!flv.Init())
{
    Console.WriteLine("not an FLV: " + args[0]);
    return 1;
}
Reader reader = flv;
TrackInfo[] tracks = new TrackInfo[reader.TrackCount];
for (uint i = 0; i < tracks.Length; i++)
    tracks[i] = flv.GetTrack(i);

foreach (TrackInfo t in tracks)
{
    if (t.TrackCategory == TrackCategories.Audio)
        Console.WriteLine($"track {t.TrackNumber}: {t.TrackCategory} {t.TrackType} {t.Audio.SampleFrequency} Hz, {t.Audio.Channels} channel(s)");
    else
        Console.WriteLine($"track {t.TrackNumber}: {t.TrackCategory} {t.TrackType} {t.Video.Width}x{t.Video.Height} at {t.Video.Framerate} fps");
    for (int n = 0; n < 5; n++)
    {
        MediaPackage frame = reader.GetNextFrame(t.TrackNumber);
        if (frame == null)
            break;
        Console.WriteLine($"  frame at {frame.startTime:0.000} s, {frame.Buffer.Length} bytes");
    }
}
return 0;
