using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using GarriTor;
using Support;


namespace GarriTor.Reader
{
    public class FLVReader : Reader, IDisposable
    {
        #region Members & Init
        /// <summary>
        /// Makes Dispose(bool) act only once.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// Set only at the end of a successful Init; while false, ReadNextTagType copies every tag
        /// it reads into FrameBuffer.
        /// </summary>
        bool initialized = false;
        Stream _Stream = null;
        BinaryReader br = null;
        /// <summary>
        /// Number of tracks found by Init (0, 1 or 2), and the length Tracks is resized to.
        /// </summary>
        uint _trackcount = 0;

        /// <summary>
        /// Time in seconds of the last tag read by ReadNextTagType or found by a seek; Init leaves
        /// it at 1.
        /// </summary>
        double pos = 0;

        /// <summary>
        /// One TagQueue per track, indexed by track number; audio, when present, is always set up
        /// first and so gets index 0.
        /// </summary>
        TagQueue[] Tracks = new TagQueue[2];

        /// <summary>
        /// First tag after the header; its ObjectValues supply sample rate, channels, size and
        /// duration for the tracks.
        /// </summary>
        public FLVTag ScriptDataTag = null;

        /// <summary>
        /// Stream position just after the metadata tag, recorded only for non-HTTP input; the
        /// Position setter rewinds to it.
        /// </summary>
        long StreamStart;

        WebClient wc = null;

        bool httpstream = false;

        /// <summary>
        /// Tags read before their track exists, or whose type has no track; Init searches it for a
        /// key frame and then redistributes it.
        /// </summary>
        List<FLVTag> FrameBuffer = new List<FLVTag>();

        DelegateManager DM = new DelegateManager();

        /// <summary>
        /// Status reported for non-seekable streams; ReadBytes sets EOS when a full tag header can
        /// no longer be read.
        /// </summary>
        private TrackStatus TStatus;

        #endregion

        #region Contructor and (internal) destructors

