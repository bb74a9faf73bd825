/*
 * Checks recording and reading back through DataStore and CPenData. This covers time ranges,
 * counts, extraction and decoding; the store thread; pausing; the encode and decode paths; pen
 * resets; and the summer-time conversions. Record writes Value + i on channel i, so with Value 1
 * channel 1 reads 2. The static StopThread, Tags[6] and summer-time fields are set before use and
 * put back afterwards.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DataStore.Tests
{
	public class RecordingTests : StoreTest
	{
		/// <summary>
		/// 08:00 on Day1, inside the Day1 folder.
		/// </summary>
		static readonly DateTime T0 = Day1.AddHours(8);

		[Fact]
		public void OpenMakesTheFoldersAndOnePenAChannel()
		{
			DataStore Store = Open();
			// Opening makes BatchDataLog\DataLog under the root and the extension folder. It makes
			// one pen for each PV entry, here 2.
			Assert.True(Directory.Exists(Path.Combine(Root, "BatchDataLog", "DataLog")));
			Assert.True(Directory.Exists(Path.Combine(Root, "Ext")));
			Assert.Equal(2, Store.m_Pens.Length);
			Assert.False(Store.IsPause());
		}

		[Fact]
		public void RecordedSamplesReadBackWithTheirTimes()
		{
			DataStore Store = Open();
			Record(Store, 1, T0, T0.AddSeconds(1), T0.AddSeconds(2));
			CPenData Pen = Store.m_Pens[1];

			DateTime ST = new DateTime(), ET = new DateTime();
			Pen.GetTimeRange(ref ST, ref ET);
			Assert.Equal(T0, ST);
			Assert.Equal(T0.AddSeconds(2), ET);
			Assert.Equal(T0, Pen.GetStartTime());
			Assert.Equal(T0.AddSeconds(2), Pen.GetEndTime());
			// The window from 1 s to 5 s after T0 holds the samples at 1 s and 2 s.
			Assert.Equal(2, Pen.GetCountOfRawData(T0.AddSeconds(1), T0.AddSeconds(5)));

			// A time buffer longer than Range takes the Range times that were extracted
			double[] Data = new double[5];
			DateTime[] Times = new DateTime[5];
			// The return value is the time of the last sample extracted.
			Assert.Equal(T0.AddSeconds(2), Pen.ExtractRawData(T0, Data, Times, 3));
			Assert.Equal(new double[] { 2, 2, 2 }, new[] { Data[0], Data[1], Data[2] });
			Assert.Equal(new[] { T0, T0.AddSeconds(1), T0.AddSeconds(2) }, new[] { Times[0], Times[1], Times[2] });

			double[] Buf = new double[4];
			// With a 1-second step the fourth slot, at T0 + 3 s, has no sample and reads NaN.
			Pen.Decode(T0, Buf, 4, TimeSpan.FromSeconds(1).Ticks, false);
			Assert.Equal(new double[] { 2, 2, 2, double.NaN }, Buf);

			Assert.Equal(T0, Store.GetStartTime());
			Assert.Equal(T0.AddSeconds(2), Store.GetEndTime());
			Assert.Equal(T0.AddSeconds(2), Store.GetEndTime(Store.m_Pens));
			Assert.False(Store.IsTimeConflict());
			Record(Store, 1, DateTime.Now.AddDays(1));
			// A sample stored a day after the clock makes IsTimeConflict true.
			Assert.True(Store.IsTimeConflict());
		}

		[Fact]
		public void StoreThreadStoresWhatIsEncoded()
		{
			DataStore Store = Open();
			GlobalFunctions.Tags[6].ValueDouble = 3;	//Idle_StoreData
			// StopThread is static, so it is cleared before Start.
			DataStore.StopThread = false;
			Store.SetStorePriority(ThreadPriority.Normal);
			Store.Start();
			for (int i = 0; i < 3; i++) Store.Hmi_Encode();
			// The wait gives the store thread time to store all three samples before Stop.
			Thread.Sleep(1200);
			Store.Stop();
			GlobalFunctions.Tags[6].ValueDouble = 0;
			Assert.Equal(3, Count(Store.m_Pens[0]));
			Assert.Equal(3, Count(Store.m_Pens[1]));
		}

		[Fact]
		public void FixingGivesTheLastTimeStored()
		{
			DataStore Store = Open();
			Store.Encode(T0);
			Store.Encode(T0.AddSeconds(1));
			// FixPageData returns the last stored time, and DummyPenStoreData gives the same until
			// SetTime moves it.
			Assert.Equal(T0.AddSeconds(1), Store.FixPageData(Store.m_Pens));
			Assert.Equal(2, Count(Store.m_Pens[0]));
			Assert.Equal(T0.AddSeconds(1), Store.DummyPenStoreData(false));

			Store.SetTime(T0.AddSeconds(5));
			Assert.Equal(T0.AddSeconds(5), Store.DummyPenStoreData(false));
			Store.Encode(T0.AddSeconds(6));
			// The CSV end time includes a sample that has only been encoded.
			Assert.Equal(T0.AddSeconds(6), Store.GetEndTimeForCSV());
		}

		[Fact]
		public void PausedStoreEncodesNothing()
		{
			DataStore Store = Open();
			Store.Pause();
			// This sample falls during the pause and is not counted.
			Record(Store, 1, T0);
			Store.Resume();
			Record(Store, 1, T0.AddSeconds(1));
			Assert.Equal(1, Count(Store.m_Pens[0]));

			// A user's pause outlasts Resume, not UserResume
			Store.UserPause();
			Store.Resume();
			Assert.True(Store.IsPause());
			Record(Store, 1, T0.AddSeconds(2));
			Store.UserResume();
			Assert.False(Store.IsPause());
			Record(Store, 1, T0.AddSeconds(3));
			Assert.Equal(2, Count(Store.m_Pens[0]));

			DataStore Empty = new DataStore(Root, Root + "\\Ext", 0, new double[0], true, true);
			// A store with no channels starts paused, and UserResume does not unpause it.
			Assert.True(Empty.IsPause());
			Empty.UserResume();
			Assert.True(Empty.IsPause());
			// Its store thread runs with no pen to store
			DataStore.StopThread = false;
			Empty.Start();
			Thread.Sleep(400);
			Empty.Stop();
		}

		[Fact]
		public void DecodePathAndEncodePathSwitchReadingAndRecording()
		{
			DataStore Store = Open();
			string First = Store.m_DataPath, Second = Root + "\\Second";
			Directory.CreateDirectory(Second);
			Record(Store, 1, T0);
			Store.ChangeEncodePath(Second);
			// Switching the encode path also switches reading, so the next two samples read back
			// without the one at T0.
			Assert.Equal(Second, Store.m_DecodePath);
			Record(Store, 1, T0.AddSeconds(1), T0.AddSeconds(2));
			Assert.Equal(2, Count(Store.m_Pens[0]));
			Assert.True(Directory.Exists(Path.Combine(Root, "Second", "20260301")));

			Store.ChangeDecodePath(First);
			// Reading from First again shows only the T0 sample.
			Assert.Equal(1, Count(Store.m_Pens[0]));
			Assert.Equal(T0, Store.GetEndTime());
		}

		[Fact]
		public void ResetKeepsSpeedAndTrigger()
		{
			CPenData Pen = Open().m_Pens[0];
			// Speed takes the fifth argument, Trigger the third and m_FastMode the sixth.
			Pen.Reset(0, 4, 5, 0, 7, 1, 0, 2);
			Assert.Equal(7, Pen.Speed);
			Assert.Equal(5, Pen.Trigger);
			Assert.Equal(1, Pen.m_FastMode);
		}

		[Fact]
		public void SummerTimeShiftsInsideItsPeriodOnly()
		{
			Assert.Equal(T0, DataStore.UnixTimeToDateTime(DataStore.DateTimeToUnixTime(T0)));
			// With summer time off, NTtoDST leaves the time unchanged.
			Assert.Equal(T0, DataStore.NTtoDST(T0.Ticks));

			DateTime ST = new DateTime(2026, 3, 29), ET = new DateTime(2026, 10, 25);
			DataStore.SMT_Flg = true;
			DataStore.SMT_ST = ST.Ticks;
			DataStore.SMT_ET = ET.Ticks;
			// The window runs from 29 March to 25 October with a one-hour offset in ticks.
			DataStore.SummerTimeOffset = (ulong)TimeSpan.FromHours(1).Ticks;
			try
			{
				DateTime Summer = new DateTime(2026, 7, 1);
				Assert.Equal(Summer.AddHours(1), DataStore.NTtoDST(Summer.Ticks));
				Assert.Equal(DataStore.DateTimeToUnixTime(Summer.AddHours(1)), DataStore.NTtoDST(DataStore.DateTimeToUnixTime(Summer)));
				Assert.Equal(Summer.AddHours(-1), DataStore.DSTtoNT(Summer));
				// One tick before the start is not shifted.
				Assert.Equal(ST.AddTicks(-1), DataStore.NTtoDST(ST.AddTicks(-1).Ticks));
				// An hour before ET is left unshifted by both conversions.
				Assert.Equal(ET.AddHours(-1), DataStore.NTtoDST(ET.AddHours(-1).Ticks));
				Assert.Equal(ET.AddHours(-1), DataStore.DSTtoNT(ET.AddHours(-1)));

				// The _DST variants subtract the hour, both from a DateTime and from a Unix time.
				Assert.Equal(DataStore.DateTimeToUnixTime(Summer.AddHours(-1)), DataStore.DateTimeToUnixTime_DST(Summer));
				Assert.Equal(DataStore.DateTimeToUnixTime(Summer.AddHours(-1)), DataStore.UnixTime_DST(DataStore.DateTimeToUnixTime(Summer)));
			}
			finally
			{
				// SMT_ST and SMT_ET stay set, but with the flag off they take no effect.
				DataStore.SMT_Flg = false;
				DataStore.SummerTimeOffset = 0;
			}
		}
	}
}
