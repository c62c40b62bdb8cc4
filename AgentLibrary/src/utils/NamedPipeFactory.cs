using System;
using System.IO.Pipes;

namespace AgentLibrary.utils
{
    public class NamedPipeFactory
    {
        /// <summary>
        /// Creates an asynchronous server end with the given access rules. Where the platform has no pipe
        /// access rules (PlatformNotSupportedException), the pipe is made without them.
        /// </summary>
        public static NamedPipeServerStream CreateServer(string pipeName, PipeSecurity pipeSecurity)
        {
            try
            {
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity);
            }
            catch (PlatformNotSupportedException e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Pipe access rules not supported, creating the pipe without them: " + e.Message);
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
        }
    }
}
