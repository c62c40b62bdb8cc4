/*
 * Declares P/Invoke bindings to the native host interface library at a fixed path and wraps them.
 * SetAppServerHTTPConfigurationsInvoker forwards an HTTP configuration struct and logs the
 * returned status. getMUID allocates buffers, asks the library for agent properties and returns
 * the MEUID as text. Main only checks that the library can be loaded.
 */
using AgentLibrary.constants;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace AgentLibrary.utils.MEAgent
{
    public class MeAgentInterface
    {
        /// <summary>
        /// Used by both DllImport attributes and by the existence check in getMUID, so relocating
        /// the library means changing only this constant.
        /// </summary>
        private const string DllFilePath = @"C:\Program Files (x86)\WelreRel\PAMCore\meagent\bin\mehostinterface_x64.dll";

        /// <summary>
        /// The fields are pointers to buffers allocated by the caller. The native call fills them,
        /// and getMUID reads only mea_meuid, as an ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEAGENT_INFO
        {
            public IntPtr mea_meuid;
            public IntPtr mea_res_id;
            public IntPtr mea_version;
        }

        /// <summary>
        /// Field order must match the native struct because the layout is sequential. The string
        /// fields are passed as UTF-16 pointers, and shc_queryParamJson stays null when the caller
        /// does not set it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shc_configID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shc_headerParamJson;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shc_queryParamJson;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default.
            /// </summary>
            public bool shc_override_server_certificate_validation;
        }

        /// <summary>
        /// Uses the Cdecl convention with the struct passed by value. The plain string parameters
        /// use the DllImport default ANSI marshaling.
        /// </summary>
        [DllImport(DllFilePath, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint SetAppServerHTTPConfigurations(string ContainerUUID, string ServerID, MEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS mEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS, bool server_activation_status, string reservedparam, UInt32 reservedflag);

        /// <summary>
        /// Unlike the import above, this one uses StdCall. The ref struct lets the native side
        /// write into the three buffers.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "GetMEAgentProperties", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern UInt32 GetMEAgentProperties(string ContainerUUID, string ServerUUID, ref MEAGENT_INFO MEA_info);
    
        [DllImport("kernel32.dll")]
        static extern void ZeroMemory(IntPtr dest, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Description : This function will invoke the ME Agent HTTP Interface for appplication to set HTTP configurations
        /// </summary>
        /// <param name="ContainerUUID">
        /// uuid of component registered by the dependent aplication
        /// </param>
        /// <param name="ServerID">
        /// uuid of server registered by the dependent aplication
        /// </param>
        /// <param name="mEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS">
        /// Contains service case ID, HTTP header json, HTTP query json
        /// sample : string strHeader = "{ "VERSION_HEADER": "1.0.0", "Content-Type":"application/json"}";
        /// </param>
        /// <param name="server_activation_status">
        /// Activation status of the server
        /// </param>
        /// <param name="reservedparam">
        /// Not useful
        /// </param>
        /// <param name="reservedflag">
        /// Not useful
        /// </param>
        /// <returns>
        /// status uint
        /// </returns>
        public static UInt32 SetAppServerHTTPConfigurationsInvoker(string ContainerUUID, string ServerID, MEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS mEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS, bool server_activation_status, string reservedparam, UInt32 reservedflag)
        {
            // The native status is returned unchanged; callers treat 0 as success.
            UInt32 status = SetAppServerHTTPConfigurations(ContainerUUID, ServerID, mEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS, server_activation_status, reservedparam, reservedflag);
            LogUtil.Log(LogUtil.LOGLEVELINFO, "SetAppServerHTTPConfigurations return code : " +  status);
            return status;
        }
        public static string ResolvePath(string path)
        {
            return Environment.ExpandEnvironmentVariables(path);
        }
        public static String getMUID()
        {
            // Without this check, calling GetMEAgentProperties with no library would throw
            // DllNotFoundException. Instead, an empty MEUID is returned.
            if(!System.IO.File.Exists(DllFilePath))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "MEHostInterface dll missing. Skipping update MEUID");
                return "";
            }
            String returnVal ="";
            MEAGENT_INFO meagentProperties = new MEAGENT_INFO();

            // Each of the three buffers gets 256 bytes. The native side must write a terminated
            // string within that size for PtrToStringAnsi to read it.
            const int maxLength = 256; // Maximum length of your string

            // Allocate memory for the string
            meagentProperties.mea_res_id = Marshal.AllocHGlobal(maxLength);
            meagentProperties.mea_version = Marshal.AllocHGlobal(maxLength);
            meagentProperties.mea_meuid = Marshal.AllocHGlobal(maxLength);

            if ( GetMEAgentProperties(MEAgentInterfaceConstants.containerID, MEAgentInterfaceConstants.serverUUID, ref meagentProperties) == 0)
            {
                // Read only when the status is 0; on any other status the empty string is
                // returned.
                returnVal=Marshal.PtrToStringAnsi(meagentProperties.mea_meuid);
            }
            else
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error fetching MUID from meagent");
            }
            // All three buffers are freed on both the success and the error path.
            Marshal.FreeHGlobal(meagentProperties.mea_res_id);
            Marshal.FreeHGlobal(meagentProperties.mea_version);
            Marshal.FreeHGlobal(meagentProperties.mea_meuid);

            return returnVal;
        }
        public static void Main()
        {
            var resolvedDllFilePath = ResolvePath(DllFilePath);
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Resolved dll path : " + resolvedDllFilePath);
            
            // LoadLibrary returns IntPtr.Zero on failure, which is the only case that logs an
            // error here.
            IntPtr library = LoadLibrary(resolvedDllFilePath);
            if (library == IntPtr.Zero)             {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed to load dll : " + resolvedDllFilePath);
                return;
            }
            
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Dll loaded successfully : " + resolvedDllFilePath);
        }
        
    }
}
