/*
 * Settings contract exposing a string-to-string entity map and a domain list.
 */
using System.Collections.Generic;

namespace Agent.AppSettings
{
    public interface IKnownEntitySettings
    {
        Dictionary<string, string> Entities { get; set; }
        List<string> Domains { get; set; }
    }
}
