/*
 * Numeric codes that the FLV tag parser casts straight from header bytes and bit fields: tag
 * types, audio and video flag values, AAC and AVC packet types, and script value markers. A byte
 * with no matching member still casts without error and gives an unnamed enum value.
 */
namespace GarriTor.Reader
{
    /// <summary>
    /// Types of FLV tags
    /// </summary>
    public enum FLVTagTypes
    {
        /// <summary>
        /// Values match the first byte of each tag header.
        /// </summary>
        AudioData = 8,
        VideoData = 9,
        ScriptData = 18
    }

    #region Audio enums
    /// <summary>
    /// Taken from bit 0 of the audio flag byte.
    /// </summary>
    public enum ChannelMode
    {
        sndMono = 0,
        sndStereo = 1,
    }

    /// <summary>
    /// Taken from the high four bits of the audio flag byte; the codes 0x0C and 0x0D have no
    /// member.
    /// </summary>
    public enum FLVSoundFormats
    {
        LinearPCM = 0x00,
        ADPCM = 0x01,
        MP3 = 0x02,
        LinearPCM_LE = 0x03,
        Nellymoser_16khz = 0x04,
        Nellymoser_8khz = 0x05,
        Nellymoser = 0x06,
        G711A = 0x07,
        G711U = 0x08,
        Reserved = 0x09,
        AAC = 0x0A,
        Speex = 0x0B,
        MP3_8khz = 0x0E,
        DeviceSpecificSound = 0x0F,
    }

    /// <summary>
    /// Taken from bits 2 and 3 of the audio flag byte.
    /// </summary>
    public enum KHzValues
    {
        Khz_5_5 = 0x00,
        Khz_11 = 0x01,
        Khz_22 = 0x02,
        Khz_44 = 0x03,
    }

    /// <summary>
    /// Taken from bit 1 of the audio flag byte.
    /// </summary>
    public enum SoundSize
    {
        snd8Bit = 0x00,
        snd16Bit = 0x01,
    }

    /// <summary>
    /// Read from the byte that follows the flag byte in AAC audio tags.
    /// </summary>
    public enum AACPacketType
    {
        SequenceHeader = 0x00,
        RawData = 0x01,
    }
    #endregion

    #region Video enums
    /// <summary>
    /// Taken from the low four bits of the video flag byte.
    /// </summary>
    public enum FLVVideoFormats
    {
        JPEG = 0x01,
        SorensonH263 = 0x02,
        ScreenVideo = 0x03,
        VP6 = 0x04,
        VP6A = 0x05,
        ScreenV2 = 0x06,
        AVC = 0x07,
    }

    /// <summary>
    /// Taken from the high four bits of the video flag byte.
    /// </summary>
    public enum FLVFrameTypes
    {
        KeyFrame = 0x01,
        InterFrame = 0x02,
        DisposableInterFrame = 0x03,
        GeneratedKeyFrame = 0x04,
        VideoInfo = 0x05,
    }

    /// <summary>
    /// Read from the byte that follows the flag byte in AVC video tags.
    /// </summary>
    public enum AVCPacketType
    {
        SequenceHeader = 0x00,
        NALU = 0x01,
        EndSequence = 0x02,
    }
    #endregion

     #region ScriptData enums
    public enum ScriptDataTypes
    {
        DOUBLE = 0, //0x00 
        UI8 = 1, //0x01 
        SCRIPTDATASTRING_1 = 2, //0x02 
        SCRIPTDATAOBJECT = 3, //0x03 
        SCRIPTDATASTRING_2 = 4, //0x04 
        UI16 = 7, //0x07 
        SCRIPTDATAVARIABLE_1 = 8, //0x08 
        SCRIPTDATAVARIABLE_2 = 10, //0x0A 
        SCRIPTDATE = 11, //0x0B 
        SCRIPTDATALONGSTRING = 12 //0x0C 
    }

    /// <summary>
    /// Marker byte that precedes each script value; the object end marker 0x09 has no member and
    /// the parser checks it as a literal.
    /// </summary>
    public enum ScriptDataValuesTypes
    {
        SDV_Number = 0x00,
        SDV_Boolean = 0x01,
        SDV_String = 0x02,
        SDV_Object = 0x03,
        SDV_MovieClip = 0x04,
        SDV_Null = 0x05,
        SDV_Undefinied = 0x06,
        SDV_Reference = 0x07,
        SDV_ECMAArray = 0x08,
        SDV_StrictArray = 0x0A,
        SDDV_Date = 0x0B,
        SDV_Long = 0x0C
    }
    #endregion
}
