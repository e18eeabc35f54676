using System.Collections.Generic;
using ExternalServices.Model.Device;

namespace ExternalServices.Adapters.WinSCard
{
    /// <summary>
    /// Returns a plain list rather than a response, so no failure status comes with it.
    /// </summary>
    public interface IWinscardAdapter
    {
        /// <summary>
        /// This method returns a list of card readers with its attributes
        /// </summary>
        List<CardReader> GetCardReaders();
    }
}