        /// <summary>
        /// Tracks starts as two null slots until Init resizes it to the number of tracks found.
        /// </summary>
        public FLVReader()
        {
            initialized = false;
            pos = 0;
            Tracks = new TagQueue[2];
            httpstream = false;
            FrameBuffer = new List<FLVTag>();
        }
        /// <summary>
        /// The finalizer passes false, so it only marks the reader disposed and does not close the
        /// stream.
        /// </summary>
        ~FLVReader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Closes the reader and stream, then suppresses finalization since nothing is left to
        /// release.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Streams are closed only when disposing is true; a second call does nothing.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Close();
                }
                disposed = true;
            }
        }
        #endregion

        string _filename;
        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }
        /// <summary>
        /// Returns null when the track number is out of range or the stream ends before a tag of
        /// the wanted kind arrives.
        /// </summary>
        public MediaPackage GetNextFrame(uint track)
        {
            TagQueue tp = GetTrackPackage(track);
            if (tp == null)
                return null;

            MediaPackage mp;
            FLVTag FLVpack;

            //Take the next FLVTag queued for this track
            FLVpack = tp.Dequeue();

            //Read from the stream until a tag of this track arrives, pass other tags on
            while (FLVpack == null)
            {
                // Tags of the other kind go to their own queue (or to FrameBuffer if no track
                // takes them), so a later call for that track finds them without rereading.
                FLVpack = ReadNextTag();
                if (FLVpack == null)
                    return null;

                if (tp.Track.TrackCategory == TrackCategories.Audio)
                {
                    if (FLVpack.TagType != FLVTagTypes.AudioData)
                    {
                        SendFrameToDecoder(FLVpack);
                        FLVpack = null;
                    }
                }
                else if (tp.Track.TrackCategory == TrackCategories.Video)
                {
                    if (FLVpack.TagType != FLVTagTypes.VideoData)
                    {
                        SendFrameToDecoder(FLVpack);
                        FLVpack = null;
                    }
                }
                else
                    FLVpack = null;
            }

            //Translate FLVTag to MediaPackage
            mp = new MediaPackage();
            // Tag timestamps are in milliseconds, so 2500 becomes a start time of 2.5 seconds; no
            // end time is derived.
            mp.startTime = FLVpack.TimestampComplete / 1000.0;
            mp.endTime = -1;
            mp.Buffer = FLVpack.Data;
            // The whole FLVTag travels with the package so the caller can reach its codec headers.
            mp.ExtendedInfo = FLVpack;
            return mp;
        }
        /// <summary>
        /// Indexes Tracks directly, without the range check GetNextFrame uses.
        /// </summary>
        public TrackInfo GetTrack(uint track)
        {
            return get_Track(track);
        }
        /// <summary>
        /// The track argument is not used; a seekable stream reports Filling until its position
        /// reaches its length, any other stream reports TStatus.
        /// </summary>
        public TrackStatus GetTrackStatus(uint track)
        {
            if (_Stream.CanSeek == false)
                return TStatus;
            if (_Stream.Position != _Stream.Length)
                return TrackStatus.Filling;
            return TrackStatus.EOS;
        }

        /// <summary>
        /// Initialize the FLVReader on a file.
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            Stream reading = null;
            if (FileName.StartsWith("http://") == true)
            {
                //This is a HTTP stream
                httpstream = true; //Set the HTTP Stream boolean
                wc = new WebClient();
                wc.UseDefaultCredentials = true;
                wc.Headers.Add(HttpRequestHeader.UserAgent, "GarriTor FLV Reader 1.1");
                try
                {
                    // A failed request makes Init return false instead of throwing.
                    reading = wc.OpenRead(FileName); //Try to read the HTTP stream.
                }
                catch(Exception)
                {
                    return false;
                }
            }
            else
            {
                // This open has no catch, so a missing file throws from FileStream rather than
                // returning false.
                reading = new FileStream(FileName, FileMode.Open); 
                httpstream = false;
            }
            return Init(reading);
        }
        /// <summary>
        /// Initialize the FLVReader with a custom Stream.
        /// </summary>
        /// <param name="CustomStream"></param>
        /// <returns></returns>
        public bool Init(Stream CustomStream)
        {
            // A second call returns false and leaves the first stream in use.
            if (initialized == true)
                return false; //Why would you init a stream twice?

            _Stream = CustomStream;

            TStatus = TrackStatus.Filling;

            // Every later read goes through this BinaryReader, so the stream must stay open for
            // the reader's lifetime.
            br = new BinaryReader(_Stream);

            //Header Structure
            //3 Bytes FLV
            //1 Byte Version = 0x01
            //1 Byte Flag Audio
            //4 Bytes HeaderLength (always 9 here)
            //Store everything in a 9 Bytes Array

            int arrsize = 9;
            byte[] header = new byte[arrsize];
            // A single Read must return all nine header bytes; otherwise the stream is closed and
            // Init fails.
            int bytesread = br.Read(header, 0, arrsize);
            if (bytesread != arrsize)
            {
                Close();
                return false;
            }
            // The first three bytes must match the FLV signature given in the header comment
            // above.
            if (header[0] != 0x46 || header[1] != 0x4C || header[2] != 0x56)
            {
                Close();
                return false;
            }
            //I only want to know if there's Audio and/or Video...
            bool HasAudio = (header[4] & 4) == 4 ? true : false;
            // header[4] is the flags byte, where value 4 marks audio and 1 marks video, so 0x05
            // sets both and 0x01 only video.
            bool HasVideo = (header[4] & 1) == 1 ? true : false; 
            //Skip the rest of the Header, it's unimportant...
            SkipBytes(4);

            //Extract the MetaData Tag
            byte[] ScriptDataFLVPack1 = ReadBytes(); 

            // ReadBytes returns null when the stream ends before a complete tag.
            if (ScriptDataFLVPack1 == null)
            {
                Close();
                return false;
            }

            uint offset = (uint)0;

            // The first tag is parsed from offset 0 of its own byte array and stored as the
            // metadata tag.
            FLVTag ScriptData = new FLVTag(ScriptDataFLVPack1, ref offset);
            ScriptDataTag = ScriptData;

            // Recorded after the metadata tag so a seek rereads from the first media tag.
            if (httpstream == false)
                StreamStart = _Stream.Position;

            if (HasAudio == true)
            {
                // Reads forward to the first audio tag; any video tags passed on the way stay in
                // FrameBuffer for the video search below.
                FLVTag AudioDataTag = ReadNextTagType(FLVTagTypes.AudioData);
                if (AudioDataTag == null)
                {
                    Close();
                    return false; //Found no Audio Tag??
                }

                // Audio is handled before video, so it always takes index 0; with both kinds
                // present Tracks ends with length 2.
                _trackcount++;
                Array.Resize(ref Tracks, (int)_trackcount);

                TrackInfo track = new TrackInfo();
                track.Audio = new AudioTrack();
                track.TrackNumber = TrackCount - 1;
                track.TrackCategory = TrackCategories.Audio;
                Tracks[TrackCount -1] = new TagQueue(track);

                //Determine Codec
                switch (AudioDataTag.audioTag.Format)
                {
                    // AAC decoder data is copied only when the first audio tag is a sequence
                    // header; otherwise it stays unset.
                    case FLVSoundFormats.AAC:
                        track.TrackType = TrackTypes.AAC;

                        //AAC Raw packet can be the AAC Config data...
                        if (AudioDataTag.audioTag.AACType == AACPacketType.SequenceHeader)
                            if (AudioDataTag.Data != null)
                            {
                                track.Audio.DecoderData = new byte[AudioDataTag.Data.Length];
                                AudioDataTag.Data.CopyTo(track.Audio.DecoderData, 0);
                            }

                        break;
                    // For MP3 the first audio tag's payload is copied as decoder data whatever it
                    // holds.
                    case FLVSoundFormats.MP3:
                        track.TrackType = TrackTypes.MP3;
                        if (AudioDataTag.Data != null)
                        {
                            track.Audio.DecoderData = new byte[AudioDataTag.Data.Length];
                            AudioDataTag.Data.CopyTo(track.Audio.DecoderData, 0);
                        }
                        break;
                    case FLVSoundFormats.Speex:
                        track.TrackType = TrackTypes.Speex;
                        break;
                    default:
                        track.TrackType = TrackTypes.Unknown;
                        break;
                }
                // Sample size is fixed at 16 bits, whatever the tag's SampleSize says.
                track.Audio.BitsPerSample = 16; //Most of the time
                //FLV does not contain a way to retrieve the correct channel count and frequency.
                //So using the Tag, we guess...
                track.Audio.Channels = AudioDataTag.audioTag.Channels == ChannelMode.sndMono ? 1 : 2;

                // Rates outside these four values leave SampleFrequency at its default; 5.5 kHz
                // maps to 5500.
                switch (AudioDataTag.audioTag.Khz)
                {
                    case KHzValues.Khz_11:
                        track.Audio.SampleFrequency = 11025;
                        break;
                    case KHzValues.Khz_22:
                        track.Audio.SampleFrequency = 22050;
                        break;
                    case KHzValues.Khz_44:
                        track.Audio.SampleFrequency = 44100;
                        break;
                    case KHzValues.Khz_5_5:
                        track.Audio.SampleFrequency = 5500;
                        break;
                }

                //Check the Script Tag for reliable information
                if (ScriptData.ObjectValues.ContainsKey("audiosamplerate"))
                    track.Audio.SampleFrequency = (int)(double)ScriptData.ObjectValues["audiosamplerate"].DataValue;

                // Metadata numbers are stored as doubles, so they are unboxed as double and then
                // truncated, e.g. 44100.0 becomes 44100; these values replace the guesses made
                // from the tag.
                if (ScriptData.ObjectValues.ContainsKey("audiochannels"))
                    track.Audio.Channels = (int)(double)ScriptData.ObjectValues["audiochannels"].DataValue;

                if (ScriptData.ObjectValues.ContainsKey("audiochannels"))
                    track.Audio.Channels = (int)(double)ScriptData.ObjectValues["audiochannels"].DataValue;

                // Duration is copied from metadata as is; with no "duration" key it stays unset.
                if (ScriptData.ObjectValues.ContainsKey("duration"))
                    track.Audio.Duration = (double)ScriptData.ObjectValues["duration"].DataValue;
            }
            if (HasVideo == true)
            {
                // A key frame may already have been read during the audio scan, and those bytes
                // are no longer in the stream, so FrameBuffer is searched first.
                FLVTag VideoDataTag = null;

                //First seek the framebuffer for a Key-frame
                foreach (FLVTag ft in FrameBuffer)
                {
                    if (ft.TagType == FLVTagTypes.VideoData)
                        if (ft.videoTag.FrameType == FLVFrameTypes.KeyFrame)
                        {
                            VideoDataTag = ft;
                            break;
                        }
                }
                //Now read Key frames until we actually get one.
                if (VideoDataTag == null)
                {
                    // Non-key video frames read here are kept in FrameBuffer; if the stream ends
                    // first, Init closes the stream and fails even when an audio track was already
                    // set up.
                    do
                    {
                        VideoDataTag = ReadNextTagType(FLVTagTypes.VideoData);
                        if (VideoDataTag == null)
                        {
                            Close();
                            return false; //Found no Video Tag
                        }
                    }
                    while (VideoDataTag.videoTag.FrameType != FLVFrameTypes.KeyFrame);
                }

                // The video track gets index 1 when an audio track exists and index 0 otherwise.
                _trackcount++;
                Array.Resize(ref Tracks, (int)_trackcount);

                TrackInfo track = new TrackInfo();
                track.Video = new VideoTrack();
                track.TrackCategory = TrackCategories.Video;
                track.TrackNumber = TrackCount - 1;
                Tracks[TrackCount - 1] = new TagQueue(track);

                //Determine Codec
                switch (VideoDataTag.videoTag.Format)
                {
                    case FLVVideoFormats.AVC:
                        track.TrackType = TrackTypes.H264;
                        // H.264 decoder data is copied only when the first key frame found is an
                        // AVC sequence header.
                        if (VideoDataTag.videoTag.AVC.AVCType == AVCPacketType.SequenceHeader)
                            if (VideoDataTag.Data != null)
                            {
                                track.Video.DecoderData = new byte[VideoDataTag.Data.Length];
                                VideoDataTag.Data.CopyTo(track.Video.DecoderData, 0);
                            }
                        break;
                    case FLVVideoFormats.JPEG:
                        track.TrackType = TrackTypes.JPEG;
                        break;
                    case FLVVideoFormats.ScreenVideo:
                        track.TrackType = TrackTypes.ScreenVideo;
                        break;
                    case FLVVideoFormats.ScreenV2:
                        track.TrackType = TrackTypes.ScreenVideoV2;
                        break;
                    case FLVVideoFormats.SorensonH263:
                        track.TrackType = TrackTypes.FLV;
                        // For Sorenson H.263 the key frame's whole payload becomes decoder data.
                        if (VideoDataTag.Data != null)
                        {
                            track.Video.DecoderData = new byte[VideoDataTag.Data.Length];
                            VideoDataTag.Data.CopyTo(track.Video.DecoderData, 0);
                        }
                        break;
                    case FLVVideoFormats.VP6:
                        track.TrackType = TrackTypes.VP6;
                        break;
                    case FLVVideoFormats.VP6A:
                        track.TrackType = TrackTypes.VP6_A;
                        break;
                    default:
                        track.TrackType = TrackTypes.Unknown;
                        break;
                }

                //Check the Script Tag for reliable information
                if (ScriptData.ObjectValues.ContainsKey("width"))
                    track.Video.Width = (int)(double)ScriptData.ObjectValues["width"].DataValue;

                if (ScriptData.ObjectValues.ContainsKey("height"))
                    track.Video.Height = (int)(double)ScriptData.ObjectValues["height"].DataValue;

                if (ScriptData.ObjectValues.ContainsKey("duration"))
                    track.Video.Duration = (double)ScriptData.ObjectValues["duration"].DataValue;


                // "framerate" wins over "videoframerate" when both keys are present.
                if (ScriptData.ObjectValues.ContainsKey("framerate"))
                    track.Video.Framerate = (double)ScriptData.ObjectValues["framerate"].DataValue;
                else if (ScriptData.ObjectValues.ContainsKey("videoframerate"))
                    track.Video.Framerate = (double)ScriptData.ObjectValues["videoframerate"].DataValue;
            }

            // A copy is iterated because SendFrameToDecoder adds tags with no matching track back
            // into FrameBuffer; the Clear then drops those, so buffered metadata tags and tags of
            // a kind with no track are discarded, while the first audio tag and first key frame
            // become the first frames their tracks return.
            foreach (FLVTag ft in FrameBuffer.ToArray())
                SendFrameToDecoder(ft);
            FrameBuffer.Clear();

            // The scan moved pos to the timestamp of the last tag read; it is reset here.
            pos = 1;
            initialized = true;
            return true;
        }

        /// <summary>
        /// Reading gives the last timestamp in seconds; setting it seeks, except on HTTP input,
        /// where the value is ignored.
        /// </summary>
        public double Position
        {
            get
            {
                return pos;
            }
            set
            {
                if (httpstream == true)
                    return; // Cannot seek a HTTP stream
                lock(_Stream)
                {
                    // All queues are emptied, keeping their TrackInfo, and reading restarts at
                    // StreamStart; tags passed over are discarded, not queued.
                    pos = 0;
                    for (int i = 0; i < Tracks.Length; i++)
                        Tracks[i] = new TagQueue(Tracks[i].Track);
                    _Stream.Position = StreamStart;
                    FLVTag ft = null;
                    while (true)
                    {
                        ft = ReadNextTag();
                        if (ft == null)
                            break;
                        // The condition amounts to diff < 1, so reading stops at the first tag
                        // later than value - 1; seeking to 10 over tags at 8.5 and 9.2 stops at
                        // 9.2, whatever its frame type.
                        double diff = value - ft.TimestampCompleteSeconds;
                        if (Math.Abs(diff) < 1.0 || diff < -1.0)
                            break;
                    }
                    // If the stream ends first, pos stays 0 and every queue stays empty.
                    if (ft != null)
                    {
                        SendFrameToDecoder(ft);
                        pos = ft.TimestampCompleteSeconds;
                    }
                }
            }
        }
        public uint TrackCount
        {
            get
            {
                return _trackcount;
            }
        }
        public TrackInfo get_Track(uint index)
        {
            TagQueue pack = Tracks[index];

            return pack.Track;
        }

        #region Internal FLV computing functions

        /// <summary>
        /// Returns one whole tag as an array: the 11-byte tag header, the payload and the trailing
        /// 4-byte previous-tag size; a short header sets TStatus to EOS, while a short body returns
        /// null without changing it.
        /// </summary>
        private byte[] ReadBytes()
        {
            //This function reads a packet from the FLV. A set amount of bytes is
            //read first which contain data length. After which the full FLV packet
            //is assembled.
            lock (_Stream)
            {
                byte[] header = new byte[11];
                int i = ReadBytes(header, 0, 11);

                if (i != 11)
                {
                    TStatus = TrackStatus.EOS;
                    return null;
                }

                // Byte 0 of the tag header is the tag type; bytes 1 to 3 hold the payload size.
                uint offset = 1;
                int length = (int)Convert(header, ref offset);

                length += 4; //4 bytes Previoustaglength

                // A payload size of 256 gives an array of 11 + 256 + 4 = 271 bytes, with the
                // header bytes kept in place.
                Array.Resize(ref header, 11 + length);

                i = ReadBytes(header, 11, length);
                if (i != length)
                    return null;

                return header;
            }
        }
        /// <summary>
        /// Reads tags until one of the given type appears, updating pos with each; returns null at
        /// the end of data.
        /// </summary>
        private FLVTag ReadNextTagType(FLVTagTypes type)
        {
            while (true)
            {
                byte[] h = ReadBytes();
                
                if (h == null)
                    return null;

                uint os = 0;

                FLVTag ft = new FLVTag(h, ref os);
                pos = ft.TimestampCompleteSeconds;

                // Before Init finishes, every tag read is buffered, matching or not, so nothing
                // read during the scan is lost.
                if (initialized == false)
                    FrameBuffer.Add(ft);

                if (ft.TagType == type)
                    return ft;
            }
        }
        /// <summary>
        /// Unlike ReadNextTagType, this neither updates pos nor buffers the tag.
        /// </summary>
        private FLVTag ReadNextTag()
        {
            byte[] h = ReadBytes();
            if (h == null)
                return null;

            uint os = 0;

            FLVTag ft = new FLVTag(h, ref os);
            return ft;
        }
        /// <summary>
        /// Both fields are nulled, so a second Close does nothing.
        /// </summary>
        private void Close()
        {
            if (br != null)
            {
                br.Close();
                br = null;
            }
            if (_Stream != null)
            {
                _Stream.Close();
                _Stream = null;
            }
        }

        /// <summary>
        /// Returns null for any index not below TrackCount.
        /// </summary>
        private TagQueue GetTrackPackage(uint track)
        {
            if (track < 0 || track >= TrackCount)
                return null;
            return Tracks[track];
        }
        /// <summary>
        /// Routes a tag to the queue whose category matches its type; a tag with no such queue goes
        /// to FrameBuffer.
        /// </summary>
        private void SendFrameToDecoder(FLVTag Frame)
        {
            if (Frame == null)
                return;

            TagQueue track = GetFirstOfTrackType(Frame.TagType);
            if (track != null)
                track.Enqueue(Frame);
            else
                FrameBuffer.Add(Frame);
        }
        /// <summary>
        /// Returns the first matching queue, skipping empty slots; audio tags match Audio tracks
        /// and video tags match Video tracks.
        /// </summary>
        private TagQueue GetFirstOfTrackType(FLVTagTypes type)
        {
            foreach (TagQueue Track in Tracks)
            {
                if (Track == null)
                    continue;

                if (type == FLVTagTypes.VideoData && Track.Track.TrackCategory == TrackCategories.Video)
                    return Track;

                if (type == FLVTagTypes.AudioData && Track.Track.TrackCategory == TrackCategories.Audio)
                    return Track;
            }

            return null;
        }
        /// <summary>
        /// Uses a single Read, and the number of bytes actually read is not checked.
        /// </summary>
        private void SkipBytes(int count)
        {
            byte[] skip = new byte[count];
            br.Read(skip,0,count);
        }
        /// <summary>
        /// File input gets one Read call per request, so a short result means end of data; HTTP
        /// input keeps reading, e.g. 300 bytes arriving as 200 then 100 take two calls and return
        /// 300.
        /// </summary>
        private int ReadBytes(byte[] Buffer, int offset, int count)
        {
            //Sometimes Stream.Read returns before it has read all bytes.
            int trytoread = 10; //If no Stream progress in 10 tries : EOS.
            int readedtotal = 0;

            while (readedtotal != count)
            {
                //Read the required amount into the buffer
                readedtotal += br.Read(Buffer, readedtotal + offset, count - readedtotal);

                if (httpstream == false)
                    break;

                // The counter drops on every pass, progress or not, so at most ten Read calls are
                // made before a partial count is returned.
                trytoread--;

                if (trytoread == 0)
                    break;
            }

            //Return the amount of bytes actually read.
            return readedtotal;
        }

        /// <summary>
        /// Reads three big-endian bytes and moves Offset past them; 0x00 0x01 0x2C gives 300.
        /// </summary>
        uint Convert(byte[] Source, ref uint Offset)
        {
            //This function converts a Big Endian 3 byte value to UInt32
            uint l = (uint)Source[Offset++] << 16;
            uint m = (uint)Source[Offset++] << 8;
            uint n = Source[Offset++];

            return l | m | n;
        }
        #endregion
    }
}
