/*
 * Holds the module-wide state and routines that load and unload a mixed native and managed module
 * in each application domain. InitializeLanguageSupport stores a failure message in a GC handle,
 * increments an, then runs cr. If that fails, it balances the increment through Cleanup and throws
 * a module-load exception carrying the stored message. DomainUnload and Cleanup run the per-domain
 * exit callback and call cu only when decrementing an reaches zero. A reference-counted at-exit
 * lock guards the two _initatexit methods. The extern declarations bind native runtime and encoder
 * functions, several of which the speech encoder wrapper calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
	/// <summary>
	/// The first DomainUnload sets this to 1 through Interlocked.Exchange, so the unload work runs
	/// at most once until ResetUninitialized clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitialized;

	[FixedAddressValueType]
	internal static Progress.State initializedVtables;

	[FixedAddressValueType]
	internal static bool isDefaultDomain;

	[FixedAddressValueType]
	internal static Progress.State initializedNative;

	/// <summary>
	/// DomainUnload does nothing while this is zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int initialized;

	[FixedAddressValueType]
	internal static Progress.State initializedPerProcess;

	[FixedAddressValueType]
	internal static Progress.State initializedPerAppDomain;

	/// <summary>
	/// These three fields hold the size, start and end of the per-domain exit table that
	/// _initatexit_app_domain sets up. The start pointer is stored encoded through _encode_pointer,
	/// and the end begins equal to the start.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// GetAtExitLockHandle turns this pointer back into a GCHandle, or returns null while it is
	/// null.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* atExitLockHandle;

	/// <summary>
	/// This count is reset to zero when the lock is first created, and dk runs when the count drops
	/// back to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int atExitLockRefCount;

	/// <summary>
	/// SuppressUnmanagedCodeSecurity skips the security stack walk on each call to these native
	/// functions.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _getFiberPtrId();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0, Exception p1);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void AbortModuleLoad();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterModuleUninitializer(EventHandler p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void terminate();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyNativeObject(std.ObjectBase* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* @new(uint p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void delete(void* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DeleteArray(void* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* CopyException(std.exception* p0, std.exception* p1);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyException(std.exception* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encode_pointer(void* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _decode_pointer(void* p0);

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encoded_null();

	[DllImport("", EntryPoint="", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint FrameGetLength(RTPLibrary.Frame* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern RTPLibrary.Frame* EncoderEncode(global::Encoder.SpeechEncoder* p0, sbyte* p1, int p2);

	/// <summary>
	/// The bool results are marshaled as a single byte, matching a one-byte native bool.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool EncoderSetCodec(global::Encoder.SpeechEncoder* p0, global::Encoder.SpeechEncoder.CodecTypes p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool EncoderInit(global::Encoder.SpeechEncoder* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void EncoderDestroy(global::Encoder.SpeechEncoder* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern global::Encoder.SpeechEncoder* EncoderConstruct(global::Encoder.SpeechEncoder* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern RTPLibrary.Packet* FrameGetPacket(RTPLibrary.Frame* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void RawPacketDestroy(Network.RawPacket* p0);

	/// <summary>
	/// Returns true when __native_dllmain_reason is uint.MaxValue, or when __native_vcclrit_reason
	/// is anything but uint.MaxValue. Otherwise it returns false for a dllmain reason of 0 or 1 and
	/// true for any other value. For example, a reason of 2 with vcclrit at uint.MaxValue gives
	/// true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	/// <summary>
	/// Ignores the cookie and always returns 0.
	/// </summary>
	internal unsafe static int DoNothing(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True when ca() holds and ak is false, or when cb() holds, am is false and native startup is
	/// still uninitialized.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitializationNeeded()
	{
		return (ca() && !ak) || (cb() && !am && __native_startup_state == __enative_startup_state.uninitialized);
	}

	internal static void ResetInitialized()
	{
		initialized = 0;
	}

	internal static void ResetUninitialized()
	{
		uninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ResetInitializedPerProcess()
	{
		initializedPerProcess = Progress.State.CL_PROGRESS_STATE_UNINITIALIZED;
	}

	internal static void ResetInitializedNative()
	{
		initializedNative = Progress.State.CL_PROGRESS_STATE_UNINITIALIZED;
	}

	internal static void ResetInitializedPerAppDomain()
	{
		initializedPerAppDomain = Progress.State.CL_PROGRESS_STATE_UNINITIALIZED;
	}

	internal static void ResetInitializedVtables()
	{
		initializedVtables = Progress.State.CL_PROGRESS_STATE_UNINITIALIZED;
	}

	/// <summary>
	/// Replaces the message held in the handle before calling cd. The handle keeps whichever
	/// message was set last, and InitializeLanguageSupport passes that text on when it catches a
	/// failure.
	/// </summary>
	internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* t)
	{
		SetHandleTarget((GCHandleHolder*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		cd();
	}

	/// <summary>
	/// Sets its own failure message, then hands DomainUnload, wrapped as an EventHandler, to
	/// RegisterModuleUninitializer.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void InitializeUninitializer(LanguageSupport* t)
	{
		SetHandleTarget((GCHandleHolder*)t, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	internal static void UninitializeAppDomain()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callbacks and clears ak and am. Only when aq is set does it call _cexit, mark
	/// native startup uninitialized and clear aq. The cookie is ignored.
	/// </summary>
	internal unsafe static int UninitializeDefaultDomain(void* cookie)
	{
		_exit_callback();
		ak = false;
		if (aq)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.uninitialized;
			aq = false;
		}
		am = false;
		return 0;
	}

	/// <summary>
	/// Only the first caller gets past the Exchange, and only while initialized is nonzero. The
	/// decrement of an happens before _app_exit_callback, but cu runs after it and only when the
	/// decrement reached zero. For example, an at 2 drops to 1 and cu is skipped.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		if (initialized != 0)
		{
			if (Interlocked.Exchange(ref uninitialized, 1) == 0)
			{
				bool flag = Interlocked.Decrement(ref an) == 0;
				_app_exit_callback();
				if (flag)
				{
					cu();
				}
			}
		}
	}

	/// <summary>
	/// Balances the increment made in InitializeLanguageSupport. It decrements an, runs the
	/// per-domain exit work, and calls cu when an reaches zero. If this work throws, both the
	/// original and the new exception go to ThrowNestedModuleLoadException.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Cleanup(LanguageSupport* t, Exception innerException)
	{
		try
		{
			bool lastDomain = Interlocked.Decrement(ref an) == 0;
			UninitializeAppDomain();
			if (lastDomain)
			{
				cu();
			}
		}
		catch (Exception exception)
		{
			ThrowNestedModuleLoadException(innerException, exception);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void InitializeLanguageSupport(LanguageSupport* t)
	{
		bool domainCounted = false;
		// The increment and the flag are set inside a finally block, which a thread abort does not
		// interrupt midway. As a result, domainCounted reliably shows whether an was incremented.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleTarget((GCHandleHolder*)t, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref an);
				domainCounted = true;
			}
			cr(t);
		}
		catch (Exception exception)
		{
			// Cleanup runs only if the increment happened, which keeps the changes to an paired.
			// In either case, the failure is rethrown as a module-load exception carrying the last
			// message stored in the handle.
			if (domainCounted)
			{
				Cleanup(t, exception);
			}
			ThrowModuleLoadException(GetHandleTarget((GCHandleHolder*)t), exception);
		}
	}

	internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* t)
	{
		ConstructHandle((GCHandleHolder*)t);
		return t;
	}

	internal unsafe static void DestructLanguageSupport(LanguageSupport* t)
	{
		DestructHandle((GCHandleHolder*)t);
	}

	/// <summary>
	/// Allocates a normal GC handle with no target and stores its raw value in the holder. Each
	/// call must be matched by one DestructHandle, or the handle is never freed.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static GCHandleHolder* ConstructHandle(GCHandleHolder* t)
	{
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		t->_GCHandle = value.ToPointer();
		return t;
	}

	[DebuggerStepThrough]
	internal unsafe static void DestructHandle(GCHandleHolder* t)
	{
		// Rebuilds the GCHandle from the stored pointer, frees it, and nulls the field, so it must
		// run exactly once per ConstructHandle.
		IntPtr value = new IntPtr(t->_GCHandle);
		GCHandle gCHandle = (GCHandle)value;
		gCHandle.Free();
		t->_GCHandle = null;
	}

	/// <summary>
	/// Replaces the handle's target with the message and returns the same holder for chaining.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static GCHandleHolder* SetHandleTarget(GCHandleHolder* t, string arg)
	{
		IntPtr value = new IntPtr(t->_GCHandle);
		GCHandle gCHandle = (GCHandle)value;
		gCHandle.Target = arg;
		return t;
	}

	/// <summary>
	/// The cast requires the target to be a string or null, which holds while only SetHandleTarget
	/// assigns it.
	/// </summary>
	internal unsafe static string GetHandleTarget(GCHandleHolder* t)
	{
		IntPtr value = new IntPtr(t->_GCHandle);
		GCHandle gCHandle = (GCHandle)value;
		return (string)gCHandle.Target;
	}

	/// <summary>
	/// Returns the GCHandle boxed as ValueType, so null can signal that no lock handle is stored.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static ValueType GetAtExitLockHandle()
	{
		if (atExitLockHandle != null)
		{
			IntPtr value = new IntPtr(atExitLockHandle);
			return (ValueType)GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[DebuggerStepThrough]
	internal static bool IsAtExitLockInitialized()
	{
		return dj() != null;
	}

	/// <summary>
	/// On first use, when dj() returns null, it clears the handle, passes a new object to di, and
	/// resets the count. Every call then adds one, so the first call leaves the count at 1.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void AddAtExitLockRef()
	{
		if (!IsAtExitLockInitialized())
		{
			object obj = new object();
			atExitLockHandle = null;
			di(obj);
			atExitLockRefCount = 0;
		}
		atExitLockRefCount++;
	}

	/// <summary>
	/// Takes a reference, then reports whether the lock exists by asking dj() again.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	[DebuggerStepThrough]
	internal static bool InitializeAtExitLock()
	{
		AddAtExitLockRef();
		return IsAtExitLockInitialized();
	}

	/// <summary>
	/// Each call must balance one AddAtExitLockRef. After two adds, the second remove brings the
	/// count to zero and runs dk.
	/// </summary>
	[DebuggerStepThrough]
	internal static void RemoveAtExitLockRef()
	{
		atExitLockRefCount--;
		if (atExitLockRefCount == 0)
		{
			dk();
		}
	}

	/// <summary>
	/// Returns 1 only when the lock is in place after taking a reference. In that case it allocates
	/// a 128-byte unmanaged block, stores the encoded address in both bj and bk, and sets bi to 32.
	/// Otherwise it returns 0 and allocates nothing.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		if (InitializeAtExitLock() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			bj = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			bk = bj;
			bi = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Performs the same setup for the per-domain table. It returns 1 even when the lock is
	/// missing, and then leaves the table fields unchanged.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (InitializeAtExitLock() == true)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// Reaches the module this code lives in through the ThisModule type.
	/// </summary>
	[DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// Casts the pointer value to int and uses it as a metadata method token in this module. It
	/// returns the resolved method's native entry point; a token that names no method here makes
	/// ResolveMethodHandle throw.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetModuleHandle();
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
