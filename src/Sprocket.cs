/*
 * Declares the native layouts that the module's calls work on: a sprocket context holding a wake
 * event and two C strings, and a message whose attribute field carries a string address.
 */
using System;

namespace SupportSoft.Agent.Sprocket.SupportMessage
{
    public unsafe struct MessageSprocketContext
    {
        public int bEndSprocket;
        public int iState;
        public void* hEventToWakeWorkThread;
        public sbyte* sHttpHandle;
        public sbyte* sTemplate;
    }

    public unsafe struct _SprocketMessage
    {
        public sbyte* sServerPingID;
        public sbyte* sKnowledgeGuid;
        public byte bFlags;
        // Holds a C string's address, which free takes, so it is pointer-sized.
        public nuint sdwAttr;
    }

    public class Sprocket
    {
        public static void LogString(string text, int type)
        {
            // Type 3 with "hello" writes "[3] hello".
            Console.Error.WriteLine($"[{type}] {text}");
        }
    }
}
