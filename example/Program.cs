// Plays the agent's part: starts the module's C runtime, runs a sprocket context and a sprocket
// message through the module's calls, and ends the runtime, reporting each result through the log.
using System;
using System.Text;
using SupportSoft.Agent.Sprocket.SupportMessage;

internal static unsafe class Program
{
    /// <summary>
    /// Logs at type 0; the tests show the logger writing "[type] text" to standard error.
    /// </summary>
    private static void Log(string line)
    {
        LogWrapperClass.Logger(0, line);
    }

    /// <summary>
    /// Copies s as a NUL-terminated UTF-8 string onto the C heap so it outlives the pinned array;
    /// an empty string gives null.
    /// </summary>
    private static sbyte* Dup(string s)
    {
        if (s.Length == 0) {
            return null;
        }
        fixed (byte* p = Encoding.UTF8.GetBytes(s + "\0")) {
            return Module._strdup((sbyte*)p);
        }
    }

    private static void Main(string[] args)
    {
        if (args.Length < 5) {
            Console.WriteLine("usage: dotnet run --project example -- HTTP TEMPLATE PING GUID ATTR");
            return;
        }
        Module.SprocketDllEnsureInit();
        Log("C runtime started");

        var context = (MessageSprocketContext*)Module.@new((uint)sizeof(MessageSprocketContext));
        context->sHttpHandle = Dup(args[0]);
        context->sTemplate = Dup(args[1]);
        // Auto-reset and unsignalled at first, so the poll below is true only if SprocketStop
        // signalled it.
        context->hEventToWakeWorkThread = Module.CreateEventA(null, 0, 0, null);
        context->iState = 1;
        context->bEndSprocket = 0;
        // The wait takes the address of a handle array, hence this local copy.
        void* wakeEvent = context->hEventToWakeWorkThread;
        Log($"SprocketGetState: {Module.SprocketGetState(context)}");
        Log($"SprocketStop: {Module.SprocketStop(context)}");
        // A zero timeout makes this a poll; 0 means the event was signalled.
        Log($"wake event signalled: {Module.MsgWaitForMultipleObjects(1, &wakeEvent, 0, 0, 0) == 0}");
        Log($"SprocketDisposeContext: {Module.SprocketDisposeContext(context)}");

        // Uses the raw arguments, since Dup gives null for empty ones.
        fixed (byte* http = Encoding.UTF8.GetBytes(args[0] + "\0"), template = Encoding.UTF8.GetBytes(args[1] + "\0")) {
            Log($"_tcscmp(HTTP, TEMPLATE): {Module._tcscmp((sbyte*)http, (sbyte*)template)}");
        }

        var message = (_SprocketMessage*)Module.@new((uint)sizeof(_SprocketMessage));
        message->sServerPingID = Dup(args[2]);
        message->sKnowledgeGuid = Dup(args[3]);
        message->sdwAttr = (nuint)Dup(args[4]);
        // Bit 0 marks a non-null attribute; the tests show the attribute is freed only when that
        // bit is set.
        message->bFlags = (byte)(message->sdwAttr != 0 ? 1 : 0);
        Module.FreeSprocketMessage(message);
        Log("sprocket message freed");

        Module.SprocketDllForceTerm();
        Log("C runtime ended");
    }
}
