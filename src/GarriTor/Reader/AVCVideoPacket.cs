/*
 * Holds the AVC packet type and composition time of one video tag.
 */
using GarriTor;

namespace GarriTor.Reader
{
    public class AVCVideoPacket
    {
        public AVCPacketType AVCType;
        public int CompositionTime;
    }
}
