/*
 * Holds a fixed in-memory table of card print layouts and looks one up by name. Each entry gives
 * the card size, a photo box and two text boxes with font, weight and alignment, all stored as
 * strings. FindCardLayoutDetails walks the list in order and returns the first entry whose name
 * matches. When nothing matches, it logs an error and returns null, so callers must handle a null
 * result.
 */
using ExternalServices.Model.Device;
using NLog;
using System;
using System.Collections.Generic;

namespace ExternalServices.Model.Constants
{
	public static class CardLayoutLookup
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Every value, including coordinates and sizes, is a string, so any consumer has to parse
		/// it. The list holds three entries as initialised, and since it is a public mutable List,
		/// other code could still change it at runtime.
		/// </summary>
		public static readonly List<CardLayoutDetails> entries = new List<CardLayoutDetails>()
		{
			new CardLayoutDetails()
			{
				CardLayoutName = "CAREID",
				CardSizeXParam = "950",
				CardSizeYParam = "600",				
				ImageXCoOrdinate = "681",
				ImageYCoOrdinate = "169",
				ImageWidth = "252",
				ImageHeight = "310",
				String1StartXCoOrdinate = "400",
				String1StartYCoOrdinate = "488",
				String1EndXCoOrdinate = "938",
				String1EndYCoOrdinate = "573",
				String1FontSize = "50",
				String1FontWeight = "Bold",
				String1FontFamily = "Arial",
				String1TextAlignment = "Right",
				String2StartXCoOrdinate = "400",
				String2StartYCoOrdinate = "540",
				String2EndXCoOrdinate = "938",
				String2EndYCoOrdinate = "623",
				String2FontSize = "55",
				String2FontWeight = "Bold",
				String2FontFamily = "Arial",
				String2TextAlignment = "Right",

			},

			new CardLayoutDetails()
			{
				CardLayoutName = "NHSCARERECORDS",
				CardSizeXParam = "950",
				CardSizeYParam = "600",
				ImageXCoOrdinate = "690",
				ImageYCoOrdinate = "138",
				ImageWidth = "270",
				ImageHeight = "330",
				String1StartXCoOrdinate = "400",
				String1StartYCoOrdinate = "478",
				String1EndXCoOrdinate = "962",
				String1EndYCoOrdinate = "550",
				String1FontSize = "50",
				String1FontWeight = "Bold",
				String1FontFamily = "Arial",
				String1TextAlignment = "Right",
				String2StartXCoOrdinate = "400",
				String2StartYCoOrdinate = "530",
				String2EndXCoOrdinate = "962",
				String2EndYCoOrdinate = "600",
				String2FontSize = "55",
				String2FontWeight = "Bold",
				String2FontFamily = "Arial",
				String2TextAlignment = "Right"
			},

			new CardLayoutDetails()
			{
				CardLayoutName = "GARRADEX",
				CardSizeXParam = "950",
				CardSizeYParam = "600",
				ImageXCoOrdinate = "690",
				ImageYCoOrdinate = "188",
				ImageWidth = "270",
				ImageHeight = "330",
				String1StartXCoOrdinate = "95",
				String1StartYCoOrdinate = "370",
				String1EndXCoOrdinate = "962",
				String1EndYCoOrdinate = "550",
				String1FontSize = "45",
				String1FontWeight = "Bold",
				String1FontFamily = "Arial",
				String1TextAlignment = "Left",
				String2StartXCoOrdinate = "410",
				String2StartYCoOrdinate = "550",
				String2EndXCoOrdinate = "962",
				String2EndYCoOrdinate = "600",
				String2FontSize = "55",
				String2FontWeight = "Bold",
				String2FontFamily = "Arial",
				String2TextAlignment = "Right"
			},
		};

		public static CardLayoutDetails FindCardLayoutDetails(string cardLayoutName)
		{
			CardLayoutDetails cardLayoutDetails = null;

			// Enumerating a List that is modified during the loop throws
			// InvalidOperationException. That exception is logged here rather than passed to the
			// caller, and the method then returns null.
			try
			{
				foreach (CardLayoutDetails entry in entries)
				{
					// String == is an ordinal, case-sensitive comparison, so "careid" does not
					// match "CAREID". A null name matches none of the initialised entries.
					if (cardLayoutName == entry.CardLayoutName)
					{
						cardLayoutDetails = entry;
						// Stopping at the first hit means that if duplicate names are ever added,
						// the earliest entry wins.
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception Occurred - " + ex.Message);
			}

			// This check covers both the no-match path and the exception path, so an exception
			// produces two error log lines.
			if (cardLayoutDetails == null)
			{
				Logger.Error("Failed to find card layout details look up entry.");
			}

			return cardLayoutDetails;
		}
	}
}
