/*
 * Queries a system metric by its index, reported as a boolean.
 */
namespace Diagnostics.Abstractions
{
    public interface IUser32
    {
        bool GetSystemMetrics(int index);
    }
}
