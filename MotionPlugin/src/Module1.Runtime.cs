using System;
using System.Runtime.InteropServices;
using System.Threading;

// The C++ runtime's start-up and exit-list helpers and the string helpers behind SetMachError.
internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    // nativeRuntimeStarted: the C runtime was started and _cexit is owed.
    internal static bool defaultDomainInitialized;
    internal static bool domainInitialized;
    internal static bool nativeRuntimeStarted;
    internal static int appDomainCount;

    // The process exit list: its capacity, and its begin and end, both encoded.
    internal static uint __exit_list_size;
    internal unsafe static delegate*<void>* __onexitbegin_m;
    internal unsafe static delegate*<void>* __onexitend_m;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomain()
    {
        return AppDomain.CurrentDomain.IsDefaultAppDomain();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNotDefaultDomain()
    {
        return !AppDomain.CurrentDomain.IsDefaultAppDomain();
    }

    internal static void MarkDefaultDomainInitialized()
    {
        defaultDomainInitialized = true;
    }

    internal unsafe static void MarkDomainInitialized(LanguageSupport* support)
    {
        domainInitialized = true;
        initialized = 1;
    }

    internal unsafe static void CallUninitializeDefaultDomain()
    {
        UninitializeDefaultDomain(null);
    }

    internal unsafe static void SetLockObject(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal unsafe static object GetLockObject()
    {
        return lockHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
    }

    internal unsafe static void FreeLockHandle()
    {
        GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
        lockHandle = null;
    }

    /// <summary>
    /// The exit routine RegisterAtExitCallback registers; this module has no native statics to
    /// destroy.
    /// </summary>
    internal static void AtExitCallback()
    {
    }

    internal unsafe static int _atexit_m(delegate*<void> function)
    {
        if (__onexitbegin_m == null)
        {
            return -1;
        }

        delegate*<void>* begin = (delegate*<void>*)_decode_pointer(__onexitbegin_m);
        delegate*<void>* end = (delegate*<void>*)_decode_pointer(__onexitend_m);
        if (end - begin >= __exit_list_size)
        {
            return -1;
        }

        *end = function;
        __onexitend_m = (delegate*<void>*)_encode_pointer(end + 1);
        return 0;
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
        __onexitbegin_app_domain = null;
        __onexitend_app_domain = null;
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(__onexitbegin_m, __onexitend_m);
        __onexitbegin_m = null;
        __onexitend_m = null;
    }

    /// <summary>Calls an encoded exit list's routines, last registered first, and frees it.</summary>
    internal unsafe static void RunExitList(delegate*<void>* encodedBegin, delegate*<void>* encodedEnd)
    {
        if (encodedBegin == null)
        {
            return;
        }

        delegate*<void>* begin = (delegate*<void>*)_decode_pointer(encodedBegin);
        for (delegate*<void>* entry = (delegate*<void>*)_decode_pointer(encodedEnd) - 1; entry >= begin; entry--)
        {
            (*entry)();
        }

        Marshal.FreeHGlobal((IntPtr)begin);
    }

    /// <summary>
    /// Sets the string to length characters of text: the buffer is made ready for them, then they
    /// are copied with a terminating zero.
    /// </summary>
    internal unsafe static void SetString(ATL.CString* text, sbyte* source, sbyte* length)
    {
        int count = (int)(nint)length;

        PrepareStringBuffer(text, count);
        Buffer.MemoryCopy(source, text->m_pszData, count, count);
        text->m_pszData[count] = 0;
        StringData(text)->nDataLength = count;
    }

    /// <summary>
    /// Gives a string whose buffer is shared its own copy, with room for nLength characters, and
    /// lets go of the shared one.
    /// </summary>
    internal unsafe static void UnshareStringBuffer(ATL.CString* text, int nLength)
    {
        ATL.CStringData* shared = StringData(text);
        ATL.CStringData* own = (ATL.CStringData*)Marshal.AllocHGlobal(sizeof(ATL.CStringData) + nLength + 1);

        *own = *shared;
        own->nAllocLength = nLength;
        own->nRefs = 1;
        Buffer.MemoryCopy(text->m_pszData, own + 1, nLength + 1, shared->nDataLength + 1);
        Interlocked.Decrement(ref shared->nRefs);
        text->m_pszData = (sbyte*)(own + 1);
    }

    /// <summary>Grows a string's own buffer to hold nLength characters.</summary>
    internal unsafe static void GrowStringBuffer(ATL.CString* text, int nLength)
    {
        ATL.CStringData* data = (ATL.CStringData*)Marshal.ReAllocHGlobal((IntPtr)StringData(text), (IntPtr)(sizeof(ATL.CStringData) + nLength + 1));

        data->nAllocLength = nLength;
        text->m_pszData = (sbyte*)(data + 1);
    }

    internal static void ThrowHResult(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
    }

    internal unsafe static ATL.CStringData* StringData(ATL.CString* text)
    {
        return (ATL.CStringData*)text->m_pszData - 1;
    }
}
