/*
 * The texts that DataStore shows, by key. Only English is kept here; a key without a text comes
 * back as it is.
 */
using System;
using System.Collections.Generic;

namespace LanguageTool
{
	public class LangFuncs
	{
		static Dictionary<string, string> Texts = new Dictionary<string, string>()
		{
			{ "Data clearing", "Clearing data... " },
			{ "USBMsg", "The USB disk is not ready." },
			{ "SDMsg", "The SD card is not ready." },
			{ "Cancel", "Cancel" },
			{ "PreparingData", "Preparing data..." },
			{ "DataDumping", "Dumping data... " },
			{ "AutoDataDumping", "Auto dumping data... " },
			{ "AutoDataClearing", "Auto clearing data... " },
			{ "DumpTerminating", "Terminating the dump..." },
		};

		public static object GetString(string Key)
		{
			string Text;
			return Texts.TryGetValue(Key, out Text) ? Text : Key;
		}
	}
}
