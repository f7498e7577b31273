using LanraVik.One.Service.Model.Scans.AOData;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Torvabex.Client.Cloud.AOData
{
    /// <summary>
    /// Category bits that combine in SettingTypeFlag. For example, Internet | Windows = 5.
    /// </summary>
    [Serializable]
    public enum AOSettingTypeFlag : long
    {
        /// <summary>
        /// Invalid setting value.
        /// </summary>
        None = 0,

        /// <summary>
        /// The setting category is internet.
        /// </summary>
        Internet = 1,

        /// <summary>
        /// The settings category is startup.
        /// </summary>
        StartUp = 2,

        /// <summary>
        /// The settings category is Windows.
        /// </summary>
        Windows = 4
    }

    /// <summary>
    /// Picks the tweak a setting applies. Json.NET reads enums by number or name, so renumbering or
    /// renaming a member breaks existing data.
    /// </summary>
    [Serializable]
    public enum AOSettingValue : long
    {
        /// <summary>
        /// The setting has not been defined.
        /// </summary>
        NotSet = 0,

        //Tcpip Service configurations
        TcpWindowSize = 1,              // DWORD: Adjusts the size of the receive window in Kbyte.
        /// <summary>
        /// The DWORD and STRING tags in these comments give the kind of value each setting expects.
        /// Keep them accurate when adding members.
        /// </summary>
        DefaultReceiveWindow = 2,       // DWORD: Controls the amount of data a sender is allowed to transmit from a connection before it receives an acknowledgment from its peer.
        DefaultSendWindow = 3,          // DWORD: Controls the amount of unacknowledged data a sender is allowed to maintain outstanding on a connection.
        Tcp1323Opts = 4,                // DWORD: Controls the RFC 1323 options of the system.
        EnableWsd = 5,                  // DWORD: Turns Window Scale heuristics on or off.
        TcpMaxDupAcks = 6,              // DWORD: Controls the number of duplicate acknowledgments that must be received for a given block of data before it is determined that the peer has experienced a retransmission timeout and begins slow start retransmission.
        TcpMaxConnectRetransmissions = 7,// DWORD: Controls the number of SYN retransmissions that TCP performs on a connection.
        TcpMaxDataRetransmissions = 8,  // DWORD: Controls the number of times that TCP retransmits an unacknowledged data segment on an existing connection.
        SackOpts = 9,                   // DWORD: Controls whether the Windows TCP can make use of the selective acknowledgment (SACK) options.
        TcpAutotuning = 10,             // STRING: Specifies a string name of the TCP Autotuning behavior. Possible values: normal|highlyrestricted|restricted|disabled|experimental
        AutoTuningLevelLocal = 11,      // STRING: The window scale level that is used for new connections when the autotuning level is set to local.
        DisableWindowsScalingHeuristics = 12,   // STRING: Specifies that you want to override the Window Scaling heuristics. Possible values: enabled|disabled
        AddOnCongestionControlProvider = 13,    // STRING: Specifies the congestion protocol to use.
        TcpChimneyOffload = 14,         // STRING: Allows TCP connections to be offloaded to the network interface controller during times of heavy network traffic
        DirectCacheAccess = 15,         // STRING: The Direct Cache Access (DCA) technology improves data transfer speeds by allowing supported I/O devices, such as network adapters, to warm the CPU cache.
        ChecksumOffload = 16,           // STRING: Allows TCP checksum calculations to be offloaded to the network interface controller during times of heavy network traffic.
        ReceiveSideScalingState = 17,   // STRING: Allows network adapters to distribute kernel-mode network processing across multiple processors in multiprocessor systems.
        ReceiveSegmentCoalescingState = 18,// STRING: Allows the network adapter to accumulate packets from a single flow into a larger segment.
        LargeSendOffload = 19,          // STRING: Allows TCP to build a TCP message of up to 64 KB and send it to the network adapter in one packet.
        EcnCapability = 20,             // STRING: Exchanges congestion notifications with routers and supported peers to avoid congestion without dropping packets.
        TCP1323Timestamps = 21,         // STRING: Specifies that you want to set RFC 1323 timestamps.
        InitialRTOandMinRTO = 22,       // STRING: Specifies a string name of the initial retransmission time-out. Disabled | InitialRto=3000 (Default)
        NonSackRttResiliency = 23,      // STRING: Detect spurious retransmits when the remote endpoint does not support SACK.
        MaxSynRetransmissions = 24,     // STRING: Specifies a string for the Max SYN retransmissions that you want to set. Possible values: 2|3|4
        BandwidthReserveSetting = 25,   // STRING: Clear: 0% throttle bandwidth | Set: 20% reserved bandwidth
        QoS_DoNotUseNLA = 26,           // STRING: Disable is choosed in TCP and none: Disable is choosed in GBE
        /// <summary>
        /// Entries from here to AdditionalCriticalWorkerThreads carry no DWORD or STRING tag. Their
        /// value kind is left to the code that applies them.
        /// </summary>
        OptimizeMemoryConfiguration = 27,   // Automatically configure TCP/IP memory usage.
        NetworkMemoryAllocation = 28,   // Directly sets the TCP/IP network memory allocation. If this value is less than the default it is superseded by the default.
        SystemResponsivenessGamingTweak = 29,   // Sets the CPU usage reserved by low priority tasks and processes.
        NetworkThrottlingIndex = 30,    // Sets the amount of network packet processing allowed per millisecond of CPU time 0xff=Off (decimal 0-4294967295)
        AdditionalCriticalWorkerThreads = 31,   // Specifies the number of threads in the per-system cache that are dedicated to critical background work.
        TimeOutValue = 32,              // STRING: Determines the duration of continued attempts to communicate when a TCP connection's sequence number does not fall within the expected range.
        DisableTaskOffload = 33,        // Disable the TCP chimney stateful offload.
        ContigFileAllocSize = 34,       // Allow Applications to Create Contiguous Files for Swap files.
        ContigFileAllocSize2 = 35,      // Container for data describing how to perform RAID-5 Parity Calculations
        /// <summary>
        /// Numbers jump from 35 to 39. Keep the gap so stored values still map to the same members.
        /// </summary>
        MenuShowDelay = 39,             // Sets the time for which the mouse must hover over a submenu before it is expanded.
        NonBlockingSendSpecialBuffering = 40,   // STRING: Set repeated non blocking send operations the same amount of physical memory (bytes) that can be locked for a process.
        DisablePagingExecutive = 41,    // Determines whether some portions of the operating system remain in physical memory at all times.
        EnablePrefetcher = 42,          // Used to oerform a number of different data and track-caching optimizations for applications and files.
        EnableSuperfetch = 43,          // Enables the Superfetch service However Superfetch is meant not to be used on systems with the type of storge used in speed boosters.
        /// <summary>
        /// Entries from TcpAckFrequency to TcpNoDelay take DWORD values.
        /// </summary>
        TcpAckFrequency = 44,           // DWORD: Disables interrupt moderation on supported network adapters. Too high/low is bad.
        TcpDelAckTicks = 45,            // DWORD: Maximum time in milliseconds TCP can continue to delay acknowledgments after it has received one segment that must be acknowledged
        TcpNoDelay = 46,                // DWORD: Disable TCP delayed ACKs. (Changes the behavior of TCP with regard to delayed acknowledgments and slow start)         
    }

    /// <summary>
    /// One tunable setting, selected by SettingValue and switchable through IsActive.
    /// </summary>
    public class AOOptimizationSetting
    {
        public int AOSettingsID { get; set; }

        /// <summary>
        /// Kept as a raw long.
        /// </summary>
        public long OSBitFlag { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public AOSettingValue SettingValue { get; set; }

        /// <summary>
        /// A raw long of AOSettingTypeFlag bits. Test a category with a bitwise and; for example, 6
        /// holds both StartUp and Windows.
        /// </summary>
        public long SettingTypeFlag { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Null when the data omits it. Each entry carries its own Culture.
        /// </summary>
        public List<AOSettingDescription>? SettingDescriptions { get; set; }

        /// <summary>
        /// Always true and has no setter, so the data cannot turn failure reporting off. Json.NET
        /// still writes it when serializing.
        /// </summary>
        public bool ReportSettingFailures
        {
            get
            {
                return true;
            }
        }
    }
}
