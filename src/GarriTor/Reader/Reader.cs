namespace GarriTor.Reader
{
    /// <summary>
    /// What every media file reader offers: its tracks' frames in order, and seeking.
    /// </summary>
    public interface Reader
    {
        MediaPackage GetNextFrame(uint track);
        uint TrackCount { get; }
        string FileName { get; }
        double Position { set; }
    }
}
