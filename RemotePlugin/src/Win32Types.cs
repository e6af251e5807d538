// The Windows handle and SetupAPI types that the receiver plug-in's imports name.

internal struct HKEY__
{
	public int unused;
}

internal struct HWND__
{
	public int unused;
}

internal unsafe struct _GUID
{
	public uint Data1;
	public ushort Data2;
	public ushort Data3;
	public fixed byte Data4[8];
}

internal struct _SP_DEVINFO_DATA
{
	public uint cbSize;
	public _GUID ClassGuid;
	public uint DevInst;
	public nuint Reserved;
}
