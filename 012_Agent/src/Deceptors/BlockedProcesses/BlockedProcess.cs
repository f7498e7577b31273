/*
 * Records one blocked executable: its path, a caller-supplied tag, the UTC time it was blocked,
 * and an MD5 hash of the file. Create computes the hash at the moment it is called.
 */
using Torvabex.Client.Scans.Deceptors;

namespace Agent.Deceptors.BlockedProcesses;

public class BlockedProcess
{
    public BlockedProcess() { }
    public string Tag { get; set; }
    public string FilePathName { get; set; }
    public byte[] Hash { get; set; }
    /// <summary>
    /// When Hash is null, HashString yields null but GetHashString yields an empty string, and
    /// ToString uses GetHashString.
    /// </summary>
    public string HashString => Hash == null ? null : Torvabex.Client.Scans.Hashes.GetHashString(Hash);
    public DateTime DateBlocked { get; set; }

    public override string ToString() => $"{FilePathName} [{GetHashString()}]";

    public string GetHashString() => Hash == null ? string.Empty : Torvabex.Client.Scans.Hashes.GetHashString(Hash);

    public static BlockedProcess Create(string filePathName, string tag) 
    {
        return new BlockedProcess
        {
            Tag = tag,
            FilePathName = filePathName,
            Hash = Torvabex.Client.Scans.Hashes.GetProcessHashMD5(filePathName),
            DateBlocked = DateTime.UtcNow
        };
    }
}
