// Stand-in for the vendor library HSUtils: the return codes its card, printer and crypto calls give.
// SUCCESS, INVALID_HANDLE and DLL_FREE_FAILED are named by the callers; the others are the stand-ins' own failures.
namespace HSUtils
{
    public enum CommonReturnCode
    {
        SUCCESS = 0,
        FAILED,
        INVALID_PARAMETER,
        INVALID_HANDLE,
        DLL_FREE_FAILED,
        CARD_NOT_PRESENT,
        CARD_UNREADABLE,
        PIN_INCORRECT,
        PIN_BLOCKED,
        NOT_FOUND,
        NOT_SUPPORTED,
        PRINTER_NOT_FOUND,
        PRINTER_NOT_READY,
        NO_CARD
    }
}
