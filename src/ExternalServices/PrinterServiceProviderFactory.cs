/*
 * Discovers connected card printers of two families and builds a PrinterServiceProvider for them.
 * Each call resolves ISP35Adapter and IMagicardAdapter from the SignalR global dependency
 * resolver. For each adapter that resolved, it lists that adapter's printers, checks each one's
 * status and records the printers that respond. Results go into instance fields that each call
 * replaces with new lists, so an earlier provider keeps its own lists. SP35 printers come before
 * Magicard printers in both lists, and each Magicard printer yields two entries.
 */
using ExternalServices.Adapters;
using ExternalServices.Adapters.Magicard;
using ExternalServices.Adapters.SP35;
using ExternalServices.Model.Responses;
using ExternalServices.PrinterServices;
using Microsoft.AspNet.SignalR;
using NLog;
using System;
using System.Collections.Generic;

namespace ExternalServices
{
    public class PrinterServiceProviderFactory : IPrinterServiceProviderFactory
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private ISP35Adapter _sp35Adapter = null;
        private IMagicardAdapter _magicardAdapter = null;
        private List<string> _connectedPrinters = null;
        private List<PrinterService> _printerServices = null;

        /// <summary>
        /// Captured once when the factory is constructed, so a resolver set on GlobalHost
        /// afterwards is not seen by this instance.
        /// </summary>
        private readonly IDependencyResolver resolver = GlobalHost.DependencyResolver;

        public PrinterServiceProviderFactory()
        {
        }

        public PrinterServiceProvider CreatePrinterServiceProvider()
        {
            // New lists on every call mean a previously returned provider never sees this call's
            // printers.
            _printerServices = new List<PrinterService>();
            _connectedPrinters = new List<string>();

            // Both adapters are resolved before any printer is queried. A failed resolution skips
            // only that family.
            bool sp35LibraryLoaded = LoadSP35Library();
            bool magicardLibraryLoaded = LoadMagicardLibrary();

            if (sp35LibraryLoaded)
            {
                GetSP35PrinterList();
            }

            Logger.Info("Now finished getting the SP35 printer list");

            if (magicardLibraryLoaded)
            {
                GetMagicardPrinterList();
            }

            return new PrinterServiceProvider(_printerServices, _connectedPrinters);
        }

        private bool LoadSP35Library()
        {
            bool loadedSuccessfully = true;

            try
            {
                // A null from Resolve is turned into an exception, so a missing registration and a
                // resolver error take the same catch path and return false.
                _sp35Adapter = resolver.Resolve<ISP35Adapter>() ?? throw new InvalidOperationException("ISP35Adapter is not registered.");
                Logger.Info("Successfully loaded SP35 library.");
            }
            catch (Exception)
            {
                Logger.Info("Failed to load SP35 library.");
                loadedSuccessfully = false;
            }

            return loadedSuccessfully;
        }

        private bool LoadMagicardLibrary()
        {
            bool loadedSuccessfully = true;

            try
            {
                _magicardAdapter = resolver.Resolve<IMagicardAdapter>() ?? throw new InvalidOperationException("IMagicardAdapter is not registered.");
                Logger.Info("Successfully loaded Magicard library.");
            }
            catch (Exception)
            {
                Logger.Info("Failed to load Magicard library.");
                loadedSuccessfully = false;
            }

            return loadedSuccessfully;
        }

        private void GetSP35PrinterList()
        {
            try
            {
                Logger.Info("GetSP35PrinterList start.");

                // A null or failed list response adds nothing. A successful response with null
                // Data is logged as having no printers.
                DataResponse<List<string>> printerListResponse = _sp35Adapter.GetPrinterList();

                if (printerListResponse?.IsSuccess ?? false)
                {
                    Logger.Info("SP35dService.GetPrinterList returned success.");

                    if (printerListResponse.Data == null)
                    {
                        Logger.Info("SP35 GetPrinterList returned no printers.");
                    }
                    else
                    {
                        foreach (string printer in printerListResponse.Data)
                        {
                            Logger.Info($"About to check printer status for printer {printer}.");

                            var printerStatusResponse = _sp35Adapter.CheckPrinterStatus(printer);

                            // Only printers whose status check succeeds are added: the name goes
                            // to the connected list and an SP35Service for the same name goes to
                            // the service list, so the two lists stay in step.
                            if (printerStatusResponse?.IsSuccess ?? false)
                            {
                                _connectedPrinters.Add(printer);
                                PrinterService printerService = new SP35Service(_sp35Adapter, printer);
                                _printerServices.Add(printerService);
                            }
                            else
                            {
                                Logger.Info("SP35 CheckPrinterStatus failed.");
                            }
                        }
                    }
                }
                else
                {
                    Logger.Info("SP35 GetPrinterList failed.");
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception raised in GetSp35PrinterList.  Message is: {ex.Message}.");
            }
        }

        private void GetMagicardPrinterList()
        {
            try
            {
                Logger.Info("GetMagicardPrinterList start.");

                DataResponse<List<string>> printerListResponse = _magicardAdapter.GetPrinterList();

                if (printerListResponse?.IsSuccess ?? false)
                {
                    Logger.Info("MagicardService.GetPrinterList returned success.");

                    if (printerListResponse.Data == null)
                    {
                        Logger.Info("Magicard GetPrinterList returned no printers.");
                    }
                    else
                    {
                        foreach (string printer in printerListResponse.Data)
                        {
                            Logger.Info($"About to check printer status for printer {printer}.");

                            var printerStatusResponse = _magicardAdapter.CheckPrinterStatus(printer);

                            if (printerStatusResponse?.IsSuccess ?? false)
                            {
                                // Each working printer is registered twice, plain and with a "
                                // [Contactless]" suffix, so "P1" becomes "P1" and "P1
                                // [Contactless]". Both services share the same adapter and differ
                                // only in printer name.
                                string printerContactless = $"{printer} [Contactless]";

                                _connectedPrinters.Add(printer);
                                _connectedPrinters.Add(printerContactless);

                                PrinterService printerService = new MagicardService(_magicardAdapter, printer);
                                PrinterService printerServiceContactless = new MagicardService(_magicardAdapter, printerContactless);

                                _printerServices.Add(printerService);
                                _printerServices.Add(printerServiceContactless);
                            }
                            else
                            {
                                Logger.Info("Magicard CheckPrinterStatus failed.");
                            }
                        }
                    }
                }
                else
                {
                    Logger.Info("Magicard GetPrinterList failed.");
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception raised in GetMagicardPrinterList.  Message is: {ex.Message}.");
            }
        }
    }
}
