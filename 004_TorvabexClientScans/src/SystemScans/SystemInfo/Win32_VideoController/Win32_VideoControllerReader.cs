using System;
using System.Management;
using Torvabex.Client.Scans.SystemScans.SystemInfo.SecurityCenter;

namespace Torvabex.Client.Scans.SystemScans.SystemInfo.Win32_VideoController;

/// <summary>
/// Each property passes its own name to GetValue through CallerMemberName, so a property's name
/// must equal the Win32_VideoController property it reads. Its C# type must be the exact boxed type
/// WMI returns: unboxing a uint32 as int throws InvalidCastException instead of yielding a default.
/// A missing or null value comes back as the type's default (null, 0 or false).
/// </summary>
public class Win32_VideoControllerReader(ManagementBaseObject mo) : WMIReader(mo)
{
    // AcceleratorCapabilities[]
    //Data type: uint16, Array
    //Access type: Read-only
    //Enumerates the hardware acceleration capabilities of the display driver for Windows.
    public ushort[] AcceleratorCapabilities
    {
        // Returns null, not an empty array, when the value is missing, so check for null before
        // iterating.
        get { return GetValue<ushort[]>(); }
    }

    // AdapterCompatibility
    //Data type: string
    //Access type: Read-only
    //Compatibility of the display accessory.
    public string AdapterCompatibility
    {
        get { return GetValue<string>(); }
    }

    // AdapterDACType
    //Data type: string
    //Access type: Read-only
    //Digital-to-Analog Conversion (DAC) type, for example, integrated RAMDAC.
    public string AdapterDACType
    {
        get { return GetValue<string>(); }
    }

    // AdapterRAM
    //Data type: uint32
    //Access type: Read-only
    //Memory size of the video adapter (in bytes).
    public uint AdapterRAM
    {
        // uint32 caps this at 4294967295 bytes, just under 4 GiB, so a larger size cannot be
        // represented here.
        get { return GetValue<uint>(); }
    }

    // Availability
    //Data type: uint16
    //Access type: Read-only
    //Availability and status of the device.
    public ushort Availability
    {
        get { return GetValue<ushort>(); }
    }

    // CapabilityDescriptions[]
    //Data type: string, Array
    //Access type: Read-only
    //Array of strings describing the enumerated capabilities of the controller, such as refresh rates, in kilohertz or megahertz, supported by the controller when connected to an analog monitor. Numbers returned in this array specify the number of refresh rate frequencies returned for the PossibleRefreshRates property value. This property is the string representation of the value in the CapabilityFlags property.
    public string[] CapabilityDescriptions
    {
        // Null, not an empty array, when the value is missing.
        get { return GetValue<string[]>(); }
    }

    // Caption
    //Data type: string
    //Access type: Read-only
    //Short description of an object—a one-line string.
    public string Caption
    {
        get { return GetValue<string>(); }
    }

    // ColorTableEntries
    //Data type: uint32
    //Access type: Read-only
    //Number of entries in the video accessory Color Look-Up Table (CLUT). Zero (0) if the accessory does not use a CLUT.
    public uint ColorTableEntries
    {
        get { return GetValue<uint>(); }
    }

    // ConfigManagerErrorCode
    //Data type: uint32
    //Access type: Read-only
    //Windows Configuration Manager error code that defines the problem state, if any, for the device.
    public uint ConfigManagerErrorCode
    {
        // A missing value also reads as 0, so 0 alone does not show that a code was reported.
        get { return GetValue<uint>(); }
    }

    // ConfigManagerUserConfig
    //Data type: boolean
    //Access type: Read-only
    //If TRUE, the driver is using a user-supplied configuration. If FALSE, the driver is using the default configuration.
    public bool ConfigManagerUserConfig
    {
        // A missing value also reads as false, so false does not prove the default configuration
        // is in use.
        get { return GetValue<bool>(); }
    }

    // CreationClassName
    //Data type: string
    //Access type: Read-only
    //Name of the first concrete class to appear in the inheritance chain used in the creation of an instance. When used with the other key properties of this class, this property allows all instances of this class and its subclasses to be uniquely identified.
    public string CreationClassName
    {
        get { return GetValue<string>(); }
    }

    // CurrentBitsPerPixel
    //Data type: uint32
    //Access type: Read-only
    //Number of bits used to indicate the color of a single pixel.
    public uint CurrentBitsPerPixel
    {
        get { return GetValue<uint>(); }
    }

