/*
 * Holds the GetSystemMetrics index that asks whether the session is remote.
 */
namespace Diagnostics
{
    class User32Constants
    {
        public class SystemMetrics
        {
            public static readonly int SM_REMOTESESSION = 0x1000;
        }
    }
}
