using System;
using System.Collections.Generic;

namespace Torvabex.Client.Cloud.AOData
{
    /// <summary>
    /// [Flags] makes ToString list member names; for example, 9 prints "Productivity, Gaming". Keep
    /// each value a distinct power of two.
    /// </summary>
    [Flags]
    public enum AOSoftwareTypeFlag : long
    {
        /// <summary>
        /// The setting is undefined.
        /// </summary>
        NotSet = 0,

        /// <summary>
        /// Productivity software.
        /// </summary>
        Productivity = 1,

        /// <summary>
        /// For the play of recordings and for live presentations in one or more forms.
        /// </summary>
        Multimedia = 2,

        /// <summary>
        /// For capture and editing of contents.
        /// </summary>
        Media_Authoring = 4,

        /// <summary>
        /// Users play to exercise as part of recreational activities.
        /// </summary>
        Gaming = 8,

        /// <summary>
        /// Maximum computational resource requirements for games.
        /// </summary>
        Extreme_Gaming = 16,

        /// <summary>
        /// Users connectivity to the internet to browse.
        /// </summary>
        Browsing_Internet = 32,

        /// <summary>
        /// The program is a service or background process.
        /// </summary>
        Service = 64,

        /// <summary>
        /// Allow usage by services that target the Elsavex pipes.
        /// </summary>
        ElsavexSoftware = 128,

        /// <summary>
        /// The RemoteControlSoftware allows one computer to control another.
        /// </summary>
        RemoteControlSoftware = 256,

        /// <summary>
        /// Software the agent manages and watches.
        /// </summary>
        ManagedSoftware = 512,
    }

    /// <summary>
    /// Describes one managed program. The 64-bit size and footprint pair can hold values above
    /// int.MaxValue (2,147,483,647), about 2 GiB; the int pair cannot. IsService is a separate bool
    /// from the Service bit in SoftwareTypeFlags, and nothing here keeps the two in step.
    /// ResourceFiles may be null after reading data.
    /// </summary>
    [Serializable]
    public class AOSoftwareInfo
    {
        /// <summary>
        /// The ID of the software in the database.
        /// </summary>
        public int ManagedSoftwareDBID { get; set; }

        /// <summary>
        /// The id of the OEM software installer.
        /// </summary>
        public int OemSoftwareDBID { get; set; }

        /// <summary>
        /// The friendly description of the software.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The version of the software.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Provider (publisher, manufacturer, etc.)
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// Name of the primary exe file for the software.
        /// </summary>
        public string PrimaryExeFileName { get; set; }

        /// <summary>
        /// The expected install path for the software.
        /// May be non-deterministic.
        /// </summary>
        public string ExpectedInstallPath { get; set; }

        /// <summary>
        /// Gets or sets product code for the software.
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Size of the software on disk (not including cache).
        /// </summary>
        public int FileSize { get; set; }

        /// <summary>
        /// Rough memory footprint for the software.
        /// </summary>
        public int MemoryFootprint { get; set; }

        /// <summary>
        /// Size of the software on disk (not including cache).
        /// </summary>
        public long FileSize64 { get; set; }

        /// <summary>
        /// Rough memory footprint for the software.
        /// </summary>
        public long MemoryFootprint64 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether managed software triggers will be utilizd.
        /// </summary>
        public bool EnableJitTriggers { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether POP/SOP's will be utilized for this software.
        /// </summary>
        public bool EnablePopActions { get; set; }

        /// <summary>
        /// So that software can be accurately categorized, classified, etc.
        /// </summary>
        public long SoftwareTypeFlags { get; set; }

        /// <summary>
        /// Flags this software as a background service.
        /// </summary>
        public bool IsService { get; set; }

        /// <summary>
        /// The set of resource files available for this software. e.g. icon files.
        /// </summary>
        public List<AOSoftwareResourceFile>? ResourceFiles { get; set; }

        /// <summary>
        /// Adds a software resource file.
        /// </summary>
        /// <param name="file">The software resource file to add.</param>
        public void AddResourceFile(AOSoftwareResourceFile file)
        {
            // Creates the list on first use, because the data may leave ResourceFiles null.
            this.ResourceFiles = this.ResourceFiles ?? new List<AOSoftwareResourceFile>();
            this.ResourceFiles.Add(file);
        }

        /// <summary>
        /// Returns if this software fits the specified software type.
        /// </summary>
        /// <param name="flag">The machine state to check.</param>
        /// <returns>True if this software fits the specified software type.</returns>
        public bool IsSoftwareType(AOSoftwareTypeFlag flag)
        {
            // True if any bit of flag is set. A combined flag such as Gaming | Extreme_Gaming (24)
            // therefore matches software with either one. Passing NotSet always gives false.
            return (this.SoftwareTypeFlags & (long)flag) > 0;
        }
    }
}
