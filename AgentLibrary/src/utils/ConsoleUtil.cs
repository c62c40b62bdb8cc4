/*
 * Exposes the Win32 calls that attach to and release a console, and sends the current console
 * window an Enter keystroke so a waiting command prompt returns.
 */
using System;
using System.Runtime.InteropServices;

namespace AgentLibrary.utils
{
    public class ConsoleUtil
    {
        private const uint WM_CHAR = 0x102;
        private const int VK_ENTER = 0x0D;

        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        [DllImport("Kernel32.dll")]
        public static extern bool FreeConsole();

        [DllImport("user32.dll")]
        private static extern int SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("kernel32.dll")]
        private static extern nint GetConsoleWindow();

        public static void ExitFromCmd()
        {
            // Posts the Enter character as WM_CHAR to this process's console window, as if the
            // user had pressed Enter.
            SendMessage(GetConsoleWindow(), WM_CHAR, (nint)VK_ENTER, IntPtr.Zero);  // for Enter keypress  
        }
    }


}
