/*
 * Card kinds with explicit codes; PIV is 2 here, unlike AppletType's 3.
 */
namespace ExternalServices.Model.Types
{
    public enum CardType {
        Gemalto = 0,
        Oberthur = 1,
        PIV = 2,
        Unknown = 3
    };
}
