/*
 * Exercises the module's calls directly: once-only start and end of the C runtime, counted by the
 * native library's exports, plus a context's state, stop and disposal, attribute freeing, C string
 * ordering and logger output.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SupportSoft.Agent.Sprocket.SupportMessage;
using Xunit;

// One class, so that no two tests run at once: the C runtime state and standard error are shared.
public unsafe class ModuleTests
{
    private static sbyte* Dup(string s)
    {
        fixed (byte* p = System.Text.Encoding.UTF8.GetBytes(s + "\0")) {
            return Module._strdup((sbyte*)p);
        }
    }

    [Fact]
    public void CRuntimeStartsOnceAndEndsOnceAfterIt()
    {
        // The test reads crt_calls[1] as the count of runtime starts and crt_calls[0] as the count
        // of ends.
        var lib = NativeLibrary.Load("evnotro", typeof(Module).Assembly, null);
        var calls = (int*)NativeLibrary.GetExport(lib, "crt_calls");
        // Ending a runtime that never started must not count as an end.
        Module.SprocketDllForceTerm();
        Assert.Equal(0, calls[0]);
        // Eight threads race to start it, yet only one start is counted.
        Parallel.For(0, 8, _ => Module.SprocketDllEnsureInit());
        Assert.Equal(1, calls[1]);
        Module.SprocketDllForceTerm();
        Module.SprocketDllForceTerm();
        // An ended runtime stays ended: neither the second end nor this start is counted.
        Module.SprocketDllEnsureInit();
        Assert.Equal(1, calls[0]);
        Assert.Equal(1, calls[1]);
    }

    [Fact]
    public void GetStateStopAndDispose()
    {
        var context = (MessageSprocketContext*)Module.@new((uint)sizeof(MessageSprocketContext));
        *context = new MessageSprocketContext { bEndSprocket = 0, iState = 2, sHttpHandle = Dup("http"), sTemplate = Dup("template"),
            hEventToWakeWorkThread = Module.CreateEventA(null, 0, 0, null) };
        void* wakeEvent = context->hEventToWakeWorkThread;
        Assert.Equal(2, Module.SprocketGetState(context));
        // 258 is WAIT_TIMEOUT: the event is still unsignalled before the stop.
        Assert.Equal(258u, Module.MsgWaitForMultipleObjects(1, &wakeEvent, 0, 0, 0));
        // Stopping returns 5, sets bEndSprocket and signals the wake event.
        Assert.Equal(5, Module.SprocketStop(context));
        Assert.Equal(1, context->bEndSprocket);
        Assert.Equal(0u, Module.MsgWaitForMultipleObjects(1, &wakeEvent, 0, 0, 0));
        Assert.Equal(0, Module.SprocketDisposeContext(context));
    }

    [Fact]
    public void FreeSprocketMessageFreesAttrOnlyWhenBit0IsSet()
    {
        var message = (_SprocketMessage*)Module.@new((uint)sizeof(_SprocketMessage));
        *message = new _SprocketMessage { sKnowledgeGuid = Dup("guid"), bFlags = 1, sdwAttr = (nuint)Dup("attr") };
        Module.FreeSprocketMessage(message);
        // An attribute that is not a heap address would abort the process if it were freed.
        message = (_SprocketMessage*)Module.@new((uint)sizeof(_SprocketMessage));
        *message = new _SprocketMessage { sServerPingID = Dup("ping"), bFlags = 2, sdwAttr = 1 };
        // Bit 0 of 2 is clear, so the non-heap attribute 1 is left unfreed.
        Module.FreeSprocketMessage(message);
    }

    [Fact]
    public void TcscmpOrdersCStrings()
    {
        fixed (byte* a = "abc\0"u8, b = "abd\0"u8, c = "abc\0"u8) {
            // a and c are separate buffers, so equality rests on contents, not addresses.
            Assert.Equal(0, Module._tcscmp((sbyte*)a, (sbyte*)c));
            Assert.True(Module._tcscmp((sbyte*)a, (sbyte*)b) < 0);
            Assert.True(Module._tcscmp((sbyte*)b, (sbyte*)a) > 0);
        }
    }

    [Fact]
    public void LoggerWritesTextWithType()
    {
        var error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try {
            LogWrapperClass.Logger(3, "hello");
        }
        finally {
            // Restored in finally so a failing call cannot leave standard error redirected for
            // later tests.
            Console.SetError(error);
        }
        Assert.Equal("[3] hello" + Environment.NewLine, captured.ToString());
    }
}
