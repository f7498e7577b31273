/*
 * Lets derived readers expose WMI object properties as typed C# properties. CallerMemberName
 * supplies the calling property's name as the WMI key, so each property name must match the WMI
 * name exactly. Lookup failures return the type's default, while a cast failure propagates.
 */
using System;
using System.Management;
using System.Runtime.CompilerServices;

namespace Torvabex.Client.Scans.SystemScans.SystemInfo.SecurityCenter;

public class WMIReader(ManagementBaseObject mo) {
    private readonly ManagementBaseObject _mo = mo;

    public TYPE GetValue<TYPE>([CallerMemberName] string member = "") {
        try {
            // Unboxing needs the exact boxed type, so a null value read as uint throws
            // NullReferenceException, which the second catch turns into 0.
            return (TYPE)_mo[member];
        } catch(InvalidCastException exception) {
            throw exception;
        } catch(Exception) {
            return default(TYPE);
        }
    }

    public DateTime GetDateTimeValue([CallerMemberName] string member = "") {
        try {
            // A null or malformed DMTF date string ends in DateTime.MinValue.
            return ManagementDateTimeConverter.ToDateTime(GetValue<string>(member));
        } catch(Exception) {
            return DateTime.MinValue;
        }
    }
}

/// <summary>
/// The property names are lowercase so that CallerMemberName yields the exact WMI property names.
/// </summary>
public class Security2ProductReader(ManagementBaseObject mo) : WMIReader(mo) {
    //instanceGuid
    public string instanceGuid => GetValue<string>();
    //displayName
    public string displayName => GetValue<string>();
    //pathToSignedProductExe
    public string pathToSignedProductExe => GetValue<string>();
    //pathToSignedReportingExe
    public string pathToSignedReportingExe => GetValue<string>();
    //productState
    public uint productState => GetValue<uint>();
}

public class AntiVirusProduct : SecurityCenterProduct {
}

public class FirewallProduct : SecurityCenterProduct{
}

public class AntiSpywareProduct : SecurityCenterProduct{
}
