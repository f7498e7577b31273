/*
 * Three-state result of a protocol support check; Unknown is the default value.
 */
namespace DnsPrototype.Model;

public enum ProtocolSuppportedResult
{
	Unknown,
	Supported,
	NotSupported
}
