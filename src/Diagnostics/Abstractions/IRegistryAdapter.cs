/*
 * Reads one named value from a registry key under a chosen root hive.
 */
using Diagnostics.Enums;

namespace Diagnostics.Abstractions
{
    public interface IRegistryAdapter
    {
        string GetRegistryValue(RegistryRootFolder rootFolder, string subKey, string key);
    }
}
