/*
 * Operation kinds numbered 0 to 13 without gaps; renew, unlock and change-pin each come in RA and
 * self variants.
 */
namespace ExternalServices.Model.Types
{
    public enum OperationType
    {
        ISSUE = 0,
        ISSUEANDPRINT = 1,
        PRINTONLY = 2,
        CANCEL = 3,
        REPAIR = 4,
        RARENEW = 5,
        SELFRENEW = 6,
        RAUNLOCK = 7,
        SELFUNLOCK = 8,
        RACHANGEPIN = 9,
        SELFCHANGEPIN = 10,
        DATAUPDATE = 11,
        PROVISIONPIN = 12,
        UNPROVISIONPIN = 13,
    }
}
