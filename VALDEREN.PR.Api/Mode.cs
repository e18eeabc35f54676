/*
 * Exposes a DeveloperMode flag that is fixed at false, so every read of it yields false.
 */
namespace VALDEREN.PR.Api
{
    public static class Mode
    {
        public static bool DeveloperMode { get { return false; } }
    }
}
