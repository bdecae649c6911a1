using System;

namespace GarriTor
{
    /// <summary>
    /// Kind of media a track carries.
    /// </summary>
    public enum TrackCategories
    {
        Audio,
        Video
    }

    /// <summary>
    /// Codec of a track.
    /// </summary>
    public enum TrackTypes
    {
        Unknown,
        AAC,
        MP3,
        Speex,
        H264,
        JPEG,
        ScreenVideo,
        ScreenVideoV2,
        FLV,
        VP6,
        VP6_A
    }

    /// <summary>
    /// Filling while frames are still to come, EOS once the source is read to its end.
    /// </summary>
    public enum TrackStatus
    {
        Filling,
        EOS
    }

    public class AudioTrack
    {
        public byte[] DecoderData;
        public int BitsPerSample;
        public int Channels;
        public int SampleFrequency;
        public double Duration;
    }

    public class VideoTrack
    {
        public byte[] DecoderData;
        public int Width;
        public int Height;
        public double Duration;
        public double Framerate;
    }

    /// <summary>
    /// One track of a media file: Audio is set for audio tracks, Video for video tracks.
    /// </summary>
    public class TrackInfo
    {
        public AudioTrack Audio;
        public VideoTrack Video;
        public uint TrackNumber;
        public TrackCategories TrackCategory;
        public TrackTypes TrackType;
    }

    /// <summary>
    /// One frame: its bytes and its start and end time in seconds (-1 when unknown).
    /// </summary>
    public class MediaPackage
    {
        public double startTime;
        public double endTime;
        public byte[] Buffer;
        public object ExtendedInfo;
    }

    /// <summary>
    /// Holds the callbacks that a wrapper hands to its native object; none are registered in this
    /// build, so there is nothing to release.
    /// </summary>
    public class DelegateManager : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
