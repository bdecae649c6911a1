/*
 * Holds a video tag's codec and frame type, plus the AVC header when one is present.
 */
namespace GarriTor.Reader
{
    public class FLVVideoTag
    {
        public FLVVideoFormats Format;
        public FLVFrameTypes FrameType;
        public AVCVideoPacket AVC;
    }
}
