namespace AgentLibrary.ApplicationData
{
    /// <summary>
    /// Static feature switches. The first four default to true, and the last three default to
    /// false, since they have no initializer.
    /// </summary>
    public class Features
    {
        /// <summary>
        /// Password Reset
        /// </summary>
        public static bool isPasswordResetenabled { get; set; } = true;

        /// <summary>
        /// SSPE
        /// </summary>
        public static bool isSSPEEnabled { get; set; } = true;
        
        /// <summary>
        /// Elevate User Tray
        /// </summary>
        public static bool isElevateUserTrayEnabled { get; set; } = true;


        /// <summary>
        /// Zero Trust
        /// </summary>
        public static bool isZTEnabled { get; set; } = true;

        /// <summary>
        /// Certificate Management
        /// </summary>
        public static bool isCertificateModuleEnabled { get; set; }

        /// <summary>
        /// RDCP capabilities - Control Key Presses, Mouse Clicks and Text Entry
        /// </summary>
        public static bool isSensorAgentEnabled { get; set; }

        /// <summary>
        /// RDCP capabilities - Password Ciphering
        /// </summary>
        public static bool isSensorKeyLoggingEnabled { get; set; }
    }
}
