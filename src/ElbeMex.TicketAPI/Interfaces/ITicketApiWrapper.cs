/*
 * Ticket operations that return strings or values directly. TicketApiWrapper implements them by
 * throwing TicketApiException whenever the underlying call reports failure.
 */
namespace ElbeMex.TicketAPI.Interfaces
{
    public interface ITicketApiWrapper
    {
        void DestroyTicket(uint handle);
        uint GetApiVersion(uint handle, uint apiComponentType);
        string GetNewTicket(uint handle);
        string GetTicket(uint handle);
        string GetTicketNoAuth(uint handle);
        void TicketApiFinalize(uint handle);
        uint TicketApiInitialize();
    }
}
