// The Win32, C runtime and C++ runtime types that the motion plug-in's declarations name. Those
// whose fields nothing reads are empty.

using System;

internal struct HINSTANCE__ { public int unused; }
internal struct HMENU__ { public int unused; }
internal struct HRSRC__ { public int unused; }
internal struct IUnknown { }
internal struct IBindStatusCallback { }
internal struct _EXCEPTION_POINTERS { }
internal struct _LARGE_INTEGER { public long QuadPart; }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _WSAPROTOCOL_INFOA { }
internal struct _s__ThrowInfo { }
internal struct tagMENUITEMINFOA { }
internal struct WSAData { }

/// <summary>Winsock's set of sockets: a count and the sockets.</summary>
internal unsafe struct fd_set
{
    public uint fd_count;
    public fixed uint fd_array[64];
}

internal struct timeval
{
    public int tv_sec;
    public int tv_usec;
}

/// <summary>An IPv4 address: family 2, then in sa_data the port and the address, both big-endian.</summary>
internal unsafe struct sockaddr
{
    public ushort sa_family;
    public fixed byte sa_data[14];
}

/// <summary>The host's engine block; the plug-in reaches its fields by byte offset.</summary>
internal struct TrajBuffer { }

internal struct LanguageSupport { public int messageHandle; }
internal struct Pair { public int first; public int second; }
internal class ThisModule { }

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

internal static class Progress
{
    internal enum State
    {
        NotStarted,
        Started,
        Completed
    }
}

internal static class std
{
    internal struct p { }

    /// <summary>Holds one pointer, 0 when nothing is allocated.</summary>
    internal struct ag { public int pointer; }
}

internal static class ATL
{
    /// <summary>A string: a pointer to its characters, with a CStringData header 16 bytes before them.</summary>
    internal unsafe struct CString { public sbyte* m_pszData; }

    internal struct CStringData
    {
        public int pStringMgr;
        public int nDataLength;
        public int nAllocLength;
        public int nRefs;
    }
}
