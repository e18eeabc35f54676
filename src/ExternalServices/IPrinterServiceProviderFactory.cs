/*
 * Factory contract that yields a PrinterServiceProvider and takes no arguments.
 */
namespace ExternalServices
{
    public interface IPrinterServiceProviderFactory
    {
        PrinterServiceProvider CreatePrinterServiceProvider();
    }
}
