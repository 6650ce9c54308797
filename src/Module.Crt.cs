using System.Runtime.InteropServices;

internal unsafe partial class Module
{
    // 0 = the C runtime is not started, 1 = started, 2 = ended for good.
    private static int crtState;
    private static int crtLock;
    private static uint crtLockOwner;

    private static void __crt_dll_initialize()
    {
        CrtTransition(0, 1, 1);  // DLL_PROCESS_ATTACH
    }

    private static void __crt_dll_terminate()
    {
        CrtTransition(1, 2, 0);  // DLL_PROCESS_DETACH
    }

    /// <summary>
    /// Runs _DllMainCRTStartup with reason when the runtime is in state from, under a lock that
    /// serialises threads; the thread that holds the lock returns at once.
    /// </summary>
    private static void CrtTransition(int from, int to, uint reason)
    {
        uint thread = GetCurrentThreadId();
        if (crtLockOwner == thread) {
            return;
        }
        fixed (int* lockFlag = &crtLock) {
            while (InterlockedExchange(lockFlag, 1) != 0) {
                Sleep(1);
            }
            crtLockOwner = thread;
            try {
                if (crtState == from) {
                    _DllMainCRTStartup((void*)Marshal.GetHINSTANCE(typeof(Module).Module), reason, null);
                    crtState = to;
                }
            }
            finally {
                crtLockOwner = 0;
                InterlockedExchange(lockFlag, 0);
            }
        }
    }
}
