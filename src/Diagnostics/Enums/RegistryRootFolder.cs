/*
 * Names the registry hives that IRegistryAdapter lookups can start from.
 */
namespace Diagnostics.Enums
{
    public enum RegistryRootFolder
    {
        HK_Classes_Root,
        HK_Current_User,
        HK_Local_Machine,
        HK_Users,
        HK_Current_Config
    }
}
