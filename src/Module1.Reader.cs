using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native functions that GarriTor.Reader.MP4Reader calls, and delete, which the encoder
/// wrappers call too.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// The next sample of track p1 as a packet, or null after the last one; p2 is not used.
	/// </summary>
	public unsafe static Network.RawPacket* MP4ReaderGetNextPacket(Reader.MP4Reader* p0, uint p1, [MarshalAs(UnmanagedType.U1)] bool p2)
	{
		Reader.MP4File file = Reader.MP4Reader.Get(p0);
		if (p1 >= file.Tracks.Count)
		{
			return null;
		}
		return file.ReadSample(file.Tracks[(int)p1]);
	}

	/// <summary>
	/// The number of audio and video tracks.
	/// </summary>
	public unsafe static uint MP4ReaderGetTrackCount(Reader.MP4Reader* p0)
	{
		return (uint)Reader.MP4Reader.Get(p0).Tracks.Count;
	}

	/// <summary>
	/// Moves every track to the sample at p1 seconds.
	/// </summary>
	public unsafe static void MP4ReaderSeek(Reader.MP4Reader* p0, double p1)
	{
		Reader.MP4Reader.Get(p0).Seek(p1);
	}

	/// <summary>
	/// Closes the file and lets the managed reader go.
	/// </summary>
	public unsafe static void MP4ReaderDestroy(Reader.MP4Reader* p0)
	{
		GCHandle file = GCHandle.FromIntPtr(p0->File);
		((Reader.MP4File)file.Target).Dispose();
		file.Free();
	}

	/// <summary>
	/// Frees the packet's data when FreeData is set.
	/// </summary>
	public unsafe static void RawPacketDestroy(Network.RawPacket* p0)
	{
		if (p0->FreeData != 0)
		{
			Marshal.FreeHGlobal(p0->Data);
			p0->Data = IntPtr.Zero;
		}
	}

	/// <summary>
	/// Frees native memory allocated with Marshal.AllocHGlobal.
	/// </summary>
	public unsafe static void delete(void* p0)
	{
		Marshal.FreeHGlobal((IntPtr)p0);
	}
}
