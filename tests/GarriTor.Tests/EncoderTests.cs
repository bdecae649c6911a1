/*
 * Checks that MP3Encoder, H263Encoder and SpeechEncoder store and return their settings, when
 * their Init is refused or accepted, and what SetRateControl and the SpeechEncoder constructor
 * write into the native object. Native reads the private encoder pointer through reflection, so
 * the tests can inspect raw ints at fixed offsets; it depends on that field name and on the layout
 * as these tests read it.
 */
using System.Reflection;
using GarriTor.Encoder;
using Xunit;

public unsafe class EncoderTests
{
    // The native object behind a wrapper, as its private pointer field holds it.
    static byte* Native(object wrapper) =>
        (byte*)Pointer.Unbox(wrapper.GetType().GetField("encoder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wrapper));

    [Fact]
    public void MP3EncoderKeepsItsSettings()
    {
        MP3Encoder mp3 = new MP3Encoder();
        // Init fails with no settings and still fails after only the input format and bitrate are
        // set; it succeeds once Layer and the later settings are given.
        Assert.False(mp3.Init());
        mp3.InputSampleFrequency = 44100;
        mp3.InputChannels = 2;
        mp3.InputBitsPerSample = 16;
        mp3.OutputBitrate = 128000;
        Assert.False(mp3.Init());
        mp3.Layer = 3;
        mp3.MPEG1Upsample = true;
        mp3.LowPassFilter = true;
        mp3.AdvancedNoiseShaping = true;
        Assert.Equal((44100, 2, 16, 128000, 3), (mp3.InputSampleFrequency, mp3.InputChannels, mp3.InputBitsPerSample, mp3.OutputBitrate, mp3.Layer));
        Assert.True(mp3.MPEG1Upsample && mp3.LowPassFilter && mp3.AdvancedNoiseShaping);
        Assert.Equal(BitrateModes.CONSTANT_BITRATE, mp3.BitrateMode);
        // An undefined mode value reads back as VARIABLE_BITRATE rather than as 7.
        mp3.BitrateMode = (BitrateModes)7;
        Assert.Equal(BitrateModes.VARIABLE_BITRATE, mp3.BitrateMode);
        foreach (StereoModes mode in new[] { StereoModes.MID_SIDE_STEREO, StereoModes.JOINT_STEREO, StereoModes.LEFT_RIGHT_STEREO, StereoModes.MONO })
        {
            mp3.StereoMode = mode;
            Assert.Equal(mode, mp3.StereoMode);
        }
        Assert.True(mp3.Init());
        mp3.Dispose();
    }

    [Fact]
    public void H263EncoderKeepsItsSettingsAndRateControl()
    {
        H263Encoder h263 = new H263Encoder();
        h263.FramingType = H263FramingTypes.RFC_2429;
        h263.AdvancedIntraPrediction = true;
        h263.AdvancedPrediction = true;
        h263.RemoveStartCodes = true;
        h263.MaintainBaseline = true;
        Assert.Equal(H263FramingTypes.RFC_2429, h263.FramingType);
        Assert.True(h263.AdvancedIntraPrediction && h263.AdvancedPrediction && h263.RemoveStartCodes && h263.MaintainBaseline);
        byte* native = Native(h263);
        h263.SetRateControl(RateControlTypes.CONSTANT_QUALITY, 5, 9);
        // Constant quality stores 0 in the int at offset 300 and the two arguments at 232 and 236.
        Assert.Equal((0, 5, 9), (*(int*)(native + 300), *(int*)(native + 232), *(int*)(native + 236)));
        h263.SetRateControl(RateControlTypes.CONSTANT_BITRATE, 5, 9);
        // Constant bitrate stores 1 there and zeroes both values, ignoring the arguments.
        Assert.Equal((1, 0, 0), (*(int*)(native + 300), *(int*)(native + 232), *(int*)(native + 236)));
        h263.SetRateControl((RateControlTypes)2, 5, 9);
        // The undefined type 2 is handled like constant bitrate.
        Assert.Equal((1, 0, 0), (*(int*)(native + 300), *(int*)(native + 232), *(int*)(native + 236)));
        h263.Dispose();
    }

    [Fact]
    public void SpeechEncoderKeepsItsCodecAndSettings()
    {
        foreach (SpeechCodecs codec in new[] { SpeechCodecs.G711A, SpeechCodecs.G711U, SpeechCodecs.Speex })
        {
            SpeechEncoder speech = new SpeechEncoder(codec);
            // The first int of the native object holds the codec's enum value.
            Assert.Equal((int)codec, *(int*)Native(speech));
            speech.Dispose();
        }
        SpeechEncoder s = new SpeechEncoder(SpeechCodecs.Speex);
        s.InputSampleRate = 16000;
        s.InputChannels = 1;
        s.InputBitsPerSample = 16;
        s.MaximumInputDataLength = 640;
        s.OutputBitrate = 24000;
        s.PayloadType = 97;
        // Init is refused while PacketDuration is unset.
        Assert.False(s.Init());
        s.PacketDuration = 20;
        Assert.Equal((16000u, 1u, 16u, 640u, 24000u, 20u, 97u),
            (s.InputSampleRate, s.InputChannels, s.InputBitsPerSample, s.MaximumInputDataLength, s.OutputBitrate, s.PacketDuration, s.PayloadType));
        Assert.True(s.Init());
        s.Dispose();
        // A second Dispose must not throw.
        s.Dispose();
    }
}
