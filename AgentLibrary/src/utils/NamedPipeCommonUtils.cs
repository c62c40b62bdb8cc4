using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using AgentLibrary.ApplicationData;

namespace AgentLibrary.utils
{
    public class NamedPipeCommonUtils
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetNamedPipeClientComputerName(IntPtr pipe, StringBuilder clientComputerName, uint clientComputerNameLength);

        private const int ERROR_PIPE_LOCAL = 229;

        /// <summary>
        /// True only when the client is a process on this machine whose executable lies in the agent's
        /// installation folder. Any failure to identify the client counts as false.
        /// </summary>
        public static bool IsClientLocalEvdezaProcess(NamedPipeServerStream pipeStream)
        {
            try
            {
                IntPtr handle = pipeStream.SafePipeHandle.DangerousGetHandle();
                // For a local client the computer name lookup fails with ERROR_PIPE_LOCAL.
                StringBuilder computerName = new StringBuilder(256);
                if (GetNamedPipeClientComputerName(handle, computerName, (uint)computerName.Capacity) || Marshal.GetLastWin32Error() != ERROR_PIPE_LOCAL
                    || !GetNamedPipeClientProcessId(handle, out uint processId))
                {
                    return false;
                }
                string clientPath = Process.GetProcessById((int)processId).MainModule.FileName;
                string agentFolder = Path.GetFullPath(Path.Combine(InstallationData.InstallationPath, ".."));
                return Path.GetFullPath(clientPath).StartsWith(agentFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to identify the pipe client: " + e.Message);
                return false;
            }
        }
    }
}
