/*
 * Records one process the agent blocked, built either from a process handle and image path or from
 * a driver process event, stamped with the UTC block time and, when the image file exists, its MD5
 * and signing certificate details. Once DeceptorInfo is set, UpdateAvLists rebuilds the AV allow
 * and block lists from the deceptor samples and additional files that match the local file.
 * BlockedProcessRecordHistory pairs one record with a list of records.
 */
using Torvabex.Client.Cloud;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using JitDriverLib;
using Microsoft.Win32;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Deceptors.BlockedProcesses;

public class BlockedProcessRecord
{
    /// <summary>
    /// Gives each record a fresh InstanceID and non-null, empty collections, so both other
    /// constructors and UpdateAvLists can add to them without null checks.
    /// </summary>
    public BlockedProcessRecord()
    {
        this.InstanceID = Guid.NewGuid();

        AppEsteemViolations = new Dictionary<string, string>();
        AppEsteemNonDeceptorViolations = new Dictionary<string, string>();

        AvBlockList = new List<string>();
        AvAllowList = new List<string>();
    }

    public BlockedProcessRecord(IntPtr hProc, string? imageFilePathName, BlockedProcessType blockType, string? parentDeceptorFilePathName)
        : this()
    {
        BlockType = blockType;
        EventType = JitDriverLib.JitEventType.ProcessCreation;
        ProcId = hProc;
        ImageFilePathName = imageFilePathName;
        ParentDeceptorFilePathName = parentDeceptorFilePathName;

        // ProcName stays null when no image path is given.
        if (string.IsNullOrEmpty(imageFilePathName) == false)
        {
            ProcName = Path.GetFileName(imageFilePathName);
        }

        BlockDate = DateTime.UtcNow;
        
        if (string.IsNullOrEmpty(ImageFilePathName) == false
            && File.Exists(ImageFilePathName) == true)
        {
            // The MD5 is computed before the certificate is read, so an unsigned file, where
            // CreateFromSignedFile throws, keeps its MD5 while Company and CertThumbprint stay
            // null; any failure here is swallowed and leaves the record usable.
            try
            {
                MD5 = Hashes.GetHashString(Hashes.GetProcessHashMD5(ImageFilePathName)).ToLower();
                var cert = X509Certificate.CreateFromSignedFile(ImageFilePathName);
                Company = cert.Subject;
                CertThumbprint = Hashes.GetHashString(cert.GetCertHash()).ToLower();
            }
            catch (Exception) { }
        }
    }

