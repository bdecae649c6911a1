/*
 * Holds one audio tag's sound format, channels, sample size, rate and AAC packet type.
 */
using GarriTor;

namespace GarriTor.Reader
{
    public class FLVAudioTag
    {
        public FLVSoundFormats Format;
        public ChannelMode Channels;
        public SoundSize SampleSize;
        public KHzValues Khz;
        public AACPacketType AACType;
    }
}