    // CurrentHorizontalResolution
    //Data type: uint32
    //Access type: Read-only
    //Number of horizontal pixels for the current display mode. Value 0 (zero) indicates that the horizontal lines are not visible.
    //Units you can use: Pixels.
    public uint CurrentHorizontalResolution
    {
        // A missing value also reads as 0, which cannot be told apart from the "not visible"
        // meaning above.
        get { return GetValue<uint>(); }
    }

    //CurrentNumberOfColors
    //Data type: uint64
    //Access type: Read-only
    //Number of colors supported at the current resolution.
    public ulong CurrentNumberOfColors
    {
        // Held as ulong because the count can exceed uint32. At 32 bits per pixel it is 2^32 =
        // 4294967296, one more than uint.MaxValue.
        get { return GetValue<ulong>(); }
    }

    //CurrentNumberOfColumns
    //Data type: uint32
    //Access type: Read-only
    //Number of displayable text columns for the current video mode. This value is dependent upon the resolution of the monitor and the character size used by the video controller.
    public uint CurrentNumberOfColumns
    {
        get { return GetValue<uint>(); }
    }

    //CurrentNumberOfRows
    //Data type: uint32
    //Access type: Read-only
    //Number of displayable text rows for the current video mode. This value is dependent upon the resolution of the monitor and the character size used by the video controller.
    public uint CurrentNumberOfRows
    {
        get { return GetValue<uint>(); }
    }

    //CurrentRefreshRate
    //Data type: uint32
    //Access type: Read-only
    //Frequency at which the video controller refreshes the image on the screen.
    //Value -1 indicates the default refresh rate is being used.
    //Value -2 indicates the optimal refresh rate is being used.
    public uint CurrentRefreshRate
    {
        // Because the type is unsigned, the -1 above arrives as 4294967295 (uint.MaxValue) and -2
        // as 4294967294. Compare against those values, not negatives. A missing value reads as 0.
        get { return GetValue<uint>(); }
    }

    //CurrentScanMode
    //Data type: uint16
    //Access type: Read-only
    //Current scan mode being used by the video controller.
    public ushort CurrentScanMode
    {
        get { return GetValue<ushort>(); }
    }

    //CurrentVerticalResolution
    //Data type: uint32
    //Access type: Read-only
    //Number of vertical pixels for the current display mode. Value 0 (zero) indicates that the vertical lines are not visible.
    //Units you can use: Pixels.
    public uint CurrentVerticalResolution
    {
        // As with the horizontal resolution, a missing value reads as 0, the same as "not
        // visible".
        get { return GetValue<uint>(); }
    }

    //Description
    //Data type: string
    //Access type: Read-only
    //Description for the current display mode.
    public string Description
    {
        get { return GetValue<string>(); }
    }

    //DeviceID
    //Data type: string
    //Access type: Read-only
    //Unique identifier of the video controller on the system.
    public string DeviceID
    {
        get { return GetValue<string>(); }
    }

    //DeviceSpecificPens
    //Data type: uint32
    //Access type: Read-only
    //Device-specific pens that exist for this device—for example, a printer or display.
    //A pen is a tool for drawing and is identified by its shape type, color, thickness, and style. This value is used by DrawStencil and DrawMeter Microsoft® Visio® shapes.
    public uint DeviceSpecificPens
    {
        get { return GetValue<uint>(); }
    }

    //DitherType
    //Data type: uint32
    //Access type: Read-only
    //Method of dither the driver applies. Dithering is the application of various patterns of pixels of different colors to provide a softening of colors when a 3-D image is stretched to a size larger than that at which it was initially created.
    public uint DitherType
    {
        get { return GetValue<uint>(); }
    }

    //DriverDate
    //Data type: datetime
    //Access type: Read-only
    //Collection of properties used for a Dmtf.Cim.datetime object.
    public DateTime DriverDate
    {
        // GetDateTimeValue parses this from the WMI datetime string into local time. A missing,
        // null or unparsable value returns DateTime.MinValue rather than throwing, so test for
        // MinValue before using the date.
        get { return GetDateTimeValue(); }
    }

    //DriverVersion
    //Data type: string
    //Access type: Read-only
    //Version of the driver used by the video controller.
    public string DriverVersion
    {
        get { return GetValue<string>(); }
    }

    //ErrorCleared
    //Data type: boolean
    //Access type: Read-only
    //If TRUE, the error reported in LastErrorCode is now cleared.
    public bool ErrorCleared
    {
        // A missing value also reads as false.
        get { return GetValue<bool>(); }
    }

    //ErrorDescription
    //Data type: string
    //Access type: Read-only
    //More information about the error recorded in LastErrorCode, and information about any corrective actions that may be taken.
    public string ErrorDescription
    {
        get { return GetValue<string>(); }
    }

