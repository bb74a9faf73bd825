/*
 * Exercises clearing, trimming, dumping and SD-card removal. Most tests run on the three-day store
 * from OpenThreeDays, where each of Day1, Day2 and Day3 holds samples at 01:00 and 02:00. Day
 * folders are named yyyyMMdd, one Tag file per channel. Dumped days land under
 * Dest\DataStore\BatchDataLog\DataLog. m_DataTransfer picks whether a dump also clears what it
 * copied. Static globals changed here are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DataStore.Tests
{
	public class DumpClearTests : StoreTest
	{
		/// <summary>
		/// Dest lies under Root; some tests create it and others leave it missing on purpose.
		/// </summary>
		string Dest { get { return Path.Combine(Root, "Usb"); } }
		string DumpedDays { get { return Path.Combine(Dest, "DataStore", "BatchDataLog", "DataLog"); } }

		[Fact]
		public void ClearPeriodClearsTheOldestDaysOrAll()
		{
			DataStore Store = OpenThreeDays();
			List<int> Cleared = new List<int>();
			Store.OnClearData += c => Cleared.Add(c);

			// Clearing one day drops Day1 for every channel: the start becomes Day2 01:00, and
			// channel 0 keeps 4 of its 6 samples.
			Store.ClearPeriod(Store.m_DataPath, 1);
			Assert.Equal(Day2.AddHours(1), Store.GetStartTime());
			Assert.Equal(4, Count(Store.m_Pens[0]));
			Assert.False(Store.dlg.Visible);

			Store.ClearPeriod(Store.m_DataPath, 0);
			Assert.Equal(0, Count(Store.m_Pens[1]));
			// OnClearData reports the day count that was passed: 1 first, then 0 for all.
			Assert.Equal(new[] { 1, 0 }, Cleared);
			Assert.False(Store.IsPause());
			Assert.False(GlobalFunctions.IsClearing);
		}

		[Fact]
		public void ClearPeriodInBatchModeDeletesTheOldestBatchAndKeepsDataLog()
		{
			DataStore Store = Open();
			GlobalFunctions.Batch_Flg = 1;
			try
			{
				foreach (string Name in new[] { "B1", "B2" })
				{
					// The pause gives B1 and B2 distinct creation times, by which GetSortedBatches
					// orders them oldest first.
					Thread.Sleep(50);
					string Batch = Root + "\\BatchDataLog\\" + Name;
					Directory.CreateDirectory(Batch + "\\DataLog");
					// Batch.bin is what makes GetSortedBatches count a folder as a batch.
					GlobalFunctions.SaveBatchCfg(Batch, GlobalFunctions.Batches[0]);
				}
				Store.ClearPeriod(Store.m_DataPath, 1);
				// Only the oldest batch B1 goes, and the DataLog folder stays.
				Assert.Equal(new[] { "B2", "DataLog" }, DayFolders(Path.Combine(Root, "BatchDataLog")));
			}
			finally
			{
				GlobalFunctions.Batch_Flg = 0;
			}
		}

		[Fact]
		public void TrimDataDropsWhatWasStoredBefore()
		{
			DataStore Store = OpenThreeDays();
			DateTime Trimmed = new DateTime();
			Store.OnTrimData += t => Trimmed = t;
			// Day1 01:00, Day1 02:00 and Day2 01:00 lie before 01:30 on Day2, so 3 of the 6
			// samples go and Day2 02:00 becomes the start.
			Store.TrimData(Day2.AddMinutes(90));
			Assert.Equal(Day2.AddMinutes(90), Trimmed);
			Assert.Equal(Day2.AddHours(2), Store.m_Pens[0].GetStartTime());
			Assert.Equal(3, Count(Store.m_Pens[1]));
		}

		[Fact]
		public void ClearsBufferFileAndMoveFolder()
		{
			DataStore Store = OpenThreeDays();
			Store.Encode(Day3.AddHours(3));
			// The Day3 03:00 sample is dropped before it is stored, so the end stays at Day3
			// 02:00.
			Store.ClearTempBlockData();
			Store.FixAllPenData(true);
			Assert.Equal(Day3.AddHours(2), Store.GetEndTime());

			// Tag001 is channel 1's file, so channel 1 loses Day3's two samples.
			Store.ClearFileData(Store.m_DataPath + "\\20260303\\Tag001.dat");
			Assert.Equal(4, Count(Store.m_Pens[1]));

			Directory.CreateDirectory(Path.Combine(Root, "MoveDataLog", "DataLog"));
			Store.DeleteMoveFolder();
			Assert.False(Directory.Exists(Path.Combine(Root, "MoveDataLog")));
		}

		[Theory]
		[InlineData(1)]	//copy
		[InlineData(0)]	//move
		public void DumpByHandTakesTheOldestDays(int DataTransfer)
		{
			DataStore Store = OpenThreeDays();
			GlobalFunctions.Instrument.m_DataTransfer = DataTransfer;
			Directory.CreateDirectory(Dest);
			DateTime DumpedTo = new DateTime();
			bool Cleared = false;
			Store.OnDumpData += (batch, path, et, clear, auto) => { DumpedTo = et; Cleared = clear; };

			// Two days are dumped, each with one file per channel. OnDumpData ends one millisecond
			// before Day3, and reports a clear only in move mode.
			Assert.True(Store.DumpData(Dest, 2, false));
			Assert.Equal(new[] { "20260301", "20260302" }, DayFolders(DumpedDays));
			Assert.Equal(2, Directory.GetFiles(Path.Combine(DumpedDays, "20260302")).Length);
			Assert.Equal(Day3.AddMilliseconds(-1), DumpedTo);
			Assert.Equal(DataTransfer == 0, Cleared);
			Assert.False(Directory.Exists(Path.Combine(Root, "MoveDataLog")));
			Assert.Equal(0, GlobalFunctions.PausePageCount);

			// The days not cleared are linked back and read as before
			Assert.Equal(DataTransfer == 0 ? 2 : 6, Count(Store.m_Pens[1]));
			Assert.Equal(DataTransfer == 0 ? Day3.AddHours(1) : Day1.AddHours(1), Store.GetStartTime());
			Assert.Equal(Day3.AddHours(2), Store.GetEndTime());
		}

		[Fact]
		public void DumpToAMissingFolderShowsUsbMsgAndDumpsNothing()
		{
			DataStore Store = OpenThreeDays();
			// OK is pressed on the USB message. Nothing is created at Dest and all six samples
			// stay.
			List<string> Seen = AnswerMsg(DialogResult.OK);
			Store.DumpData(Dest, 0, false);
			Assert.Contains((string)LanguageTool.LangFuncs.GetString("USBMsg"), Seen);
			Assert.False(Directory.Exists(Dest));
			Assert.Equal(6, Count(Store.m_Pens[0]));
			Assert.Equal(0, GlobalFunctions.PausePageCount);
		}

		[Fact]
		public void CancelStopsTheDumpAndTheRestReadsBack()
		{
			DataStore Store = OpenThreeDays();
			Directory.CreateDirectory(Dest);
			string Dumping = (string)LanguageTool.LangFuncs.GetString("DataDumping");
			Label Text = Store.dlg.Controls.OfType<Label>().First();
			Text.TextChanged += delegate
			{
				// The click comes as soon as dumping starts. Only channel 0's Day1 file gets
				// copied and cleared, while channel 1 keeps all 6 samples.
				if (Text.Text.StartsWith(Dumping)) Store.dlg.Controls.OfType<Button>().First().PerformClick();
			};

			Assert.False(Store.DumpData(Dest, 0, false));
			Assert.Equal(new[] { "Tag000.dat" }, Directory.GetFiles(Path.Combine(DumpedDays, "20260301")).Select(Path.GetFileName));
			Assert.Equal(Day2.AddHours(1), Store.m_Pens[0].GetStartTime());
			Assert.Equal(6, Count(Store.m_Pens[1]));
			Assert.False(Directory.Exists(Path.Combine(Root, "MoveDataLog")));
		}

		[Fact]
		public void AutoDumpClearsTheFirstDayAndCopiesItWhereItCan()
		{
			DataStore Store = OpenThreeDays();
			// With Dest missing, the auto dump returns false but still clears Day1.
			Assert.False(Store.DumpData(Dest, 1, true));
			Assert.Equal(Day2.AddHours(1), Store.GetStartTime());

			Directory.CreateDirectory(Dest);
			// The second run copies and clears Day2, which has become the first day.
			Assert.True(Store.DumpData(Dest, 1, true));
			Assert.Equal(new[] { "20260302" }, DayFolders(DumpedDays));
			Assert.Equal(Day3.AddHours(1), Store.GetStartTime());
		}

		[Fact]
		public void BatchDumpCopiesTheArchiveWithItsBatchBin()
		{
			DataStore Store = Open();
			GlobalFunctions.Batch_Flg = 1;
			GlobalFunctions.Batches[0].m_Status = 1;
			GlobalFunctions.Instrument.m_DataTransfer = 1;
			DataStore.BatchPath[0] = Root + "\\BatchDataLog\\B1";
			try
			{
				// ReBuildBatchPath writes Batch.bin into the running batch's folder, and
				// ChangeEncodePath makes recording go to its DataLog.
				Store.ReBuildBatchPath();
				Assert.True(File.Exists(Path.Combine(Root, "BatchDataLog", "B1", "Batch.bin")));
				Store.ChangeEncodePath(DataStore.BatchPath[0] + "\\DataLog");
				Record(Store, 1, Day1.AddHours(1), Day2.AddHours(1));
				Directory.CreateDirectory(Dest);

				Assert.True(Store.DumpData(Dest, 0, false));
				string Archive = Path.Combine(Dest, "DataStore", "BatchDataLog", "B1");
				Assert.True(File.Exists(Path.Combine(Archive, "Batch.bin")));
				Assert.Equal(new[] { "20260301", "20260302" }, DayFolders(Path.Combine(Archive, "DataLog")));
				// Copy mode keeps both recorded samples.
				Assert.Equal(2, Count(Store.m_Pens[0]));
			}
			finally
			{
				GlobalFunctions.Batch_Flg = 0;
				GlobalFunctions.Batches[0].m_Status = 0;
				DataStore.BatchPath[0] = null;
			}
		}

		[Fact]
		public void DumpEndTimeAndRoom()
		{
			DataStore Store = OpenThreeDays();
			// The end time for two days is the Unix time of the last millisecond of Day2; zero
			// days gives 0.
			Assert.Equal((long)DataStore.DateTimeToUnixTime(Day3.AddMilliseconds(-1)), Store.GetDumpClearEndTime(2));
			Assert.Equal(0, Store.GetDumpClearEndTime(0));
			Assert.True(Store.CanDumpData());
			// One byte over 64 MiB in the root turns CanDumpData false.
			using (FileStream Big = File.Create(Path.Combine(Root, "Big.bin"))) Big.SetLength(64 * 1024 * 1024 + 1);
			Assert.False(Store.CanDumpData());
		}

		[Fact]
		public void RemovingTheSDCardStopsAndResumesStoring()
		{
			DataStore Store = Open();
			Store.Encode(Day1.AddHours(1));
			// Step 0 stores the encoded sample and pauses the page.
			Store.RemoveSD_Proc(0);
			Assert.Equal(1, Count(Store.m_Pens[0]));
			Assert.Equal(1, GlobalFunctions.PausePageCount);

			// Step 1 pauses the store, so the 02:00 sample is lost.
			Store.RemoveSD_Proc(1);
			Assert.True(Store.IsPause());
			Record(Store, 1, Day1.AddHours(2));

			// Step 2 resumes both, so only the 03:00 sample is added.
			Store.RemoveSD_Proc(2);
			Assert.False(Store.IsPause());
			Assert.Equal(0, GlobalFunctions.PausePageCount);
			Record(Store, 1, Day1.AddHours(3));
			Assert.Equal(2, Count(Store.m_Pens[0]));
		}
	}
}
