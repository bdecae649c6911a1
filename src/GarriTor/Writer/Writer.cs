namespace GarriTor.Writer
{
    /// <summary>
    /// What every media file writer offers: Init starts the file, WriteTrack adds a track's
    /// frames, EndTrack ends a track.
    /// </summary>
    public interface Writer
    {
        bool WriteTrack(TrackInfo track, MediaPackage mediaPack);
        void EndTrack(TrackInfo track);
        bool Init();
    }
}
