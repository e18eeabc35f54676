/*
 * Applet kinds with explicit integer codes; Unknown is the final value, 4.
 */
namespace ExternalServices.Model.Types
{
    public enum AppletType
    {
        Gemalto = 0,
        Compatibility = 1,
        Agile = 2,
        PIV = 3,
        Unknown = 4
    }
}
