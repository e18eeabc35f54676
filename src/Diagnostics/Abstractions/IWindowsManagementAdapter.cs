/*
 * Looks up one system management value by key and returns it as text.
 */
namespace Diagnostics.Abstractions
{
    public interface IWindowsManagementAdapter
    {
        string GetManagementValue(string key);
    }
}
