// Stand-in for the vendor library HSWinSCard (the PC/SC reader list over winscard.dll).
// The readers are the folders readers/<reader name>/ of the simulated devices folder; a reader holds a card when
// it has a card.json (the format is written at the top of stubs/HSSmartCardAPI/AgnosticSmartCard.cs).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace HSWinSCard
{
    public enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E
    }

    public class SCardReaderAttribs
    {
        public string CardReaderName { get; set; }
    }

    public static class WinSCard
    {
        public static SCardFunctionReturnCodes GetListOfSupportedSmartCardReaders(ref Dictionary<string, SCardReaderAttribs> readers, bool withCardOnly)
        {
            readers = new Dictionary<string, SCardReaderAttribs>();
            string root = SimulatedDevices.ReadersFolder;
            if (Directory.Exists(root))
            {
                foreach (string dir in Directory.GetDirectories(root))
                {
                    if (withCardOnly && !File.Exists(Path.Combine(dir, SimulatedDevices.CardFile))) continue;
                    string name = Path.GetFileName(dir);
                    readers[name] = new SCardReaderAttribs { CardReaderName = name };
                }
            }
            return readers.Count == 0 ? SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE : SCardFunctionReturnCodes.SCARD_S_SUCCESS;
        }
    }

    /// <summary>Where the simulated devices live: the appSetting SimulatedDevicesFolder (relative to the program's
    /// folder), or Folder when a caller (a test) sets it.</summary>
    public static class SimulatedDevices
    {
        public const string CardFile = "card.json";
        private static string _folder;

        public static string Folder
        {
            get
            {
                if (_folder != null) return _folder;
                string setting = ConfigurationManager.AppSettings["SimulatedDevicesFolder"];
                if (string.IsNullOrEmpty(setting)) setting = "SimulatedDevices";
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting));
            }
            set { _folder = value; }
        }

        public static string ReadersFolder => Path.Combine(Folder, "readers");

        public static string PrintersFolder => Path.Combine(Folder, "printers");

        public static string ReaderFolder(string readerName) => Path.Combine(ReadersFolder, readerName);
    }
}
