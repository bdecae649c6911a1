using System;
using System.Runtime.InteropServices;

namespace Network
{
    /// <summary>
    /// One sample in native memory, laid out where GarriTor.Reader.MP4Reader.GetNextFrame reads
    /// it. Module1.RawPacketDestroy frees Data when FreeData is set; Module1.delete frees the
    /// packet.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x40)]
    internal struct RawPacket
    {
        [FieldOffset(0x8)]
        public int Length;
        [FieldOffset(0x10)]
        public IntPtr Data;
        [FieldOffset(0x2a)]
        public byte FreeData;
        [FieldOffset(0x30)]
        public double StartTime;
        [FieldOffset(0x38)]
        public double EndTime;
    }
}
