/*
 * Read-only description of a discovered service, whose properties arrive as a list of string
 * key-value dictionaries.
 */
using System.Collections.Generic;
#pragma warning disable 1591

namespace Zeroconf
{
    public interface IService
    {
        string Name { get; }
        int Port { get; }
        int Ttl { get; }
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }
}
