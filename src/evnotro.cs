/*
 * Declares native entry points from kernel32, user32, msvcrt and evnotro, and wraps a few of them
 * in helpers that treat an untyped handle as a MessageSprocketContext. Stopping, reading state and
 * disposing all cast the same handle, so disposal has to be the last call made on it: afterwards
 * the pointer refers to freed memory. A separate helper releases a _SprocketMessage and the
 * strings it owns. LogWrapperClass forwards log text to the managed Sprocket logger.
 */
using System;
using System.Runtime.InteropServices;
using SupportSoft.Agent.Sprocket;
using SupportSoft.Agent.Sprocket.SupportMessage;

internal unsafe partial class Module
{
    /// <summary>
    /// Every import below binds an exact ANSI entry-point name, so the A-suffixed user32 and
    /// kernel32 functions are called directly. Best-fit mapping is off, and a character with no
    /// ANSI equivalent raises an error instead of being replaced.
    /// </summary>
    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int InterlockedExchange(int* p0, int p1); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int FreeLibrary(HINSTANCE__* p0); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int PostMessageA(HWND__* p0, uint p1, uint p2, int p3); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int UnhookWindowsHookEx(HHOOK__* p0); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0); 

    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe uint strlen(sbyte* p0); 

    /// <summary>
    /// DllMain and _DllMainCRTStartup are resolved by name from the evnotro library rather than
    /// from a system DLL.
    /// </summary>
    [DllImport("evnotro", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int DllMain(void* p0, uint p1, void* p2); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe void* CreateEventA(_SECURITY_ATTRIBUTES* p0, int p1, int p2, sbyte* p3); 

    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe sbyte* _strdup(sbyte* p0); 

    /// <summary>
    /// The @ prefix lets the C# keyword new serve as the method name; the entry point bound is
    /// still "new".
    /// </summary>
    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe void* @new(uint p0); 

    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int _mbscmp(Byte* p0, Byte* p1); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int DispatchMessageA(tagMSG* p0); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int TranslateMessage(tagMSG* p0); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern int PostThreadMessageA(uint p0, uint p1, uint p2, int p3); 

    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int PeekMessageA(tagMSG* p0, HWND__* p1, uint p2, uint p3, uint p4); 

    /// <summary>
    /// p1 points to an array of p0 handles. The wait can also end when window messages arrive,
    /// which PeekMessageA, TranslateMessage and DispatchMessageA can then pump.
    /// </summary>
    [DllImport("user32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe uint MsgWaitForMultipleObjects(uint p0, void** p1, int p2, uint p3, uint p4); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int SetEvent(void* p0); 

    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe void delete(void* p0); 

    [DllImport("msvcrt", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe void free(void* p0); 

    [DllImport("evnotro", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern unsafe int _DllMainCRTStartup(void* p0, uint p1, void* p2); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern void Sleep(uint p0); 

    [DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
    public static extern uint GetCurrentThreadId(); 


    /// <summary>
    /// Casting both sbyte pointers to Byte lets _mbscmp compare them as multibyte strings. The
    /// result is negative, zero or positive, as with strcmp.
    /// </summary>
    public static unsafe int _tcscmp(sbyte* string1, sbyte* string2)
    {
        return _mbscmp((Byte*)string1, (Byte*)string2);
    }


    /// <summary>
    /// The result is iState read again after SetEvent, not the constant 5. A woken worker that
    /// writes iState before that read changes what the caller sees.
    /// </summary>
    public static unsafe int SprocketStop( void *  contextHandle)
    {
        MessageSprocketContext *context = ( MessageSprocketContext *)(contextHandle);
        // bEndSprocket and iState are set before the event is signalled, so the worker
        // woken by SetEvent already sees the stop request.
        context->bEndSprocket = 1;
        context->iState = 5;
        SetEvent(context->hEventToWakeWorkThread);
        return context->iState;
    }


    /// <summary>
    /// The read takes no lock, so a worker thread may change the value right after it is returned.
    /// </summary>
    public static unsafe int SprocketGetState( void *  contextHandle)
    {
        MessageSprocketContext *context = ( MessageSprocketContext *)(contextHandle);
        return context->iState;
    }


    /// <summary>
    /// The two strings are released with free and the context itself with delete, matching how each
    /// was allocated. The method always returns 0 and never clears the fields.
    /// </summary>
    public static unsafe int SprocketDisposeContext( void *  contextHandle)
    {
        MessageSprocketContext *context = (MessageSprocketContext *)(contextHandle);
        free((void *)(context->sHttpHandle));
        free((void *)(context->sTemplate));
        delete((void *)(context));
        return 0;
    }


    /// <summary>
    /// The two string fields are freed only when non-null. sdwAttr is freed only when bit 0x01 of
    /// bFlags is set and the value is non-zero. For example, bFlags 0x03 with sdwAttr non-zero
    /// frees it, while bFlags 0x02 leaves it alone. The message itself is always deleted.
    /// </summary>
    public static unsafe void FreeSprocketMessage(_SprocketMessage *  sMsg)
    {
        if ((void *)(sMsg->sServerPingID) != null) {
            free((void *)(sMsg->sServerPingID));
        }
        if ((void *)(sMsg->sKnowledgeGuid) != null) {
            free((void *)(sMsg->sKnowledgeGuid));
        }
        if ((sMsg->bFlags & 0x01) != 0) {
            if (sMsg->sdwAttr != 0) {
                free((void *)(sMsg->sdwAttr));
            }
        }
        delete((void *)(sMsg));

    }


    /// <summary>
    /// Forwards to __crt_dll_initialize, which sets up the C runtime used by the free, strdup and
    /// new imports.
    /// </summary>
    public static void SprocketDllEnsureInit()
    {
        __crt_dll_initialize();
    }


    /// <summary>
    /// Forwards to __crt_dll_terminate, the counterpart of SprocketDllEnsureInit.
    /// </summary>
    public static void SprocketDllForceTerm()
    {
        __crt_dll_terminate();
    }


}
/// <summary>
/// Gives callers a static logging entry point that takes the message type first.
/// </summary>
public unsafe class LogWrapperClass
{
	public static void Logger( int type, string s )
	{
		// The arguments are passed in reverse order: Sprocket.LogString takes the text first and
		// the type second.
		SupportSoft.Agent.Sprocket.SupportMessage.Sprocket.LogString( s, type );
	}
}
