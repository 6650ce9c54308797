// Stand-in for the Windows SDK structs that the module's P/Invoke signatures name; none of their
// members is used, so they stay empty.
public struct HINSTANCE__ { }
public struct HWND__ { }
public struct HHOOK__ { }
public struct _SECURITY_ATTRIBUTES { }
public struct tagMSG { }
