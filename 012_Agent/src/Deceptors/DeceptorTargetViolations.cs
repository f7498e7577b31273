/*
 * Holds one target's MD5 hash and file path, plus two string-to-string maps of violations:
 * deceptor and non-deceptor.
 */
namespace Agent.Deceptors;

public class DeceptorTargetViolations
{
    public string TargetMD5 { get; set; }
    public string FilePathName { get; set; }
    public Dictionary<string, string> AppEsteemViolations { get; set; }
    public Dictionary<string, string> AppEsteemNonDeceptorViolations { get; set; }
}