    public BlockedProcessRecord(JitDriverLib.JitProcessEvent eventData, BlockedProcessType blockType, string parentDeceptorFilePathName)
        : this()
    {
        BlockType = blockType;
        EventType = eventData.eventType;
        ProcId = eventData.hProcess;
        // Strips any leading run of backslashes and question marks, so "\??\C:\app.exe" becomes
        // "C:\app.exe" and File.Exists below can resolve it; a null path stays null.
        ImageFilePathName = eventData.imageFilePathName?.TrimStart(new char[] { '\\', '?' }) ?? null;
        ParentDeceptorFilePathName = parentDeceptorFilePathName;
        ProcName = eventData.procName;
        CommandLine = eventData.commandLine;

        BlockDate = DateTime.UtcNow;

        if (string.IsNullOrEmpty(ImageFilePathName) == false
            && File.Exists(ImageFilePathName) == true)
        {
            try
            {
                MD5 = Hashes.GetHashString(Hashes.GetProcessHashMD5(ImageFilePathName)).ToLower();
                var cert = X509Certificate.CreateFromSignedFile(ImageFilePathName);
                Company = cert.Subject;
                CertThumbprint = Hashes.GetHashString(cert.GetCertHash()).ToLower();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Serializes the enum by its name rather than its number.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public BlockedProcessType BlockType { get; set; }
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public BlockedProcessReason BlockReason { get; set; }
    public string Tag { get; set; }

    public string BlockTypeName { get; private set; }

    public Guid InstanceID { get; set; }
    public JitEventType EventType { get; set; }
    /// <summary>
    /// Read-only text form of EventType, recomputed on each read, e.g. "ProcessCreation".
    /// </summary>
    public string EventTypeName
    {
        get
        {
            return EventType.ToString();
        }
    }
    public IntPtr ProcId { get; set; }
    public string ImageFilePathName { get; set; }
    public string ParentDeceptorFilePathName { get; set; }
    public string ProcName { get; set; }
    public string CommandLine { get; set; }
    public DateTime BlockDate { get; set; }
    public string MD5 { get; set; }
    public string CertThumbprint { get; set; }
    public string Company { get; set; }
    public BlockedProcess LocalBlockedProcess { get; set; }
    public DeceptorTarget DeceptorInfo { get; set; }
    public Dictionary<string, string> AppEsteemViolations { get; set; }
    public Dictionary<string, string> AppEsteemNonDeceptorViolations { get; set; }

    public List<string> AvBlockList { get; set; }
    public List<string> AvAllowList { get; set; }

    /// <summary>
    /// Clears both lists first, so calling it again after DeceptorInfo changes replaces the results
    /// rather than adding to them.
    /// </summary>
    public void UpdateAvLists()
    {
        AvBlockList.Clear();
        AvAllowList.Clear();

        if (this.DeceptorInfo == null)
            return;

        // Runs over every deceptor and adds its matches, so lists can gather entries, including
        // duplicates, from several deceptors.
        this.DeceptorInfo?.Deceptors?.ForEach(deceptor =>
        {
            if (deceptor.Samples != null)
            {
                foreach (var sample in deceptor.Samples)
                {
                    // An MD5 match adds the sample's lists even when they are empty, while the
                    // extended match below, which needs ExtendedMatch plus equal file name and
                    // thumbprint, only counts a sample that carries at least one list entry.
                    if(String.IsNullOrEmpty(sample.HashMD5) == false && sample.HashMD5.ToLower() == DeceptorInfo.LocalMD5)
                    {
                        AvAllowList.AddRange(sample.AvAllowList);
                        AvBlockList.AddRange(sample.AvBlockList);
                        // Only the first matching sample of a deceptor is used; its additional
                        // files are still checked afterwards.
                        break;
                    }
                    else if (DeceptorInfo.ExtendedMatch
                        && sample.FileName?.ToLower() == DeceptorInfo.LocalFileName
                        && sample.DigitalCertThumbprint?.ToLower() == DeceptorInfo.LocalThumbprint
                        && (sample.AvAllowList.Length > 0 || sample.AvBlockList.Length > 0)
                    )
                    {
                        AvAllowList.AddRange(sample.AvAllowList);
                        AvBlockList.AddRange(sample.AvBlockList);
                        break;
                    }
                }
            }

            // Example: a deceptor whose second sample and first additional file both match
            // contributes the lists of both.
            if (deceptor.AdditionalFiles != null)
            {
                foreach (var additionalFile in deceptor.AdditionalFiles)
                {
                    if (string.IsNullOrEmpty(additionalFile.HashMD5) == false
                        && additionalFile.HashMD5?.ToLower() == DeceptorInfo.LocalMD5
                    )
                    {
                        AvAllowList.AddRange(additionalFile.AvAllowList);
                        AvBlockList.AddRange(additionalFile.AvBlockList);
                        // Leaves only the lambda for this deceptor, so the remaining additional
                        // files are skipped but later deceptors are still processed.
                        return;
                    }
                    else if (DeceptorInfo.ExtendedMatch
                        && additionalFile.FileName.ToLower() == DeceptorInfo.LocalFileName
                        && additionalFile.DigitalCertThumbprint.ToLower() == DeceptorInfo.LocalThumbprint
                        && (additionalFile.AvAllowList.Length > 0 || additionalFile.AvBlockList.Length > 0)
                    )
                    {
                        AvAllowList.AddRange(additionalFile.AvAllowList);
                        AvBlockList.AddRange(additionalFile.AvBlockList);
                        // Same as the MD5 case: the first extended match among additional files
                        // ends this deceptor's scan.
                        return;
                    }
                }
            }
            
        });

    }
}

/// <summary>
/// Holds a record together with a list of related records under the History property.
/// </summary>
public class BlockedProcessRecordHistory
{
    public BlockedProcessRecord Record { get; set; }

    public List<BlockedProcessRecord> History { get; set; }
}
