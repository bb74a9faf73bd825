using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStore.Tests
{
	// Each test gets a fresh storage root as GlobalFunctions.DataStorePath and the recorder's
	// global state as it is at start.
	public abstract class StoreTest : IDisposable
	{
		protected static readonly DateTime Day1 = new DateTime(2026, 3, 1), Day2 = Day1.AddDays(1), Day3 = Day1.AddDays(2);
		protected readonly string Root;
		protected readonly double[] PV = new double[2];

		protected StoreTest()
		{
			Root = Path.Combine(Path.GetTempPath(), "DataStoreTest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Root);
			GlobalFunctions.DataStorePath = Root;
			GlobalFunctions.Batch_Flg = 0;
			GlobalFunctions.Instrument.m_DataTransfer = 0;
			GlobalFunctions.Dlgs.Clear();
			GlobalFunctions.PausePageCount = 0;
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}

		protected DataStore Open()
		{
			DataStore Store = new DataStore(Root, Root + "\\Ext", PV.Length, PV, true, true);
			for (int i = 0; i < PV.Length; i++) Store.m_Pens[i].Init(i, 0, 4, 0, 0, 1, 0, 0, 2);
			return Store;
		}

		// Channel i records Value + i at each time; then all goes into storage
		protected void Record(DataStore Store, double Value, params DateTime[] Times)
		{
			foreach (DateTime Time in Times)
			{
				for (int i = 0; i < PV.Length; i++) PV[i] = Value + i;
				Store.Encode(Time);
			}
			Store.FixAllPenData(true);
		}

		// Two samples on each of Day1, Day2 and Day3
		protected DataStore OpenThreeDays()
		{
			DataStore Store = Open();
			Record(Store, 1, Day1.AddHours(1), Day1.AddHours(2), Day2.AddHours(1), Day2.AddHours(2), Day3.AddHours(1), Day3.AddHours(2));
			return Store;
		}

		protected static int Count(CPenData Pen)
		{
			return Pen.GetCountOfRawData(new DateTime(1601, 1, 1), DateTime.MaxValue);
		}

		protected static string[] DayFolders(string Path)
		{
			return Directory.GetDirectories(Path).Select(d => new DirectoryInfo(d).Name).OrderBy(n => n).ToArray();
		}

		// Presses the button with Result of the next MyMsgDlg, as a user would; gives back the
		// texts it showed
		protected static List<string> AnswerMsg(DialogResult Result)
		{
			List<string> Seen = new List<string>();
			Timer Tick = new Timer();
			Tick.Interval = 100;
			Tick.Tick += delegate
			{
				MyMsgDlg Dlg = GlobalFunctions.Dlgs.OfType<MyMsgDlg>().LastOrDefault();
				if (Dlg == null || !Dlg.Visible) return;
				Tick.Stop();
				foreach (Control Ctrl in Dlg.Controls) Seen.Add(Ctrl.Text);
				Dlg.ClickBtn(Dlg.Controls.OfType<Button>().First(b => b.DialogResult == Result));
			};
			Tick.Start();
			return Seen;
		}
	}
}
