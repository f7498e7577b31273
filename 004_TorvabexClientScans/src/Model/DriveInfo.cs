/*
 * Copies the properties of the platform's System.IO.DriveInfo into a plain model with settable
 * properties. Either model is built for the drive that holds the system folder, or one is built
 * for every ready drive. The list version turns a drive whose property reads throw into a
 * placeholder entry instead of failing the whole call.
 */
using Torvabex.Client.Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Torvabex.Client.Scans.Model
{
    public class DriveInfo: IDriveInfo
    {
        public long AvailableFreeSpace { get; set; }
        public string DriveFormat { get; set; }
        public string DriveType { get; set; }
        public string Name { get; set; }
        public long TotalFreeSpace { get; set; }
        public long TotalSize { get; set; }
        public string VolumeLabel { get; set; }

        public static IDriveInfo GetSystemDriveInfo()
        {
            // The root of the system folder is the drive root: a system folder under C:\Windows
            // gives "C:\". Unlike GetDriveInfo, there is no IsReady check or catch here, so if a
            // property read throws, the exception reaches the caller.
            var systemDirectory = Path.GetPathRoot(System.Environment.GetFolderPath(Environment.SpecialFolder.System));
            var systemDrive = new System.IO.DriveInfo(systemDirectory);
            var retval = new DriveInfo()
            {
                AvailableFreeSpace = systemDrive?.AvailableFreeSpace ?? 0,
                DriveFormat = systemDrive?.DriveFormat ?? "",
                DriveType = systemDrive?.DriveType.ToString() ?? "",
                Name = systemDrive?.Name ?? "",
                TotalFreeSpace = systemDrive?.TotalFreeSpace ?? 0,
                TotalSize = systemDrive?.TotalSize ?? 0,
                VolumeLabel = systemDrive?.VolumeLabel ?? systemDirectory,
            };
            return retval;
        }

        public static List<DriveInfo> GetDriveInfo()
        {
            var drives = new List<DriveInfo>();
            foreach (var sysDriveInfo in System.IO.DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped entirely and do not appear in the returned
                // list at all.
                if (sysDriveInfo.IsReady)
                {
                    try
                    {
                        var info = new DriveInfo()
                        {
                            AvailableFreeSpace = sysDriveInfo.AvailableFreeSpace,
                            DriveFormat = sysDriveInfo.DriveFormat,
                            DriveType =  sysDriveInfo.DriveType.ToString(),
                            Name = sysDriveInfo.Name,
                            TotalFreeSpace = sysDriveInfo.TotalFreeSpace,
                            TotalSize = sysDriveInfo.TotalSize,
                            VolumeLabel = sysDriveInfo.VolumeLabel
                        };
                        drives.Add(info);
                    }
                    catch (Exception)
                    {
                        // If any property read throws, the half-built object is dropped. The entry
                        // keeps the drive type, puts a marker string in Name and moves the real
                        // drive name into VolumeLabel, so the size fields stay at zero.
                        var info = new DriveInfo()
                        {
                            DriveType = sysDriveInfo.DriveType.ToString(),
                            Name = "#error - drive status not ready",
                            VolumeLabel = sysDriveInfo.Name
                        };
                        drives.Add(info);
                    }
                }
            }
            return drives;
        }
    }
}
