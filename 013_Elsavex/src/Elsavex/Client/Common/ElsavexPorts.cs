/*
 * Lays out four back-to-back blocks of _portRange ports above IANA_MinPort. Each block starts one
 * past the end of the previous one, and every getter recomputes its value from the constants. With
 * a range of 1000 the blocks are Agent 50215–51214, AgentHttp 51215–52214, Dns 52215–53214 and
 * NativeMessageHost 53215–54214.
 */
namespace Elsavex.Client.Common
{
    /// <summary>
    /// Elsavex Port assignments for each Elsavex Process
    /// </summary>
    public class ElsavexPorts
    {
        public static UInt16 ElsavexMinPort
        {
            get
            {
                // The first block starts one whole range above IANA_MinPort: 49215 + 1000 = 50215.
                return (UInt16)(IANA_MinPort + _portRange);
            }
        }

        public static UInt16 AgentMinPort
        {
            get
            {
                return ElsavexMinPort;
            }
        }

        public static UInt16 AgentMaxPort
        {
            get
            {
                return (UInt16)(AgentMinPort + (_portRange - 1));
            }
        }

        public static UInt16 AgentHttpMinPort
        {
            get
            {
                return (UInt16)(AgentMaxPort + 1);
            }
        }

        public static UInt16 AgentHttpMaxPort
        {
            get
            {
                return (UInt16)(AgentHttpMinPort + (_portRange - 1));
            }
        }

        public static UInt16 DnsMinPort
        {
            get
            {
                return (UInt16)(AgentHttpMaxPort + 1);
            }
        }

        public static UInt16 DnsMaxPort
        {
            get
            {
                return (UInt16)(DnsMinPort + (_portRange - 1));
            }
        }

        public static UInt16 NativeMessageHostMinPort
        {
            get
            {
                return (UInt16)(DnsMaxPort + 1);
            }
        }

        public static UInt16 NativeMessageHostMaxPort
        {
            get
            {
                return (UInt16)(NativeMessageHostMinPort + (_portRange - 1));
            }
        }

        public const int IANA_MinPort = 49215;
        public const int IANA_MaxPort = 65535;

        /// <summary>
        /// Changing this moves every block. The UInt16 casts wrap unless the last port, 49215 + 5 ×
        /// range − 1, stays at or below 65535, which means a range of at most 3264.
        /// </summary>
        private static UInt16 _portRange = 1000;
    }
}
