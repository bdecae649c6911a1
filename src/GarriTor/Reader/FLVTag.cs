/*
 * Parses one FLV tag from a byte buffer, starting at a caller-supplied index and advancing that
 * shared index as it reads. The constructor reads the 11-byte header and then dispatches on the
 * tag type. Audio and video tags go through a flag-byte parser that copies the payload into Data.
 * Script tags are walked as name/value pairs into ObjectValues, recursing through
 * ReadScriptDataValue and ReadScriptDataObject. The Read helpers decode multi-byte integers
 * big-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarriTor.Reader
{
    public class FLVTag
    {
        public FLVTagTypes TagType;
        /// <summary>
        /// Payload length from the header; for audio and video it is later reduced by the codec
        /// bytes consumed after the flag byte (one for AAC, four for AVC).
        /// </summary>
        public uint DataSize;
        public uint Timestamp;
        public byte TimestampExtended;
        public int TimestampComplete;
        public double TimestampCompleteSeconds;
        public uint StreamID;
        /// <summary>
        /// Set only for audio tags, as videoTag is set only for video tags.
        /// </summary>
        public FLVAudioTag audioTag;
        public FLVVideoTag videoTag;
        /// <summary>
        /// Payload after the flag byte and any codec header; left unset for script tags.
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Filled only for script tags and keyed by property name; a repeated name keeps the last
        /// value, and unsupported value types are stored as null.
        /// </summary>
        public Dictionary<string, ObjectDataReference> ObjectValues;

        /// <summary>
        /// The index must point at the tag's type byte; for audio and video tags it ends at the
        /// next tag's type byte, past the 4-byte previous-tag-size field.
        /// </summary>
        public FLVTag(byte[] buffer, ref uint index)
        {
            ObjectValues = new Dictionary<string, ObjectDataReference>();

            TagType = (FLVTagTypes)buffer[index++];

            DataSize = Read24(buffer, ref index);

            Timestamp = Read24(buffer, ref index);
            TimestampExtended = buffer[index++];
            // The extended byte supplies bits 24–31 above the 24-bit timestamp: Timestamp 0x000100
            // (256) with extended 0x01 gives 0x01000100, which is 16777472 ms or 16777.472 s.
            TimestampComplete = (TimestampExtended << 24) | (int)Timestamp;
            TimestampCompleteSeconds = TimestampComplete / 1000.0;

            StreamID = Read24(buffer, ref index);

            switch (TagType)
            {
                case FLVTagTypes.AudioData:
                    Parse_AudioTag(buffer, ref index);

                    // DataSize excludes the codec bytes already read but still counts the flag
                    // byte, so adding it covers the flag and the payload, and 3 more finish the
                    // size field. Example: a non-AAC tag at s with DataSize 10 is at s+12 after
                    // the flag, then +10 and +3 gives s+25, which equals s+11+10+4.
                    index += DataSize;
                    index += 3;
                    break;
                case FLVTagTypes.VideoData:
                    Parse_VideoTag(buffer, ref index);

                    index += DataSize;
                    index += 3;
                    break;
                // Here the index stops wherever the script parser leaves it; it is not advanced by
                // DataSize.
                case FLVTagTypes.ScriptData:
                    while (true)
                    {
                        // Skips the marker byte in front of the tag's name string.
                        index += 1;

                        uint length = Read16(buffer, ref index);

                        string val = System.Text.Encoding.ASCII.GetString(buffer, (int)index, (int)length);
                        // Both branches skip the name and parse the value after it, and the loop
                        // body always exits on its first pass.
                        if (val == "onMetaData")
                        {
                            index += length;

                            Parse_ECMAArray(buffer, ref index);
                            break;
                        }
                        else
                        {
                            index += length;

                            Parse_ECMAArray(buffer, ref index);
                            break;
                        }
                    }

                    break;
                default:
                    break;
            }
        }

        private void Parse_VideoTag(byte[] Buffer, ref uint index)
        {
            videoTag = new FLVVideoTag();

            // The high nibble is the frame type and the low nibble is the codec id.
            videoTag.FrameType = (FLVFrameTypes)((Buffer[index] & 0xF0) >> 4);
            videoTag.Format = (FLVVideoFormats)(Buffer[index] & 0x0F);

            index++;

            if (videoTag.Format == FLVVideoFormats.AVC)
            {
                // AVC needs five bytes: the flag byte, the packet type and three composition-time
                // bytes.
                if (DataSize < 5)
                    throw new InvalidDataException("Video tag data size is too small.");

                videoTag.AVC = new AVCVideoPacket();
                videoTag.AVC.AVCType = (AVCPacketType)Buffer[index++];
                // Composition time is read as an unsigned 24-bit value, with no sign extension.
                videoTag.AVC.CompositionTime = (int)Read24(Buffer, ref index);

                // After this, DataSize - 1 is the number of bytes left after the flag, packet type
                // and composition time.
                DataSize -= 4;
            }

            CheckPayloadSize(Buffer, index);

            // Copies without advancing the index; the constructor skips the payload afterwards.
            Data = new byte[DataSize - 1];
            Array.Copy(Buffer, index, Data, 0, DataSize - 1);
        }

        private void Parse_AudioTag(byte[] Buffer, ref uint index)
        {
            audioTag = new FLVAudioTag();

            // Example: flag byte 0xAF decodes to format 0x0A (AAC), rate 3 (44 kHz), 16-bit
            // samples and stereo.
            audioTag.Format = (FLVSoundFormats)((Buffer[index] & 0xF0) >> 4);
            audioTag.Khz = (KHzValues)((Buffer[index] >> 2) & 0x03);
            audioTag.SampleSize = (SoundSize)((Buffer[index] >> 1) & 0x01);
            audioTag.Channels = (ChannelMode)(Buffer[index] & 0x01);

            index++;

            if (audioTag.Format == FLVSoundFormats.AAC)
            {
                // AAC needs both the flag byte and the packet-type byte.
                if (DataSize < 2)
                    throw new InvalidDataException("Audio tag data size is too small.");

                audioTag.AACType = (AACPacketType)Buffer[index++];

                DataSize--;
            }

            CheckPayloadSize(Buffer, index);

            Data = new byte[DataSize - 1];
            Array.Copy(Buffer, index, Data, 0, DataSize - 1);
        }

        /// <summary>
        /// Requires DataSize of at least 1 and DataSize - 1 bytes available from the index; long
        /// arithmetic keeps the subtraction from wrapping. Example: with a buffer length of 100,
        /// index 90 and DataSize 12, the check compares 11 &gt; 10 and throws.
        /// </summary>
        private void CheckPayloadSize(byte[] Buffer, uint index)
        {
            if (DataSize < 1 || (long)DataSize - 1 > (long)Buffer.Length - index)
                throw new InvalidDataException("Tag data size exceeds the available data.");
        }

        private void Parse_ECMAArray(byte[] Buffer, ref uint index)
        {
            // Any marker other than an ECMA array leaves ObjectValues empty, with the index one
            // byte past the marker.
            ScriptDataValuesTypes valType = (ScriptDataValuesTypes)Buffer[index++];

            if (valType != ScriptDataValuesTypes.SDV_ECMAArray)
                return;

            // The array's 32-bit entry count is read and discarded; entries are read until an end
            // condition instead.
            Read32(Buffer, ref index);

            // Caps parsing at 100 entries.
            uint MaxLoops = 100;
            uint LoopCount = 0;
            uint SizeLeft;

            while (LoopCount < MaxLoops)
            {
                SizeLeft = Read16(Buffer, ref index);

                // An empty name followed by 0x09 ends the array, but only once the index has
                // reached DataSize, which is compared as an absolute buffer position.
                if ((SizeLeft == 0) && (Buffer[index] == 0x09) && (index >= DataSize))
                {
                    index++;
                    break;
                }

                // A name longer than the remaining bytes stops parsing after skipping one byte.
                if (SizeLeft > (Buffer.Length - index))
                {
                    index++;
                    break;
                }

                string val = Encoding.ASCII.GetString(Buffer, (int)index, (int)SizeLeft);

                index += SizeLeft;

                ObjectValues[val] = ReadScriptDataValue(Buffer, ref index);

                // Stops when only the final 4-byte size field remains in the buffer.
                if ((index + 4) == Buffer.Length) break;

                LoopCount++;
            }

            // Consumes four more bytes after the entries.
            Read32(Buffer, ref index);
        }

        /// <summary>
        /// Reads one marker byte and then the value it announces, moving the index past both. For
        /// Reference, Date, long string, null, undefined and unknown markers it returns null after
        /// skipping their bytes.
        /// </summary>
        private ObjectDataReference ReadScriptDataValue(byte[] Buffer, ref uint index)
        {
            ScriptDataValuesTypes valType = (ScriptDataValuesTypes)Buffer[index++];

            switch (valType)
            {
                case ScriptDataValuesTypes.SDV_Number:
                    {
                        byte[] d = new byte[8];
                        Array.Copy(Buffer, index, d, 0, 8);
                        // AMF numbers are big-endian doubles; reversing the bytes suits
                        // BitConverter on a little-endian host.
                        Array.Reverse(d);

                        double res = BitConverter.ToDouble(d, 0);

                        index += 8;

                        return new ObjectDataReference(res);
                    }
                case ScriptDataValuesTypes.SDV_Boolean:
                    // Any nonzero byte counts as true.
                    return new ObjectDataReference(Buffer[index++] == 0x00 ? false : true);
                case ScriptDataValuesTypes.SDV_String:
                    {
                        uint size = Read16(Buffer, ref index);
                        var res = Encoding.ASCII.GetString(Buffer, (int)index, (int)size);
                        index += size;

                        return new ObjectDataReference(res);
                    }
                case ScriptDataValuesTypes.SDV_Object:
                    return ReadScriptDataObject(Buffer, ref index);
                case ScriptDataValuesTypes.SDV_ECMAArray:
                    // Skips the 32-bit count; the entries are then read the same way as an
                    // object's.
                    index += 4;

                    return ReadScriptDataObject(Buffer, ref index);
                case ScriptDataValuesTypes.SDV_StrictArray:
                    {
                        // Strict arrays carry an exact element count, and each element is read
                        // recursively.
                        uint size = Read32(Buffer, ref index);

                        List<ObjectDataReference> obList = new List<ObjectDataReference>();

                        for (uint i = 0; i < size; i++)
                        {
                            var res = ReadScriptDataValue(Buffer, ref index);

                            obList.Add(res);
                        }

                        return new ObjectDataReference(obList);
                    }
                case ScriptDataValuesTypes.SDV_Reference:
                    index += 2;
                    return null;
                case ScriptDataValuesTypes.SDDV_Date:
                    // Skips an 8-byte double and a 2-byte time zone.
                    index += 10;
                    return null;
                case ScriptDataValuesTypes.SDV_Long:
                    {
                        uint size = Read32(Buffer, ref index);
                        index += size;

                        return null;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads name/value pairs until an empty name followed by 0x09, consuming that marker, or
        /// until only 4 bytes remain. Nested values recurse through ReadScriptDataValue.
        /// </summary>
        private ObjectDataReference ReadScriptDataObject(byte[] Buffer, ref uint index)
        {
            Dictionary<string, ObjectDataReference> val = new Dictionary<string, ObjectDataReference>();

            while (true)
            {
                uint nextSize = Read16(Buffer, ref index);

                if ((nextSize == 0) && (Buffer[index] == 0x09))
                {
                    index++;

                    return new ObjectDataReference(val);
                }

                string name = Encoding.ASCII.GetString(Buffer, (int)index, (int)nextSize);
                index += nextSize;

                var nextObj = ReadScriptDataValue(Buffer, ref index);
                val[name] = nextObj;

                if ((index + 4) == Buffer.Length)
                    return new ObjectDataReference(val);
            }
        }

        /// <summary>
        /// Big-endian: C# evaluates operands left to right, so the first byte read becomes the most
        /// significant.
        /// </summary>
        private uint Read16(byte[] Buffer, ref uint index)
        {
            return (uint)((Buffer[index++]) << 8 | (Buffer[index++]));
        }

        private uint Read24(byte[] Buffer, ref uint index)
        {
            return (uint)((Buffer[index++]) << 16 | (Buffer[index++]) << 8 | (Buffer[index++]));
        }

        /// <summary>
        /// Shifting a byte into bit 31 gives a negative int, but the uint cast keeps the bit
        /// pattern.
        /// </summary>
        private uint Read32(byte[] Buffer, ref uint index)
        {
            return (uint)((Buffer[index++]) << 24 | (Buffer[index++]) << 16 | (Buffer[index++]) << 8 | (Buffer[index++]));
        }
    }
}
