/*
 * Runs the load and unload bookkeeping of a mixed managed and native module and, next to it, the
 * glue between a motion planner, an engine memory block and an Ethernet motion controller.
 * InitializeModule counts each appdomain into appDomainCount, while DomainUnload and CleanupModule
 * count them out, and only the last one out calls CallUninitializeDefaultDomain. A GCHandle kept
 * in the first word of the LanguageSupport block carries the error text reported when a load step
 * throws. The pi callbacks, CoordLoad and MyUpdate read and write the Engine and MainPlanner
 * blocks at fixed byte offsets; several of them hold write_mutex, and ETHbusy keeps network calls
 * from nesting. The other helpers validate port and pin settings, map them to controller input and
 * output numbers, check dialog input, scale analog readings and decode packets in place with the
 * key stream from GetCode.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these static value-type fields at one fixed address.
    /// uninitialized is the once-only latch that DomainUnload flips from 0 to 1 with
    /// Interlocked.Exchange, and ResetUninitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    /// <summary>
    /// vtablesState, nativeState, perProcessState and perAppDomainState hold Progress.State values.
    /// The Reset methods below only return them to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State vtablesState;

    /// <summary>
    /// ResetInitializedNativeFromCctor clears this flag to false.
    /// </summary>
    [FixedAddressValueType]
    internal static bool initializedNativeFromCctor;

    [FixedAddressValueType]
    internal static Progress.State nativeState;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so an unload that arrives before initialization
    /// finished skips all exit work.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    [FixedAddressValueType]
    internal static Progress.State perProcessState;

    [FixedAddressValueType]
    internal static Progress.State perAppDomainState;

    /// <summary>
    /// Capacity of the appdomain exit list, set to 32 entries by _initatexit_app_domain together
    /// with the two list pointers below.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Holds the start of the appdomain exit list in encoded form, as returned by _encode_pointer.
    /// It has to pass through _decode_pointer before it can be dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Set equal to the begin pointer when the list is created, which marks the list as empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// GetLockHandle turns a non-null value here into a GCHandle. CreateLock sets it to null before
    /// storing a new lock object.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Reference count of lock users. CreateLock raises it, and ReleaseLock lowers it and frees the
    /// lock handle when it reaches 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// This import has no DllImport attribute, so its native body is bound within this module
    /// rather than looked up in a named library. The same holds for the other PreserveSig-only
    /// externs here.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _getFiberPtrId();

    /// <summary>
    /// Native imports in this group have Cdecl or StdCall set explicitly, and SetLastError lets
    /// Marshal.GetLastWin32Error read the native error code after a call.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void _amsg_exit(
        int param0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    /// <summary>
    /// Suspends the calling thread for the given number of milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void Sleep(
        uint param0);

    /// <summary>
    /// InitializeModule calls this overload from its catch block, passing the stored load error
    /// text and the exception that was caught.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void ThrowModuleLoadException(
        string param0,
        Exception param1);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void ThrowModuleLoadException(
        string param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void jf();

    /// <summary>
    /// CleanupModule calls this with the load exception first and the cleanup exception second, so
    /// both failures are reported together.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void ThrowNestedModuleLoadException(
        Exception param0,
        Exception param1);

    /// <summary>
    /// RegisterUnloadEvents hands DomainUnload to this import as an EventHandler.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void RegisterModuleUninitializer(
        EventHandler param0);

    /// <summary>
    /// UninitializeDefaultDomain calls this only when nativeRuntimeStarted is set.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void _cexit();

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void terminate();

    /// <summary>
    /// With ThisCall the first argument travels as the object pointer. The same applies to every
    /// other ThisCall import in this class.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void jj(
        std.p* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static sbyte* jk(
        std.p* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* @new(
        uint param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void delete(
        void* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void jl(
        void* param0);

    /// <summary>
    /// Pointers are stored in encoded form and must be passed back through _decode_pointer before
    /// use. _initatexit_m and _initatexit_app_domain store their list starts this way.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _encode_pointer(
        void* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _decode_pointer(
        void* param0);

    /// <summary>
    /// Gives the encoded form of a null pointer, which is the value to compare against when testing
    /// whether an encoded slot is empty.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _encoded_null();

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int __FrameUnwindFilter(
        _EXCEPTION_POINTERS* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jm(
        std.p* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jn(
        std.p* param0,
        std.p* param1);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jn(
        std.p* param0,
        sbyte* param1);

    /// <summary>
    /// ANSI shell execute. Every string argument is a null-terminated sbyte* buffer, and param5 is
    /// the window show command.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static HINSTANCE__* ShellExecuteA(
        HWND__* param0,
        sbyte* param1,
        sbyte* param2,
        sbyte* param3,
        sbyte* param4,
        int param5);

    /// <summary>
    /// Closes a key handle opened with RegOpenKeyExA. Each opened key needs exactly one close.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegCloseKey(
        HKEY__* param0);

    /// <summary>
    /// C runtime rename, which returns 0 on success and nonzero on failure.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int rename(
        sbyte* param0,
        sbyte* param1);

    /// <summary>
    /// Downloads to a local file and returns an HRESULT, where 0 means success. param0 and param4
    /// may be null.
    /// </summary>
    [DllImport("urlmon.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int URLDownloadToFileA(
        IUnknown* param0,
        sbyte* param1,
        sbyte* param2,
        uint param3,
        IBindStatusCallback* param4);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jo(
        std.p* param0,
        std.p* param1,
        std.p* param2);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jo(
        std.p* param0,
        sbyte* param1,
        std.p* param2);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static std.p* jo(
        std.p* param0,
        std.p* param1,
        sbyte* param2);

    /// <summary>
    /// param5 is in and out: it gives the size of the buffer at param4 and receives the number of
    /// bytes stored.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegQueryValueExA(
        HKEY__* param0,
        sbyte* param1,
        uint* param2,
        uint* param3,
        byte* param4,
        uint* param5);

    /// <summary>
    /// param4 receives the opened key handle on success, and that handle must later go to
    /// RegCloseKey.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegOpenKeyExA(
        HKEY__* param0,
        sbyte* param1,
        uint param2,
        uint param3,
        HKEY__** param4);

    /// <summary>
    /// Secure wide-to-multibyte conversion. param0 receives the converted count, and param2 is the
    /// capacity of the destination at param1.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int wcstombs_s(
        uint* param0,
        sbyte* param1,
        uint param2,
        char* param3,
        uint param4);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* malloc(
        uint param0);

    /// <summary>
    /// A call with destination size 0 returns the byte count the conversion needs, so the buffer
    /// can be sized before the real call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int WideCharToMultiByte(
        uint param0,
        uint param1,
        char* param2,
        int param3,
        sbyte* param4,
        int param5,
        sbyte* param6,
        int* param7);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* jp(
        uint param0);

    /// <summary>
    /// Native C++ exception bookkeeping used by exception filters and handlers when a native
    /// exception crosses managed frames.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void __CxxUnregisterExceptionObject(
        void* param0,
        int param1);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int __CxxQueryExceptionSize();

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int __CxxDetectRethrow(
        void* param0);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int __CxxRegisterExceptionObject(
        void* param0,
        void* param1);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int __CxxExceptionFilter(
        void* param0,
        void* param1,
        int param2,
        void* param3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void MYProc(
        HWND__* param0,
        uint param1,
        uint param2,
        uint param3);

    /// <summary>
    /// Stops a timer created for the window at param0 with the id in param1.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int KillTimer(
        HWND__* param0,
        uint param1);

    /// <summary>
    /// The copy is heap memory owned by the caller and goes back through free.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static sbyte* _strdup(
        sbyte* param0);

    /// <summary>
    /// param1 is the capacity of param0, and param3 points at the variable argument list.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int vsprintf_s(
        sbyte* param0,
        uint param1,
        sbyte* param2,
        sbyte* param3);

    /// <summary>
    /// Writes counter ticks per second. Dividing a difference of two QueryPerformanceCounter
    /// readings by this value gives seconds.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int QueryPerformanceFrequency(
        _LARGE_INTEGER* param0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int QueryPerformanceCounter(
        _LARGE_INTEGER* param0);

    /// <summary>
    /// Balances one successful WSAStartup. The socket functions below need WSAStartup to have
    /// succeeded first.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int WSACleanup();

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint WSASocketA(
        int param0,
        int param1,
        int param2,
        _WSAPROTOCOL_INFOA* param3,
        uint param4,
        uint param5);

    /// <summary>
    /// param0 is the requested Winsock version word, and param1 receives the implementation
    /// details.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int WSAStartup(
        ushort param0,
        WSAData* param1);

    /// <summary>
    /// A null timeval in param4 makes select block until a set is ready, while a zero timeval makes
    /// it return at once.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int select(
        int param0,
        fd_set* param1,
        fd_set* param2,
        fd_set* param3,
        timeval* param4);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int bind(
        uint param0,
        sockaddr* param1,
        int param2);

    /// <summary>
    /// htonl and htons convert 32-bit and 16-bit values from host order into network byte order for
    /// socket addresses.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static uint htonl(
        uint param0);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int setsockopt(
        uint param0,
        int param1,
        int param2,
        sbyte* param3,
        int param4);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static ushort htons(
        ushort param0);

    /// <summary>
    /// Socket handles are uint here, and a failed call returns all bits set.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static uint socket(
        int param0,
        int param1,
        int param2);

    /// <summary>
    /// param5 is in and out: it holds the size of the address buffer at param4 and receives the
    /// length actually written.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int recvfrom(
        uint param0,
        sbyte* param1,
        int param2,
        int param3,
        sockaddr* param4,
        int* param5);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int closesocket(
        uint param0);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int sendto(
        uint param0,
        sbyte* param1,
        int param2,
        int param3,
        sockaddr* param4,
        int param5);

    /// <summary>
    /// C runtime pseudo-random value from 0 up to RAND_MAX.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int rand();

    /// <summary>
    /// Milliseconds since system start. The count wraps to 0 after about 49.7 days.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public extern static uint GetTickCount();

    /// <summary>
    /// Only the thread that owns the mutex through a successful wait can release it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int ReleaseMutex(
        void* param0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int SetProcessPriorityBoost(
        void* param0,
        int param1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int SetThreadPriority(
        void* param0,
        int param1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int SetPriorityClass(
        void* param0,
        uint param1);

    /// <summary>
    /// The returned handle is waited on with WaitForSingleObject and released with ReleaseMutex, as
    /// write_mutex is in the methods below.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* CreateMutexA(
        _SECURITY_ATTRIBUTES* param0,
        int param1,
        sbyte* param2);

    /// <summary>
    /// Menu imports used to read and extend a window's menu. GetMenuItemCount gives the number of
    /// positions that GetMenuItemInfoA and InsertMenuA can address.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int InsertMenuA(
        HMENU__* param0,
        uint param1,
        uint param2,
        uint param3,
        sbyte* param4);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int GetMenuItemInfoA(
        HMENU__* param0,
        uint param1,
        int param2,
        tagMENUITEMINFOA* param3);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int GetMenuItemCount(
        HMENU__* param0);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static HMENU__* GetMenu(
        HWND__* param0);

    /// <summary>
    /// A null name gives the handle of the executable that started the process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static HINSTANCE__* GetModuleHandleA(
        sbyte* param0);

    /// <summary>
    /// A timeout of uint.MaxValue is INFINITE, so every call below with that value waits until the
    /// mutex is free.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint WaitForSingleObject(
        void* param0,
        uint param1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int InterlockedDecrement(
        int* param0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int InterlockedIncrement(
        int* param0);

    /// <summary>
    /// Resource reading follows FindResourceA, then LoadResource, then LockResource for the bytes,
    /// with SizeofResource giving their length.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static HRSRC__* FindResourceA(
        HINSTANCE__* param0,
        sbyte* param1,
        sbyte* param2);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint SizeofResource(
        HINSTANCE__* param0,
        HRSRC__* param1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* LockResource(
        void* param0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* LoadResource(
        HINSTANCE__* param0,
        HRSRC__* param1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void DeleteCriticalSection(
        _RTL_CRITICAL_SECTION* param0);

    /// <summary>
    /// param1 is the destination capacity and param3 the bytes to move. A count larger than the
    /// capacity makes the call fail.
    /// </summary>
    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int memmove_s(
        void* param0,
        uint param1,
        void* param2,
        uint param3);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void _CxxThrowException(
        void* param0,
        _s__ThrowInfo* param1);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static int memcpy_s(
        void* param0,
        uint param1,
        void* param2,
        uint param3);

    [DllImport("[C]", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe extern static void free(
        void* param0);

    /// <summary>
    /// Trace: __native_dllmain_reason uint.MaxValue gives true. Otherwise a __native_vcclrit_reason
    /// other than uint.MaxValue gives true. Otherwise reasons 0 and 1 give false, and any other
    /// reason, such as 2, gives true.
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
    /// Returns 0 in every case. The KeepAlive call on a boxed constant keeps no caller object
    /// alive.
    /// </summary>
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// The default domain needs initialization until defaultDomainInitialized is set. Any other
    /// domain needs it only while domainInitialized is false and the native startup state is still
    /// __uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsModuleInitialization()
    {
        return (IsDefaultDomain() && !defaultDomainInitialized) || (IsNotDefaultDomain() && !domainInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// These Reset methods return their fields to the starting values that the state checks expect:
    /// 0, false or NotStarted.
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetInitializedNativeFromCctor()
    {
        initializedNativeFromCctor = false;
    }

    internal static void ResetPerProcessState()
    {
        perProcessState = Progress.State.NotStarted;
    }

    internal static void ResetNativeState()
    {
        nativeState = Progress.State.NotStarted;
    }

    internal static void ResetPerAppDomainState()
    {
        perAppDomainState = Progress.State.NotStarted;
    }

    internal static void ResetVtablesState()
    {
        vtablesState = Progress.State.NotStarted;
    }

    /// <summary>
    /// Stores a stage-specific error text in the message handle and then marks the default domain
    /// initialized.
    /// </summary>
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* support)
    {
        // The text is stored first so that an exception raised by the next step can be reported
        // with it through GetLoadErrorMessage.
        SetLoadErrorMessage((Pair*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        MarkDefaultDomainInitialized();
        return;
    }

    [DebuggerStepThrough()]
    internal unsafe static void RegisterUnloadEvents(LanguageSupport* support)
    {
        // Same pattern as the other stages: the message is set before the step that might throw.
        SetLoadErrorMessage((Pair*)support, "The C++ module failed to load during registration for the unload events.\n");

        // DomainUnload becomes the callback that counts this domain out when it unloads.
        RegisterModuleUninitializer(new EventHandler(DomainUnload));

        return;
    }

    internal static void CallAppExitCallback()
    {
        _app_exit_callback();
        return;
    }

    /// <summary>
    /// _cexit runs only if nativeRuntimeStarted was set, and the startup state is reset so a later
    /// load can initialise again.
    /// </summary>
    internal unsafe static int UninitializeDefaultDomain(void* cookie)
    {
        // The exit callbacks run first, while the native runtime is still up; only then is it shut
        // down.
        _exit_callback();

        // Clearing defaultDomainInitialized makes NeedsModuleInitialization return true again for
        // the default domain.
        defaultDomainInitialized = false;
        // Without this check _cexit could run for a runtime that was never started or was already
        // shut down.
        if (nativeRuntimeStarted)
        {
            _cexit();
            // Resetting the startup state to __uninitialized lets a later load in another domain
            // satisfy NeedsModuleInitialization again.
            __native_startup_state = __enative_startup_state.__uninitialized;
            nativeRuntimeStarted = false;
        }

        domainInitialized = false;

        return 0;
    }

    /// <summary>
    /// The exchange on uninitialized makes the body run at most once per domain. appDomainCount
    /// counts loaded domains, and only the last one out runs CallUninitializeDefaultDomain.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod()]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // initialized gates the whole body, and the Exchange below makes the body run at most once
        // even if unload is signalled twice.
        if (initialized != 0)
        {
            if (Interlocked.Exchange(ref uninitialized, 1) == 0)
            {
                // Interlocked.Decrement returns the new count. Example: with two domains loaded
                // the first unload leaves 1 and is not last, and the second leaves 0 and is last.
                bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;

                // Each domain's exit callbacks run on its own unload, before the last-domain
                // teardown.
                _app_exit_callback();
                if (lastDomain)
                {
                    CallUninitializeDefaultDomain();
                }
            }
        }
    }

    /// <summary>
    /// Undoes the appDomainCount increment of a failed InitializeModule and runs the same exit path
    /// as a normal unload.
    /// </summary>
    [DebuggerStepThrough()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void CleanupModule(LanguageSupport* support, Exception innerException)
    {
        try
        {
            // Only called after the increment in InitializeModule succeeded, so this decrement
            // balances it exactly.
            bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;

            CallAppExitCallback();
            if (lastDomain)
            {
                CallUninitializeDefaultDomain();
            }
        }
        catch (Exception exception)
        {
            // An exception during cleanup is wrapped together with the original load exception, so
            // neither is lost.
            ThrowNestedModuleLoadException(innerException, exception);
        }
    }

    /// <summary>
    /// Counts this domain in, then marks it initialized. On failure it reverses the count and
    /// rethrows with the stored error text.
    /// </summary>
    [DebuggerStepThrough()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void InitializeModule(LanguageSupport* support)
    {
        // Records whether the increment happened, so the catch block undoes it only when it did.
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetLoadErrorMessage((Pair*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The work sits in an empty try's finally. Finally blocks are not cut short by a
            // thread abort, so the increment and the counted flag are always set together.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref appDomainCount);

                counted = true;
            }

            // If this throws, counted is already true and the catch runs CleanupModule before
            // rethrowing.
            MarkDomainInitialized(support);
        }
        catch (Exception exception)
        {
            if (counted)
            {
                CleanupModule(support, exception);
            }

            // Reports the message last stored by SetLoadErrorMessage, with the caught exception as
            // inner exception.
            ThrowModuleLoadException(GetLoadErrorMessage((Pair*)support), exception);
        }
    }

    /// <summary>
    /// Allocates the message handle in place and returns the same pointer, so the block is usable
    /// by SetLoadErrorMessage right away.
    /// </summary>
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* support)
    {
        AllocateMessageHandle((Pair*)support);

        return support;
    }

    /// <summary>
    /// Frees the handle made by ConstructLanguageSupport. It must run once for each construction.
    /// </summary>
    internal unsafe static void DestructLanguageSupport(LanguageSupport* support)
    {
        FreeMessageHandle((Pair*)support);
        return;
    }

    /// <summary>
    /// Creates a normal GCHandle with no target and stores its value in the first 32 bits of the
    /// block. SetLoadErrorMessage and GetLoadErrorMessage later read it from there.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static Pair* AllocateMessageHandle(Pair* pair)
    {
        IntPtr intPtr = (nint)GCHandle.Alloc(null);

        *(int*)pair = (int)intPtr.ToPointer();

        return pair;
    }

    /// <summary>
    /// Rebuilds the GCHandle from the stored 32-bit value, frees it and zeroes the slot. It must be
    /// called at most once per AllocateMessageHandle.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static void FreeMessageHandle(Pair* pair)
    {
        IntPtr intPtr;

        intPtr = new IntPtr(*(int*)pair);
        GCHandle handle = (GCHandle)intPtr;
        handle.Free();
        *(int*)pair = 0;

        return;
    }

    /// <summary>
    /// Replaces the target of the stored handle with the message. The handle keeps the string
    /// reachable for the garbage collector, and the block itself holds only the handle value.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static Pair* SetLoadErrorMessage(Pair* pair, string message)
    {
        IntPtr intPtr;

        intPtr = new IntPtr(*(int*)pair);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = message;

        return pair;
    }

    /// <summary>
    /// Returns the message last stored, or null if none was set since allocation.
    /// </summary>
    internal unsafe static string GetLoadErrorMessage(Pair* pair)
    {
        IntPtr intPtr;

        intPtr = new IntPtr(*(int*)pair);
        GCHandle handle = (GCHandle)intPtr;
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns the GCHandle boxed as ValueType when lockHandle is non-null, and null otherwise, so
    /// callers must test for null before unboxing.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            IntPtr intPtr = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(intPtr);
        }

        return null;
    }

    /// <summary>
    /// The lock counts as created whenever GetLockObject returns a non-null object.
    /// </summary>
    [DebuggerStepThrough()]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockCreated()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first caller creates the lock object and resets the count to 0. Every caller, the first
    /// included, then adds one. Example: three CreateLock calls leave lockCount at 3.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static void CreateLock()
    {
        if (!IsLockCreated())
        {
            object value = new object();

            lockHandle = null;
            SetLockObject(value);
            lockCount = 0;
        }

        // Each increment must be balanced by one ReleaseLock.
        lockCount++;

        return;
    }

    /// <summary>
    /// Returns false without waiting when no lock exists, and true after Monitor.Enter. Only a true
    /// result should be paired with ExitLock.
    /// </summary>
    [DebuggerStepThrough()]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterLock()
    {
        bool result = false;

        if (IsLockCreated())
        {
            Monitor.Enter(GetLockObject());
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Mirrors EnterLock. When no lock exists it does nothing and returns false.
    /// </summary>
    [DebuggerStepThrough()]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ExitLock()
    {
        bool result = false;

        if (IsLockCreated())
        {
            Monitor.Exit(GetLockObject());
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Creates the lock or adds a reference, then confirms the lock object now exists.
    /// </summary>
    [DebuggerStepThrough()]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CreateLockAndCheck()
    {
        CreateLock();
        return IsLockCreated();
    }

    /// <summary>
    /// Drops one reference. When the count reaches 0, FreeLockHandle releases the lock handle.
    /// </summary>
    [DebuggerStepThrough()]
    internal static void ReleaseLock()
    {
        lockCount--;

        if (lockCount == 0)
        {
            FreeLockHandle();
        }

        return;
    }

    /// <summary>
    /// Returns 1 after creating an empty managed exit list, or 0 if the lock could not be created,
    /// in which case the list fields are left unchanged.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;

        if (CreateLockAndCheck())
        {
            // 128 bytes for 32 entries gives 4 bytes per entry.
            IntPtr intPtr = Marshal.AllocHGlobal(128);

            // The start is stored encoded, so readers must decode it before walking the list.
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            // Begin equal to end means the list holds no callbacks yet.
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;

            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m for the appdomain exit list.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static int _initatexit_app_domain()
    {
        // Starts at 1 and is never changed, so the method returns 1 even when the lock was not
        // created and the list fields stay untouched.
        int result = 1;

        if (CreateLockAndCheck())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);

            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return result;
    }

    /// <summary>
    /// The module is found through the ThisModule type, which places it in this assembly.
    /// </summary>
    [DebuggerStepThrough()]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming pointer value is really a metadata token. It is resolved within this module to
    /// a method handle, and that method's native entry point is returned.
    /// </summary>
    [DebuggerStepThrough()]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The cast keeps only the low 32 bits of the pointer value, which is where the token sits.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// Reads a 32-bit pointer stored at the start of the holder and releases it with delete when it
    /// is nonzero.
    /// </summary>
    internal unsafe static void DeleteStoredPointer(std.ag* holder)
    {
        uint stored = (uint)(*(int*)holder);

        if (stored != 0)
        {
            delete((void*)stored);
        }

        return;
    }

    /// <summary>
    /// Adds AtExitCallback to the managed exit list through _atexit_m.
    /// </summary>
    internal unsafe static void RegisterAtExitCallback()
    {
        _atexit_m((delegate*<void>)(&AtExitCallback));

        return;
    }

    /// <summary>
    /// Update tick. Nothing is sent unless the Ethernet connection, firmware check and controller
    /// enable flags are all true.
    /// </summary>
    internal unsafe static void MyUpdate()
    {
        if (ETHconnect && FWcheck && UC100enable)
        {
            // Holds write_mutex for the whole tick, so pi callbacks that take the same mutex run
            // between ticks and not in the middle of one.
            WaitForSingleObject(write_mutex, uint.MaxValue);
            // The status command is skipped while Indulas or Probe is set, or while the planner
            // flag at +2384624 is nonzero.
            if (!Indulas && !Probe && *(byte*)((nint)MainPlanner + 2384624) == 0)
            {
                ETHout(StatusCommand);
            }

            // ZbuffT is set before the sends, while the mutex is still held.
            ZbuffT = Zbuff - 1;

            // Seven SendBlock calls in a row, so each tick sends up to seven blocks.
            SendBlock();
            SendBlock();
            SendBlock();
            SendBlock();
            SendBlock();
            SendBlock();
            SendBlock();

            ReleaseMutex(write_mutex);
        }
    }

    /// <summary>
    /// Runs MegszRutin under write_mutex so it cannot overlap an update tick.
    /// </summary>
    internal unsafe static void piUpdate()
    {
        WaitForSingleObject(write_mutex, uint.MaxValue);
        MegszRutin();
        ReleaseMutex(write_mutex);
    }

    /// <summary>
    /// Converts a dwell time to a count, starts it from now and copies it into the engine at
    /// +166476.
    /// </summary>
    internal unsafe static void piDoDwell(double time)
    {
        // When the planner byte at +1171517 is clear the time is scaled by 1000, otherwise it is
        // used as given.
        if (*(byte*)((nint)MainPlanner + 1171517) == 0)
        {
            time = time * 1000;
        }

        // The cast truncates, then 200 is taken off and the result is floored at 0. Example: 1.5
        // scaled gives 1500 and then 1300, while 0.1 scaled gives 100, then -100, clamped to 0.
        DwellTime = (int)time - 200;
        if (DwellTime < 0)
        {
            DwellTime = 0;
        }

        // The start comes from GetTickCount as an int, so elapsed time is measured against
        // DwellTime in the same millisecond ticks.
        DwellStartTime = (int)GetTickCount();
        *(int*)((nint)Engine + 166476) = DwellTime;
    }

    /// <summary>
    /// Only raises the ParamLoad and Stop flags. The work happens where those flags are read.
    /// </summary>
    internal static void piReset()
    {
        ParamLoad = true;
        Stop = true;
    }

    internal static void piJogOn(short axis, short dir, double speed)
    {
        JogOnAxis(axis, dir, speed);
    }

    /// <summary>
    /// Ends jogging on one axis, and sets the engine byte at +163910 only when no axis is jogging
    /// any more.
    /// </summary>
    internal unsafe static void piJogOff(short axis)
    {
        // injog is rebuilt from scratch below, so a value left from an earlier call has no effect.
        injog = false;

        *(sbyte*)((nint)Engine + axis * 96 + 163956) = 0;
        // The six checks read the same per-axis jog byte at a 96-byte stride: +163956 for axis 0
        // up to +164436 for axis 5. The axis being stopped was cleared just above, so it never
        // counts.
        if (*(byte*)((nint)Engine + 163956) != 0)
        {
            injog = true;
        }

        if (*(byte*)((nint)Engine + 164052) != 0)
        {
            injog = true;
        }

        if (*(byte*)((nint)Engine + 164148) != 0)
        {
            injog = true;
        }

        if (*(byte*)((nint)Engine + 164244) != 0)
        {
            injog = true;
        }

        if (*(byte*)((nint)Engine + 164340) != 0)
        {
            injog = true;
        }

        // The else belongs only to the axis 5 check, but injog is false only when axes 0 to 4 are
        // clear. Together the byte at +163910 is written only when all six jog bytes are 0.
        if (*(byte*)((nint)Engine + 164436) != 0)
        {
            injog = true;
        }
        else
        {
            if (!injog)
            {
                *(sbyte*)((nint)Engine + 163910) = 1;
            }
        }

        // JogOffAxis runs in every case, after the shared state is updated.
        JogOffAxis(axis);
    }

    /// <summary>
    /// flags is a bitmask with bit 0 for X up to bit 5 for C. Example: 5 selects X and Z.
    /// </summary>
    internal unsafe static void piPurge(short flags)
    {
        // Holds write_mutex so the position rewrite and the limit upload cannot interleave with an
        // update tick.
        WaitForSingleObject(write_mutex, uint.MaxValue);
        // For each selected axis, when the engine byte at 166633 plus the axis index is set, the
        // value at 167096 plus four times the index is written into the axis position and its
        // shadow. Otherwise the shadow is refreshed from the axis position.
        if ((flags & 1) != 0)
        {
            // Same pattern for X and each later axis: only the offsets change, by 1, 4 and 96
            // bytes per axis.
            if (*(byte*)((nint)Engine + 166633) != 0)
            {
                int position = *(int*)((nint)Engine + 167096);

                *(int*)((nint)Engine + 163920) = position;
                Xp16 = position;
            }
            else
            {
                Xp16 = *(int*)((nint)Engine + 163920);
            }
        }

        if ((flags & 2) != 0)
        {
            if (*(byte*)((nint)Engine + 166634) != 0)
            {
                int position = *(int*)((nint)Engine + 167100);

                *(int*)((nint)Engine + 164016) = position;
                Yp16 = position;
            }
            else
            {
                Yp16 = *(int*)((nint)Engine + 164016);
            }
        }

        if ((flags & 4) != 0)
        {
            if (*(byte*)((nint)Engine + 166635) != 0)
            {
                int position = *(int*)((nint)Engine + 167104);

                *(int*)((nint)Engine + 164112) = position;
                Zp16 = position;
            }
            else
            {
                Zp16 = *(int*)((nint)Engine + 164112);
            }
        }

        if ((flags & 8) != 0)
        {
            if (*(byte*)((nint)Engine + 166636) != 0)
            {
                int position = *(int*)((nint)Engine + 167108);

                *(int*)((nint)Engine + 164208) = position;
                Ap16 = position;
            }
            else
            {
                Ap16 = *(int*)((nint)Engine + 164208);
            }
        }

        if ((flags & 0x10) != 0)
        {
            if (*(byte*)((nint)Engine + 166637) != 0)
            {
                int position = *(int*)((nint)Engine + 167112);

                *(int*)((nint)Engine + 164304) = position;
                Bp16 = position;
            }
            else
            {
                Bp16 = *(int*)((nint)Engine + 164304);
            }
        }

        if ((flags & 0x20) != 0)
        {
            if (*(byte*)((nint)Engine + 166638) != 0)
            {
                int position = *(int*)((nint)Engine + 167116);

                *(int*)((nint)Engine + 164400) = position;
                Cp16 = position;
            }
            else
            {
                Cp16 = *(int*)((nint)Engine + 164400);
            }
        }

        // CoordLoad reloads all six shadows from the engine and sends the coordinates, so
        // unselected axes are resent as well.
        CoordLoad();
        // ETHbusy stays set only for the duration of the limit upload.
        if (!ETHbusy)
        {
            ETHbusy = true;
            ETHSzLimitLoad();
            ETHbusy = false;
        }

        ReleaseMutex(write_mutex);
    }

    /// <summary>
    /// Only raises Probe. MyUpdate suppresses the status command while it is set.
    /// </summary>
    internal static void piProbe()
    {
        Probe = true;
    }

    /// <summary>
    /// Homes one axis, but only when the trajectory ring's two counters are equal and the
    /// flags at +163908 and +167278 are both clear. Otherwise the request is dropped silently.
    /// </summary>
    internal unsafe static void piHome(short axis)
    {
        if (!(*(int*)((nint)Engine + RingSent) == *(int*)((nint)Engine + RingWritten) && *(byte*)((nint)Engine + 163908) == 0 && *(byte*)((nint)Engine + 167278) == 0))
        {
            return;
        }

        // Axis entries begin at +163920 and are 96 bytes apart. The entry's +89 byte and +92 index
        // are read at +164009 and +164012 from the base.
        int axisOffset = axis * 96;

        // An axis whose +89 byte is set is not homed itself. It takes the flag at 166553 from the
        // axis named by its +92 index, clears its own +163964 byte and returns, without taking the
        // mutex.
        if (*(byte*)((nint)Engine + axisOffset + 164009) != 0)
        {
            // The index stored at +92 picks which axis's byte at 166553 is tested.
            if (*(byte*)((nint)Engine + *(int*)((nint)Engine + axisOffset + 164012) + 166553) != 0)
            {
                *(sbyte*)((nint)Engine + axis + 166553) = 1;
            }

            *(sbyte*)((nint)Engine + axisOffset + 163964) = 0;

            return;
        }

        // HomeAxis is set before the mutex is taken; the tied-axis checks further down compare
        // against it.
        HomeAxis = (uint)axis;
        WaitForSingleObject(write_mutex, uint.MaxValue);

        // A clear planner byte at +2745206 starts a normal homing run. A set byte instead treats
        // axis as a bitmask and copies positions directly.
        if (*(byte*)((nint)MainPlanner + 2745206) == 0)
        {
            // Per-axis int at +801584 times per-axis double at +586952, divided by 100. Example:
            // 50 and 2000.0 give 1000.
            HomeSpeed = *(int*)((axis << 2) + (nint)MainPlanner + 801584) * *(double*)((axis << 3) + (nint)MainPlanner + 586952) / 100;
            // ETHbusy guards against nested network calls. A call made while another one holds
            // ETHbusy is skipped, not queued.
            if (!ETHbusy)
            {
                ETHbusy = true;
                ETHHomeOn();
                ETHbusy = false;
            }

            *(sbyte*)((nint)MainPlanner + 2384336) = 0;
            *(sbyte*)((nint)Engine + 166784) = 1;
            // HomeRun, the axis's +163964 byte and the cleared per-axis 166553 byte are set after
            // the network call, all inside the mutex.
            HomeRun = true;
            *(sbyte*)((nint)Engine + axisOffset + 163964) = 1;
            *(sbyte*)((nint)Engine + axis + 166553) = 0;
            // Axes 3, 4 and 5 are checked here. If one has its +89 byte set and its +92 index
            // equals HomeAxis, its own 166553 byte (166556 to 166558) is cleared as well.
            if (*(byte*)((nint)Engine + 164297) != 0 && *(int*)((nint)Engine + 164300) == (int)HomeAxis)
            {
                *(sbyte*)((nint)Engine + 166556) = 0;
            }

            if (*(byte*)((nint)Engine + 164393) != 0 && *(int*)((nint)Engine + 164396) == (int)HomeAxis)
            {
                *(sbyte*)((nint)Engine + 166557) = 0;
            }

            if (*(byte*)((nint)Engine + 164489) != 0 && *(int*)((nint)Engine + 164492) == (int)HomeAxis)
            {
                *(sbyte*)((nint)Engine + 166558) = 0;
            }
        }
        else
        {
            // In this branch axis is a bitmask over axes 0 to 5. Example: 5 sets the 166553 byte
            // of axes 0 and 2 and copies their positions.
            int bit = 0;
            TrajBuffer* position = (TrajBuffer*)((nint)Engine + 163920);
            TrajBuffer* machinePosition = (TrajBuffer*)((nint)Engine + 167096);

            do
            {
                // For each set bit, the machine position int is copied into the axis position
                // slot.
                if ((axis >> bit & 1) != 0)
                {
                    *(sbyte*)(bit + (nint)Engine + 166553) = 1;
                    *(int*)position = *(int*)machinePosition;
                }

                bit++;
                // Machine positions are 4 bytes apart and axis entries 96, so both pointers move
                // in step with bit.
                machinePosition = (TrajBuffer*)((nint)machinePosition + 4);
                position = (TrajBuffer*)((nint)position + 96);
            }
            while (bit < 6);
        }

        ReleaseMutex(write_mutex);
    }

    /// <summary>
    /// Scans 52 input entries 16 bytes apart and calls SetInp for each enabled one whose port and
    /// pin map to a bit of INPA or INPB.
    /// </summary>
    internal unsafe static void GetInp()
    {
        int index = 0;

        // entry points at the pin byte. The enable byte is one before it and the port byte one
        // after.
        TrajBuffer* entry = (TrajBuffer*)((nint)Engine + 164593);

        do
        {
            // Port 2 inputs read INPA. Example: pin 3 gives SetInp(index, INPA & 256), which is
            // 256 when that bit is set and 0 otherwise.
            if (*(byte*)((nint)entry - 1) != 0 && *(sbyte*)((nint)entry + 1) == 2)
            {
                // Pins outside 1 to 6 fall through the switch, so no SetInp call is made for that
                // entry.
                switch (*(sbyte*)entry)
                {
                    case 1:
                        SetInp(index, INPA & 4096);
                        break;
                    case 2:
                        SetInp(index, INPA & 4);
                        break;
                    case 3:
                        SetInp(index, INPA & 256);
                        break;
                    case 4:
                        SetInp(index, INPA & 16);
                        break;
                    case 5:
                        SetInp(index, INPA & 32);
                        break;
                    case 6:
                        SetInp(index, INPA & 1);
                        break;
                }
            }

            // Port 3 pins 10 to 13 and 15 are handled. Pin 11 reads INPA while the others read
            // INPB, and any other pin makes no call.
            if (*(byte*)((nint)entry - 1) != 0 && *(sbyte*)((nint)entry + 1) == 3)
            {
                switch (*(sbyte*)entry)
                {
                    case 10:
                        SetInp(index, INPB & 1);
                        break;
                    case 11:
                        SetInp(index, INPA & 2);
                        break;
                    case 12:
                        SetInp(index, INPB & 4096);
                        break;
                    case 13:
                        SetInp(index, INPB & 16384);
                        break;
                    case 15:
                        SetInp(index, INPB & 8192);
                        break;
                }
            }

            index++;
            // The 16-byte step matches the input table stride used by InpCheck.
            entry = (TrajBuffer*)((nint)entry + 16);
        }
        while (index < 52);
    }

    /// <summary>
    /// Copies a null-terminated message into the planner's error string at +1161996.
    /// </summary>
    internal unsafe static void SetMachError(sbyte* msg)
    {
        sbyte* length;

        void* errorText;

        // The null test covers the address itself, not the string it points to.
        errorText = (void*)((nint)MainPlanner + 1161996);
        if (errorText != null)
        {
            // A null message is passed with a zero length.
            if (msg == null)
            {
                length = null;
            }
            else
            {
                sbyte* end;

                end = msg;
                // Counts bytes up to the terminator. An empty string leaves end equal to msg, so
                // the length is 0.
                if (*msg != 0)
                {
                    do
                    {
                        end++;
                    }
                    while (*end != 0);
                }

                // The byte count is carried in a pointer-typed variable because SetString takes it
                // in that form.
                length = (sbyte*)((nint)end - (nint)msg);
            }

            // SetString receives the source pointer and the byte count, without the terminator.
            SetString((ATL.CString*)errorText, msg, length);
        }

        return;
    }

    /// <summary>
    /// Loads the six engine axis positions into integer offsets, unit-scaled offsets and 16
    /// shadows, then sends them over Ethernet.
    /// </summary>
    internal unsafe static void CoordLoad()
    {
        int xPos = *(int*)((nint)Engine + 163920);

        Xoffi = xPos;

        int yPos = *(int*)((nint)Engine + 164016);

        Yoffi = yPos;

        int zPos = *(int*)((nint)Engine + 164112);

        Zoffi = zPos;

        // Axes 3 to 5 whose +89 byte is set get an integer offset of 0. Their scaled offset below
        // still uses the raw position.
        if (*(byte*)((nint)Engine + 164297) != 0)
        {
            Aoffi = 0;
        }
        else
        {
            Aoffi = *(int*)((nint)Engine + 164208);
        }

        if (*(byte*)((nint)Engine + 164393) != 0)
        {
            Boffi = 0;
        }
        else
        {
            Boffi = *(int*)((nint)Engine + 164304);
        }

        if (*(byte*)((nint)Engine + 164489) != 0)
        {
            Coffi = 0;
        }
        else
        {
            Coffi = *(int*)((nint)Engine + 164400);
        }

        int aPos = *(int*)((nint)Engine + 164208);
        int bPos = *(int*)((nint)Engine + 164304);
        int cPos = *(int*)((nint)Engine + 164400);

        // Each scaled offset is the position divided by the planner's per-axis double at +586904
        // plus 8 times the axis index. Example: 1000 over 200.0 gives 5.0.
        if (*(int*)((nint)MainPlanner + 586884) == 0)
        {
            Xoffd = 1.0 / *(double*)((nint)MainPlanner + 586904) * xPos;
            Yoffd = 1.0 / *(double*)((nint)MainPlanner + 586912) * yPos;
            Zoffd = 1.0 / *(double*)((nint)MainPlanner + 586920) * zPos;
            Aoffd = 1.0 / *(double*)((nint)MainPlanner + 586928) * aPos;
            Boffd = 1.0 / *(double*)((nint)MainPlanner + 586936) * bPos;
            Coffd = 1.0 / *(double*)((nint)MainPlanner + 586944) * cPos;
        }
        else
        {
            // When the int at +586884 is nonzero, the divisor is first divided by 25.4, the number
            // of millimetres in an inch. Example: 1000 over 200.0/25.4 gives 127.0.
            Xoffd = 1.0 / (*(double*)((nint)MainPlanner + 586904) / 25.4) * xPos;
            Yoffd = 1.0 / (*(double*)((nint)MainPlanner + 586912) / 25.4) * yPos;
            Zoffd = 1.0 / (*(double*)((nint)MainPlanner + 586920) / 25.4) * zPos;
            Aoffd = 1.0 / (*(double*)((nint)MainPlanner + 586928) / 25.4) * aPos;
            Boffd = 1.0 / (*(double*)((nint)MainPlanner + 586936) / 25.4) * bPos;
            Coffd = 1.0 / (*(double*)((nint)MainPlanner + 586944) / 25.4) * cPos;
        }

        // Shadows are set from the same values read at the start, so they match the offsets just
        // computed.
        Xp16 = xPos;
        Yp16 = yPos;
        Zp16 = zPos;
        Ap16 = aPos;
        Bp16 = bPos;
        Cp16 = cPos;

        // The coordinate send is skipped, not retried, when another network call holds ETHbusy.
        if (!ETHbusy)
        {
            ETHbusy = true;

            ETHCoord();

            ETHbusy = false;
        }

        return;
    }

    /// <summary>
    /// Copies the encoder settings from the dialog, but only while it exists and is visible.
    /// </summary>
    internal static void EncPortPin()
    {
        if (USBCNC.MG.xyzDemoDialog != null)
        {
            USBCNC.XYZDemoDialog xyzDemoDialog = USBCNC.MG.xyzDemoDialog;
            // Pins and ports are stored as combo box indexes, so a box with no selection stores
            // -1.
            if (xyzDemoDialog.Visible)
            {
                EncAPin = xyzDemoDialog.comboBox2.SelectedIndex;
                EncBPin = xyzDemoDialog.comboBox3.SelectedIndex;
                EncAPort = xyzDemoDialog.comboBox4.SelectedIndex;
                EncBPort = xyzDemoDialog.comboBox5.SelectedIndex;
                EncRevDir = xyzDemoDialog.checkBox5.Checked;

                // The pattern also matches an empty string. Text with any non-digit fails it, and
                // EncPPR then keeps its previous value.
                if (Regex.IsMatch(xyzDemoDialog.textBox2.Text, "^[0-9]*$"))
                {
                    // Empty text shows a warning, then writes 1 back to the box and to EncPPR.
                    if (xyzDemoDialog.textBox2.Text != "")
                    {
                        EncPPR = int.Parse(xyzDemoDialog.textBox2.Text);
                    }
                    else
                    {
                        MessageBox.Show("Invalid PPR number!", "AXBB CNC motion controller", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        xyzDemoDialog.textBox2.Text = "1";
                        EncPPR = 1;
                    }
                }

                // Floors EncPPR at 1, so an entry of 0 becomes 1.
                if (EncPPR < 1)
                {
                    EncPPR = 1;
                }

                // ParamLoad is raised after every visible-dialog pass, whether or not any value
                // changed.
                ParamLoad = true;
            }
        }

        return;
    }

    /// <summary>
    /// Reads the index prescaler from the dialog and keeps it in the range 1 to 999.
    /// </summary>
    internal static void IndexChange()
    {
        // Starts at 0 so that text failing the digit pattern drops into the out-of-range branch
        // below.
        int prescale = 0;

        if (USBCNC.MG.xyzDemoDialog != null)
        {
            USBCNC.XYZDemoDialog xyzDemoDialog = USBCNC.MG.xyzDemoDialog;
            // Empty text warns and becomes 1. Non-digit text leaves prescale at 0.
            if (Regex.IsMatch(xyzDemoDialog.textBox1.Text, "^[0-9]*$"))
            {
                if (xyzDemoDialog.textBox1.Text != "")
                {
                    prescale = int.Parse(xyzDemoDialog.textBox1.Text);
                }
                else
                {
                    MessageBox.Show("Invalid Index Prescaler number!", "AXBB CNC motion controller", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    xyzDemoDialog.textBox1.Text = "1";
                    prescale = 1;
                }
            }

            // Anything outside 1 to 999 stores 1 and writes 1 back. Example: "1000" or "abc" both
            // end as 1.
            if (prescale >= 1 && prescale <= 999)
            {
                IndexPrescale = prescale;
            }
            else
            {
                IndexPrescale = 1;
                xyzDemoDialog.textBox1.Text = "1";
            }
        }

        return;
    }

    /// <summary>
    /// True when an enabled axis has its step pin on port 1 in the range 1 to 17, or on port 3 at a
    /// pin from 1 to 9 or pin 14, 16 or 17. Axis entries are 96 bytes apart.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool StepCheck(sbyte Ax)
    {
        TrajBuffer* axisEntry = (TrajBuffer*)((nint)Engine + (Ax * 96));

        byte enabled = *(byte*)((nint)axisEntry + 163955);

        // Port 1 accepts any pin from 1 to 17.
        if (enabled != 0 && *(sbyte*)((nint)axisEntry + 163930) == 1)
        {
            sbyte pin = *(sbyte*)((nint)axisEntry + 163928);

            if (pin > 0 && pin < 18)
            {
                return true;
            }
        }

        // A disabled axis, or a port other than 1 and 3, ends here with false.
        if (enabled == 0 || *(sbyte*)((nint)axisEntry + 163930) != 3)
        {
            return false;
        }

        sbyte portPin = *(sbyte*)((nint)axisEntry + 163928);

        // Example: port 3 pin 12 is rejected, while pin 14 is accepted.
        return (portPin > 0 && portPin < 10) || portPin == 14 || portPin == 16 || portPin == 17;
    }

    /// <summary>
    /// Same rule as StepCheck for the direction pin.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DirCheck(sbyte Ax)
    {
        TrajBuffer* axisEntry = (TrajBuffer*)((nint)Engine + (Ax * 96));

        byte enabled = *(byte*)((nint)axisEntry + 163955);

        // Uses the axis entry's direction pin at +163929 and port at +163931, one byte past the
        // step fields.
        if (enabled != 0 && *(sbyte*)((nint)axisEntry + 163931) == 1)
        {
            sbyte pin = *(sbyte*)((nint)axisEntry + 163929);

            if (pin > 0 && pin < 18)
            {
                return true;
            }
        }

        if (enabled == 0 || *(sbyte*)((nint)axisEntry + 163931) != 3)
        {
            return false;
        }

        sbyte portPin = *(sbyte*)((nint)axisEntry + 163929);

        return (portPin > 0 && portPin < 10) || portPin == 14 || portPin == 16 || portPin == 17;
    }

    /// <summary>
    /// Same port and pin rule as StepCheck, applied to the 5-byte output entries with pin at
    /// +165441, port at +165442 and the enable byte just before the pin.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool OutCheck(sbyte Ax)
    {
        // (Ax + 33088) * 5 equals 165440 + 5 * Ax, the enable byte directly before each output's
        // pin byte.
        byte enabled = *(byte*)((Ax + 33088) * 5 + (nint)Engine);
        TrajBuffer* outEntry = (TrajBuffer*)((nint)Engine + (Ax * 5));

        if (enabled != 0 && *(sbyte*)((nint)outEntry + 165442) == 1)
        {
            sbyte pin = *(sbyte*)((nint)outEntry + 165441);

            if (pin > 0 && pin < 18)
            {
                return true;
            }
        }

        if (enabled == 0 || *(sbyte*)((nint)outEntry + 165442) != 3)
        {
            return false;
        }

        sbyte portPin = *(sbyte*)((nint)outEntry + 165441);

        return (portPin > 0 && portPin < 10) || portPin == 14 || portPin == 16 || portPin == 17;
    }

    /// <summary>
    /// Input entries are 16 bytes apart. Port 2 accepts pins 1 to 6 and port 3 accepts pins 10 to
    /// 13 and 15, the same pins GetInp and KonvInp handle.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool InpCheck(sbyte Ax)
    {
        // (Ax + 10287) * 16 equals 164592 + 16 * Ax, the enable byte before the input pin byte.
        byte enabled = *(byte*)((Ax + 10287) * 16 + (nint)Engine);
        TrajBuffer* inEntry = (TrajBuffer*)((nint)Engine + (Ax * 16));

        if (enabled != 0 && *(sbyte*)((nint)inEntry + 164594) == 2)
        {
            sbyte pin = *(sbyte*)((nint)inEntry + 164593);

            if (pin > 0 && pin < 7)
            {
                return true;
            }
        }

        if (enabled == 0 || *(sbyte*)((nint)inEntry + 164594) != 3)
        {
            return false;
        }

        sbyte portPin = *(sbyte*)((nint)inEntry + 164593);

        // Example: port 3 pin 14 is rejected, while pin 15 is accepted.
        return (portPin >= 10 && portPin <= 13) || portPin == 15;
    }

    /// <summary>
    /// Applies the bits of the three OUTBe and three OUTKi words to the state byte at +165444 of
    /// each enabled output on port 1 or port 3.
    /// </summary>
    internal unsafe static void OutStateCheck()
    {
        // When all six words are 0 there is nothing to apply and no output is touched.
        if ((OUTBe1 | OUTBe2 | OUTBe3 | OUTKi1 | OUTKi2 | OUTKi3) != 0)
        {
            int output = 7;

            do
            {
                // Covers outputs 7 to 29 and skips 13 to 15, which leaves twenty outputs.
                if (output < 13 || output > 15)
                {
                    if (*(byte*)((output + 33088) * 5 + (nint)Engine) != 0)
                    {
                        TrajBuffer* outEntry = (TrajBuffer*)((nint)Engine + (output * 5));

                        // Port 1 outputs. A pin with no case in the switch is not written.
                        if (*(sbyte*)((nint)outEntry + 165442) == 1)
                        {
                            sbyte pin = *(sbyte*)((nint)outEntry + 165441);

                            if (pin != 0)
                            {
                                // For port 1 pins 1 to 8 an OUTBe bit writes 0 and an OUTKi bit
                                // writes 1. For pins 9 to 17 the two are reversed. The OUTKi test
                                // comes second, so it wins when both bits are set.
                                switch (pin - 1)
                                {
                                    case 0:
                                        if ((OUTBe2 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 1:
                                        if ((OUTBe3 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi3 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 2:
                                        if ((OUTBe2 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 3:
                                        if ((OUTBe2 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 4:
                                        if ((OUTBe2 & 0x1000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x1000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 5:
                                        if ((OUTBe2 & 0x2000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x2000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 6:
                                        if ((OUTBe2 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi2 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 7:
                                        if ((OUTBe1 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        if ((OUTKi1 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        break;
                                    case 8:
                                        // From pin 9 onward OUTBe writes 1 and OUTKi writes 0, the
                                        // same split at pin 8 that OutNeg uses for port 1.
                                        if ((OUTBe2 & 0x20) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 0x20) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 9:
                                        if ((OUTBe2 & 0x10) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 0x10) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 10:
                                        if ((OUTBe2 & 8) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 8) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 11:
                                        if ((OUTBe2 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 12:
                                        if ((OUTBe2 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 13:
                                        if ((OUTBe2 & 1) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 1) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 14:
                                        if ((OUTBe1 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 15:
                                        if ((OUTBe1 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 16:
                                        if ((OUTBe2 & 0x100) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi2 & 0x100) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                }
                            }
                        }
                    }

                    // Port 3 outputs are checked separately. An entry has one port value, so at
                    // most one of the two blocks writes for a given output.
                    if (*(byte*)((output + 33088) * 5 + (nint)Engine) != 0)
                    {
                        TrajBuffer* outEntry = (TrajBuffer*)((nint)Engine + (output * 5));

                        if (*(sbyte*)((nint)outEntry + 165442) == 3)
                        {
                            sbyte pin = *(sbyte*)((nint)outEntry + 165441);

                            if (pin != 0)
                            {
                                // For port 3 every handled pin maps OUTBe to 1 and OUTKi to 0.
                                // These are pins 1 to 9, 14, 16 and 17, the same set OutCheck
                                // accepts for port 3.
                                switch (pin - 1)
                                {
                                    case 0:
                                        if ((OUTBe3 & 0x20) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 0x20) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 1:
                                        if ((OUTBe3 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 2) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 2:
                                        if ((OUTBe3 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 3:
                                        if ((OUTBe1 & 8) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 8) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 4:
                                        if ((OUTBe3 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 0x400) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 5:
                                        if ((OUTBe3 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 0x200) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 6:
                                        if ((OUTBe1 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 0x8000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 7:
                                        if ((OUTBe1 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 0x4000) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 8:
                                        if ((OUTBe1 & 0x10) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 0x10) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    // Cases 13, 15 and 16 are pins 14, 16 and 17. Pins 10 to 13
                                    // and 15 have no case and are left unwritten.
                                    case 13:
                                        if ((OUTBe3 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 15:
                                        if ((OUTBe1 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi1 & 4) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                    case 16:
                                        if ((OUTBe3 & 1) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 1;
                                        }

                                        if ((OUTKi3 & 1) != 0)
                                        {
                                            *(sbyte*)((nint)outEntry + 165444) = 0;
                                        }

                                        break;
                                }
                            }
                        }
                    }
                }

                output++;
            }
            while (output < 30);
        }
    }

    /// <summary>
    /// Maps codes to 1 to 40. Codes come in pairs of consecutive values, 1839 and 1840 give 1 and
    /// 2, and each later pair is 256 higher. The run pauses after 3119 and 3120, which give 11 and
    /// 12, and resumes at 4143 and 4144, which give 13 and 14, continuing up to 7471 and 7472,
    /// which give 39 and 40.
    /// </summary>
    internal static int CommCheck(int x)
    {
        switch (x)
        {
            case 1839:
                return 1;
            case 1840:
                return 2;
            case 2095:
                return 3;
            case 2096:
                return 4;
            case 2351:
                return 5;
            case 2352:
                return 6;
            case 2607:
                return 7;
            case 2608:
                return 8;
            case 2863:
                return 9;
            case 2864:
                return 10;
            case 3119:
                return 11;
            case 3120:
                return 12;
            case 4143:
                return 13;
            case 4144:
                return 14;
            case 4399:
                return 15;
            case 4400:
                return 16;
            case 4655:
                return 17;
            case 4656:
                return 18;
            case 4911:
                return 19;
            case 4912:
                return 20;
            case 5167:
                return 21;
            case 5168:
                return 22;
            case 5423:
                return 23;
            case 5424:
                return 24;
            case 5679:
                return 25;
            case 5680:
                return 26;
            case 5935:
                return 27;
            case 5936:
                return 28;
            case 6191:
                return 29;
            case 6192:
                return 30;
            case 6447:
                return 31;
            case 6448:
                return 32;
            case 6703:
                return 33;
            case 6704:
                return 34;
            case 6959:
                return 35;
            case 6960:
                return 36;
            case 7215:
                return 37;
            case 7216:
                return 38;
            case 7471:
                return 39;
            case 7472:
                return 40;
            // Any other value, including 0 or negative input, gives 0, which is not a valid
            // channel number.
            default:
                return 0;
        }
    }

    /// <summary>
    /// Seeds the key stream from Key plus a fixed base, the same base CodeKi adds to the packet id.
    /// </summary>
    internal static void SetKey(int Key)
    {
        CodeKey = (uint)(Key + 538181632);
        // The first two GetCode values are discarded, matching the two discarded at the start of
        // CodeKi.
        GetCode();
        GetCode();

        return;
    }

    /// <summary>
    /// Decodes a packet in place and checks its checksum. It returns true only when the three
    /// header bytes decode to the expected values and the sum matches.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool CodeKi(byte* ETHData, int DLenght)
    {
        // Bytes 4 and 5 carry the packet id in big-endian order. They are read in clear and never
        // decoded.
        PacketID = (ushort)((ETHData[4] << 8) + ETHData[5]);

        CodeKey = PacketID + 538181632u;

        // Two draws are discarded after seeding, then one GetCode value is taken per decoded byte,
        // in order 0, 1, 2, 3, 6 and upward. Any change to that order changes every later byte.
        GetCode();
        GetCode();

        // Subtraction wraps modulo 256 through the byte cast. Example: 10 minus 20 gives 246.
        byte first = (byte)(ETHData[0] - GetCode());

        ETHData[0] = first;

        byte second = (byte)(ETHData[1] - GetCode());

        ETHData[1] = second;

        byte third = (byte)(ETHData[2] - GetCode());

        ETHData[2] = third;

        // A header mismatch returns false at once and leaves byte 3 and bytes from 6 on undecoded.
        if (first == 35 && second == 45 && third == 62)
        {
            ETHData[3] = (byte)(ETHData[3] - GetCode());
            // Decodes from byte 6 up to the last byte, including the two checksum bytes. Example:
            // with DLenght 8, bytes 6 and 7 are decoded here.
            if (DLenght > 6)
            {
                ushort index = 6;

                do
                {
                    ETHData[index] = (byte)(ETHData[index] - GetCode());
                    index = (ushort)(index + 1);
                }
                while (index < DLenght);
            }

            // Sums bytes 0 to DLenght-3 into a ushort that wraps at 65536. The already-decoded
            // header and the clear packet id bytes are both included.
            ushort sum = 0;

            for (ushort position = 0; position < DLenght - 2; position = (ushort)(position + 1))
            {
                sum = (ushort)(ETHData[position] + sum);
            }

            // The last two decoded bytes form a big-endian 16-bit value. Example: 0x01 and 0x2C
            // give 300.
            return sum == (ushort)((ETHData[DLenght - 2] << 8) + ETHData[DLenght - 1]);
        }

        return false;
    }

    /// <summary>
    /// Maps an input port and pin to a number from 1 to 11. Port 2 pins 1 to 6 give 1 to 6, and
    /// port 3 pins 10, 11, 12, 13 and 15 give 7 to 11.
    /// </summary>
    internal static int KonvInp(int Pin, int Port)
    {
        int result;

        switch (Port)
        {
            case 2:
                if (Pin == 1)
                {
                    result = 1;
                }
                else
                {
                    if (Pin == 2)
                    {
                        result = 2;
                    }
                    else
                    {
                        if (Pin == 3)
                        {
                            result = 3;
                        }
                        else
                        {
                            if (Pin == 4)
                            {
                                result = 4;
                            }
                            else
                            {
                                if (Pin == 5)
                                {
                                    result = 5;
                                }
                                else
                                {
                                    if (Pin == 6)
                                    {
                                        result = 6;
                                    }
                                    else
                                    {
                                        result = 0;
                                    }
                                }
                            }
                        }
                    }
                }
                break;
            case 3:
                if (Pin == 10)
                {
                    result = 7;
                }
                else
                {
                    if (Pin == 11)
                    {
                        result = 8;
                    }
                    else
                    {
                        if (Pin == 12)
                        {
                            result = 9;
                        }
                        else
                        {
                            if (Pin == 13)
                            {
                                result = 10;
                            }
                            else
                            {
                                if (Pin == 15)
                                {
                                    result = 11;
                                }
                                else
                                {
                                    result = 0;
                                }
                            }
                        }
                    }
                }
                break;
            // Other ports, and pins not listed above, give 0, which callers can treat as unmapped.
            default:
                result = 0;
                break;
        }

        return result;
    }

    /// <summary>
    /// Encoder inputs: port 1 pins 1 to 5 give 1 to 5 and port 2 pins 1 to 5 give 6 to 10. Anything
    /// else gives 0.
    /// </summary>
    internal static int KonvInpEncoder(int Pin, int Port)
    {
        int result;

        switch (Port)
        {
            case 1:
                if (Pin == 1)
                {
                    result = 1;
                }
                else
                {
                    if (Pin == 2)
                    {
                        result = 2;
                    }
                    else
                    {
                        if (Pin == 3)
                        {
                            result = 3;
                        }
                        else
                        {
                            if (Pin == 4)
                            {
                                result = 4;
                            }
                            else
                            {
                                if (Pin == 5)
                                {
                                    result = 5;
                                }
                                else
                                {
                                    result = 0;
                                }
                            }
                        }
                    }
                }
                break;
            case 2:
                if (Pin == 1)
                {
                    result = 6;
                }
                else
                {
                    if (Pin == 2)
                    {
                        result = 7;
                    }
                    else
                    {
                        if (Pin == 3)
                        {
                            result = 8;
                        }
                        else
                        {
                            if (Pin == 4)
                            {
                                result = 9;
                            }
                            else
                            {
                                if (Pin == 5)
                                {
                                    result = 10;
                                }
                                else
                                {
                                    result = 0;
                                }
                            }
                        }
                    }
                }
                break;
            default:
                result = 0;
                break;
        }

        return result;
    }

    /// <summary>
    /// Maps an output port and pin to a number by fixed table, with no arithmetic pattern. Example:
    /// port 1 pin 8 gives 2 and port 1 pin 17 gives 25.
    /// </summary>
    internal static int KonvOut(int Pin, int Port)
    {
        int result;

        switch (Port)
        {
            case 1:
                if (Pin == 1)
                {
                    result = 26;
                }
                else
                {
                    if (Pin == 2)
                    {
                        result = 47;
                    }
                    else
                    {
                        if (Pin == 3)
                        {
                            result = 31;
                        }
                        else
                        {
                            if (Pin == 4)
                            {
                                result = 32;
                            }
                            else
                            {
                                if (Pin == 5)
                                {
                                    result = 29;
                                }
                                else
                                {
                                    if (Pin == 6)
                                    {
                                        result = 30;
                                    }
                                    else
                                    {
                                        if (Pin == 7)
                                        {
                                            result = 27;
                                        }
                                        else
                                        {
                                            if (Pin == 8)
                                            {
                                                result = 2;
                                            }
                                            else
                                            {
                                                if (Pin == 9)
                                                {
                                                    result = 22;
                                                }
                                                else
                                                {
                                                    if (Pin == 10)
                                                    {
                                                        result = 21;
                                                    }
                                                    else
                                                    {
                                                        if (Pin == 11)
                                                        {
                                                            result = 20;
                                                        }
                                                        else
                                                        {
                                                            if (Pin == 12)
                                                            {
                                                                result = 19;
                                                            }
                                                            else
                                                            {
                                                                if (Pin == 13)
                                                                {
                                                                    result = 18;
                                                                }
                                                                else
                                                                {
                                                                    if (Pin == 14)
                                                                    {
                                                                        result = 17;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Pin == 15)
                                                                        {
                                                                            result = 10;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (Pin == 16)
                                                                            {
                                                                                result = 11;
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Pin == 17)
                                                                                {
                                                                                    result = 25;
                                                                                }
                                                                                else
                                                                                {
                                                                                    result = 0;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                break;
            // Port 3 covers pins 1 to 9, 14, 16 and 17, the pins OutCheck accepts. Example: pin 4
            // gives 4 and pin 16 gives 3. Other pins and ports give 0.
            case 3:
                if (Pin == 1)
                {
                    result = 38;
                }
                else
                {
                    if (Pin == 2)
                    {
                        result = 34;
                    }
                    else
                    {
                        if (Pin == 3)
                        {
                            result = 48;
                        }
                        else
                        {
                            if (Pin == 4)
                            {
                                result = 4;
                            }
                            else
                            {
                                if (Pin == 5)
                                {
                                    result = 43;
                                }
                                else
                                {
                                    if (Pin == 6)
                                    {
                                        result = 42;
                                    }
                                    else
                                    {
                                        if (Pin == 7)
                                        {
                                            result = 16;
                                        }
                                        else
                                        {
                                            if (Pin == 8)
                                            {
                                                result = 15;
                                            }
                                            else
                                            {
                                                if (Pin == 9)
                                                {
                                                    result = 5;
                                                }
                                                else
                                                {
                                                    if (Pin == 14)
                                                    {
                                                        result = 35;
                                                    }
                                                    else
                                                    {
                                                        if (Pin == 16)
                                                        {
                                                            result = 3;
                                                        }
                                                        else
                                                        {
                                                            if (Pin == 17)
                                                            {
                                                                result = 33;
                                                            }
                                                            else
                                                            {
                                                                result = 0;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                break;
            default:
                result = 0;
                break;
        }

        return result;
    }

    /// <summary>
    /// Reports whether an output's level is inverted, from its port, pin and the polarity byte at
    /// +165443.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool OutNeg(int Pin)
    {
        TrajBuffer* outEntry = (TrajBuffer*)((nint)Engine + (Pin * 5));

        sbyte port = *(sbyte*)((nint)outEntry + 165442);

        if (port == 1)
        {
            sbyte pin = *(sbyte*)((nint)outEntry + 165441);

            // Port 1 pins 9 and above never count as inverted, whatever the polarity byte holds.
            if (pin <= 0 || pin >= 9)
            {
                return false;
            }

            // On port 1 pins 1 to 8 the meaning is reversed: a polarity byte of 0 gives true.
            return *(byte*)((nint)outEntry + 165443) == 0;
        }

        // On port 3 a nonzero polarity byte gives true, and any other port gives false.
        if (port == 3)
        {
            return *(byte*)((nint)outEntry + 165443) != 0;
        }

        return false;
    }

    /// <summary>
    /// Same rule as OutNeg for the step signal, with port at +163930, pin at +163928 and polarity
    /// byte at +163932 of the 96-byte axis entry.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool StepNeg(int Pin)
    {
        TrajBuffer* axisEntry = (TrajBuffer*)((nint)Engine + (Pin * 96));

        sbyte port = *(sbyte*)((nint)axisEntry + 163930);

        if (port == 1)
        {
            sbyte pin = *(sbyte*)((nint)axisEntry + 163928);

            if (pin <= 0 || pin >= 9)
            {
                return false;
            }

            return *(byte*)((nint)axisEntry + 163932) == 0;
        }

        if (port == 3)
        {
            return *(byte*)((nint)axisEntry + 163932) != 0;
        }

        return false;
    }

    /// <summary>
    /// Same rule for the direction signal, one byte further on: port +163931, pin +163929, polarity
    /// +163933.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DirNeg(int Pin)
    {
        TrajBuffer* axisEntry = (TrajBuffer*)((nint)Engine + (Pin * 96));

        sbyte port = *(sbyte*)((nint)axisEntry + 163931);

        if (port == 1)
        {
            sbyte pin = *(sbyte*)((nint)axisEntry + 163929);

            if (pin <= 0 || pin >= 9)
            {
                return false;
            }

            return *(byte*)((nint)axisEntry + 163933) == 0;
        }

        if (port == 3)
        {
            return *(byte*)((nint)axisEntry + 163933) != 0;
        }

        return false;
    }

    /// <summary>
    /// Validates one analog field of the dialog. Sorsz 0 selects textBox4, 1 selects textBox3 and 4
    /// selects textBox6; any other value changes nothing.
    /// </summary>
    internal static void OemDroChange(int Sorsz)
    {
        if (USBCNC.MG.xyzDemoDialog != null)
        {
            USBCNC.XYZDemoDialog xyzDemoDialog = USBCNC.MG.xyzDemoDialog;
            if (Sorsz == 0)
            {
                // Valid means digits only, not empty and from 1000 to 2255. Example: "1500" is
                // stored, while "999" or "2256" turn the box red and store 0.
                if (Regex.IsMatch(xyzDemoDialog.textBox4.Text, "^[0-9]*$") && xyzDemoDialog.textBox4.Text != "" && int.Parse(xyzDemoDialog.textBox4.Text) > 999 && int.Parse(xyzDemoDialog.textBox4.Text) < 2256)
                {
                    xyzDemoDialog.textBox4.BackColor = SystemColors.Window;
                    UserDROAnIn1 = int.Parse(xyzDemoDialog.textBox4.Text);
                }
                else
                {
                    // Invalid input clears the stored value to 0 instead of keeping the previous
                    // one.
                    xyzDemoDialog.textBox4.BackColor = Color.Red;
                    UserDROAnIn1 = 0;
                }
            }
            else if (Sorsz == 1)
            {
                if (Regex.IsMatch(xyzDemoDialog.textBox3.Text, "^[0-9]*$") && xyzDemoDialog.textBox3.Text != "" && int.Parse(xyzDemoDialog.textBox3.Text) > 999 && int.Parse(xyzDemoDialog.textBox3.Text) < 2256)
                {
                    xyzDemoDialog.textBox3.BackColor = SystemColors.Window;
                    UserDROAnIn2 = int.Parse(xyzDemoDialog.textBox3.Text);
                }
                else
                {
                    xyzDemoDialog.textBox3.BackColor = Color.Red;
                    UserDROAnIn2 = 0;
                }
            }
            else if (Sorsz == 4)
            {
                if (Regex.IsMatch(xyzDemoDialog.textBox6.Text, "^[0-9]*$") && xyzDemoDialog.textBox6.Text != "" && int.Parse(xyzDemoDialog.textBox6.Text) > 999 && int.Parse(xyzDemoDialog.textBox6.Text) < 2256)
                {
                    xyzDemoDialog.textBox6.BackColor = SystemColors.Window;
                    UserDROAnOut1 = int.Parse(xyzDemoDialog.textBox6.Text);
                }
                else
                {
                    xyzDemoDialog.textBox6.BackColor = Color.Red;
                    UserDROAnOut1 = 0;
                }
            }
        }

        return;
    }

    /// <summary>
    /// Turns a high and low byte into a 12-bit value from 0 to 4095.
    /// </summary>
    internal static int AnalKonv(int Hi, int Lo)
    {
        int result;
        // Combines the bytes and subtracts 10. Example: Hi 8 and Lo 0 give 2038.
        int i = Lo + Hi * 256 - 10;

        if (i < 0)
        {
            result = 0;
        }
        else
        {
            // Stretches 0 to 4085 onto 0 to 4096 and caps the result at 4095. Example: 2038
            // becomes 2043.49, truncated to 2043, and Hi 15 with Lo 255 gives 4085, which becomes
            // 4096 and is capped at 4095.
            double d = i / 4085.0 * 4096.0;
            if (d > 4095.0)
            {
                d = 4095.0;
            }
            result = (int)d;
        }
        return result;
    }

    /// <summary>
    /// Passes the signed form of the E_OUTOFMEMORY HRESULT.
    /// </summary>
    internal static void ThrowOutOfMemory()
    {
        ThrowHResult(-2147024882);
    }

    /// <summary>
    /// Makes sure the string buffer can hold nLength characters without ever shrinking below the
    /// current length. A buffer shared by more than one reference (count at +12 above 1) goes
    /// through UnshareStringBuffer. Otherwise it is regrown only when too small.
    /// </summary>
    internal unsafe static void PrepareStringBuffer(ATL.CString* text, int nLength)
    {
        int allocLength;

        ATL.CStringData* data;

        // The header sits 16 bytes before the character pointer: length at +4, allocated size at
        // +8, reference count at +12. The pointer is read at its full width.
        data = (ATL.CStringData*)(*(nint*)text - 16);
        // The requested length is never allowed below the current length, so existing characters
        // always fit.
        int dataLength = *(int*)((nint)data + 4);

        if (dataLength > nLength)
        {
            nLength = dataLength;
        }

        // A shared buffer is handed to UnshareStringBuffer with the corrected length, and the
        // other holders keep their own copy.
        if (*(int*)((nint)data + 12) > 1)
        {
            UnshareStringBuffer(text, nLength);
        }
        else
        {
            allocLength = *(int*)((nint)data + 8);

            // A buffer already large enough is left alone.
            if (allocLength < nLength)
            {
                int newLength = allocLength;

                // Growth adds 1024 above 1024 and doubles otherwise. Example: 2000 becomes 3024
                // and 100 becomes 200.
                if (newLength > 1024)
                {
                    newLength += 1024;
                }
                else
                {
                    newLength <<= 1;
                }

                // If growth still falls short the request itself is used. Example: 100 doubles to
                // 200 but a request for 500 gives 500.
                if (newLength < nLength)
                {
                    newLength = nLength;
                }

                GrowStringBuffer(text, newLength);
            }
        }

        return;
    }
}