    //ICMIntent
    //Data type: uint32
    //Access type: Read-only
    //Targeted display technology to which the driver currently applies Image Color Matching (ICM).
    public uint ICMIntent
    {
        get { return GetValue<uint>(); }
    }

    //ICMMethod
    //Data type: uint32
    //Access type: Read-only
    //Method that the video driver uses for applying ICM.
    public uint ICMMethod
    {
        get { return GetValue<uint>(); }
    }

    //InfFilename
    //Data type: string
    //Access type: Read-only
    //Name of the Windows information file (INF) for the video driver that is loaded.
    public string InfFilename
    {
        get { return GetValue<string>(); }
    }

    //InfSection
    //Data type: string
    //Access type: Read-only
    //Section in the Windows information file (INF) that is used to load the video driver.
    public string InfSection
    {
        get { return GetValue<string>(); }
    }

    //InstallDate
    //Data type: datetime
    //Access type: Read-only
    //Collection of properties used for a Dmtf.Cim.datetime object.
    public DateTime InstallDate
    {
        // Converted the same way as DriverDate, with DateTime.MinValue meaning no usable date.
        get { return GetDateTimeValue(); }
    }

    //InstalledDisplayDrivers
    //Data type: string
    //Access type: Read-only
    //Kernel-mode display driver or drivers for the video adapter.
    //Multiple driver names are separated by a comma (,).
    public string InstalledDisplayDrivers
    {
        // Split on ',' to get the individual driver names. Null when the value is missing.
        get { return GetValue<string>(); }
    }

    //LastErrorCode
    //Data type: uint32
    //Access type: Read-only
    //Last error code reported by the video controller.
    public uint LastErrorCode
    {
        // A missing value also reads as 0.
        get { return GetValue<uint>(); }
    }

    //MaxMemorySupported
    //Data type: uint32
    //Access type: Read-only
    //Maximum amount of memory supported by the controller. For example, 8-bit color depth.
    public uint MaxMemorySupported
    {
        get { return GetValue<uint>(); }
    }

    //MaxNumberControlled
    //Data type: uint32
    //Access type: Read-only
    //If the controller can handle multiple monitors, this value indicates the maximum number it can handle.
    public uint MaxNumberControlled
    {
        get { return GetValue<uint>(); }
    }

    //MaxRefreshRate
    //Data type: uint32
    //Access type: Read-only
    //Maximum refresh rate, in cycles per second, of the video controller.
    //Units you can use: Hertz (Hz) or cycles per second.
    //If value is unknown, such as with integrated chips, set to -1.
    //If the refresh rate is the default adapter rate, set this to -2.
    public uint MaxRefreshRate
    {
        // As with CurrentRefreshRate, -1 reads as 4294967295 and -2 as 4294967294.
        get { return GetValue<uint>(); }
    }

    //MinRefreshRate
    //Data type: uint32
    //Access type: Read-only
    //Minimum refresh rate in hertz of the video controller.
    //If this value is unknown, such as with integrated chips, it must be set to -1.
    //If the refresh rate is the default adapter rate, it shall be set to -2.
    public uint MinRefreshRate
    {
        // -1 reads as 4294967295 and -2 as 4294967294.
        get { return GetValue<uint>(); }
    }

    //Monochrome
    //Data type: boolean
    //Access type: Read-only
    //If TRUE, the video accessory used by the display controller supports only black, white, and shades of gray.
    public bool Monochrome
    {
        // A missing value also reads as false, so false does not prove colour support.
        get { return GetValue<bool>(); }
    }

    //Name
    //Data type: string
    //Access type: Read-only
    //Label by which the object is known. When subclassed, the property can be overridden to be a key property.
    public string Name
    {
        get { return GetValue<string>(); }
    }

    //NumberOfColorPlanes
    //Data type: uint16
    //Access type: Read-only
    //Number of bit planes that the driver supports for the video controller. A bit plane is a "level" of color, such as red, green, blue, or intensity.
    public ushort NumberOfColorPlanes
    {
        get { return GetValue<ushort>(); }
    }

    //NumberOfVideoPages
    //Data type: uint32
    //Access type: Read-only
    //Number of pages that the controller VRAM can handle.
    //Value 1 indicates no page flipping is available.
    public uint NumberOfVideoPages
    {
        // A missing value reads as 0, which is distinct from 1 (no page flipping).
        get { return GetValue<uint>(); }
    }

    //PNPDeviceID
    //Data type: string
    //Access type: Read-only
    //Plug and Play Device ID of the video controller.
    public string PNPDeviceID
    {
        get { return GetValue<string>(); }
    }

    //PowerManagementCapabilities[]
    //Data type: uint16, Array
    //Access type: Read-only
    //Enumerates power management capabilities of the video controller.
    public ushort[] PowerManagementCapabilities
    {
        // Null, not an empty array, when the value is missing.
        get { return GetValue<ushort[]>(); }
    }

    //PowerManagementSupported
    //Data type: boolean
    //Access type: Read-only
    //If TRUE, device can be power-managed (can support low power or suspend states).
    public bool PowerManagementSupported
    {
        // A missing value also reads as false.
        get { return GetValue<bool>(); }
    }

    //ProtocolSupported
    //Data type: uint16
    //Access type: Read-only
    //Type of protocol used to access the network graphics adapter.
    public ushort ProtocolSupported
    {
        get { return GetValue<ushort>(); }
    }

    //ReservedSystemPaletteEntries
    //Data type: uint32
    //Access type: Read-only
    //Number of color entries in the system palette that are reserved for system use (for example, tray and status bar).
    public uint ReservedSystemPaletteEntries
    {
        get { return GetValue<uint>(); }
    }

    //SpecificationVersion
    //Data type: uint32
    //Access type: Read-only
    //Version and revision of the Software Drivers (SWDRVS) specification supported by the video driver. A BCD number. The byte bit number designates the version number, for example 0x10200 = 1.2.
    public uint SpecificationVersion
    {
        // Returned as the raw BCD number, with no conversion to a dotted version here.
        get { return GetValue<uint>(); }
    }

    //Status
    //Data type: string
    //Access type: Read-only
    //Current status of the object. Various operational and nonoperational statuses can be defined. Operational statuses include: "OK", "Degraded", and "Pred Fail" (an element, such as a SMART-enabled hard disk drive, may be functioning properly but predicting a failure in the near future). Nonoperational statuses include: "Error", "Starting", "Stopping", and "Service". The latter, "Service", could apply during mirror-resilvering of a disk, reload of a user permissions list, or other administrative work. Not all such work is online, yet the managed element is neither "OK" nor in one of the other states.
    public string Status
    {
        get { return GetValue<string>(); }
    }

    //StatusInfo
    //Data type: uint16
    //Access type: Read-only
    //State of the logical device. If this property does not apply to the logical device, the value 5 (Not Applicable) should be used.
    public ushort StatusInfo
    {
        // A missing value reads as 0, not as 5 (Not Applicable).
        get { return GetValue<ushort>(); }
    }

    //SystemCreationClassName
    //Data type: string
    //Access type: Read-only
    //Scoping system's creation class name.
    public string SystemCreationClassName
    {
        get { return GetValue<string>(); }
    }

    //SystemName
    //Data type: string
    //Access type: Read-only
    //Scoping system's name.
    public string SystemName
    {
        get { return GetValue<string>(); }
    }

    //SystemPaletteEntries
    //Data type: uint32
    //Access type: Read-only
    //Number of entries supported in the system palette.
    public uint SystemPaletteEntries
    {
        get { return GetValue<uint>(); }
    }

    //TimeOfLastReset
    //Data type: datetime
    //Access type: Read-only
    //Time when the video device was last reset.
    public DateTime TimeOfLastReset
    {
        // Converted the same way as DriverDate, with DateTime.MinValue meaning no usable date.
        get { return GetDateTimeValue(); }
    }

    //VideoArchitecture
    //Data type: uint16
    //Access type: Read-only
    //Classification of the computer video type.
    public ushort VideoArchitecture
    {
        get { return GetValue<ushort>(); }
    }

    //VideoMemoryType
    //Data type: uint16
    //Access type: Read-only
    //Type of video memory.
    public ushort VideoMemoryType
    {
        get { return GetValue<ushort>(); }
    }

    //VideoMode
    //Data type: uint16
    //Access type: Read-only
    //Current mode of the video controller.
    public ushort VideoMode
    {
        get { return GetValue<ushort>(); }
    }

    //VideoModeDescription
    //Data type: string
    //Access type: Read-only
    //Description of the controller's current video mode.
    //This property replaces the VideoMode property.
    public string VideoModeDescription
    {
        get { return GetValue<string>(); }
    }

    //VideoProcessor
    //Data type: string
    //Access type: Read-only
    //Manufacturer and generation of video processor on the Video adapter.
    //For example, the property may be specified as Intel Corporation Express Example Video Processor.
    public string VideoProcessor
    {
        get { return GetValue<string>(); }
    }
}
