/*
 * The host's part of recording: reads one line a 100 ms tick from standard input, one value a
 * channel separated by commas, records the lines through DataStore, prints what each channel
 * reads back and, given a dump folder, dumps the data there.
 * Usage: Example.exe DATA_FOLDER [DUMP_FOLDER] < samples.csv
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DataStore
{
	class Program
	{
		static void Main(string[] args)
		{
			List<double[]> Lines = new List<double[]>();
			string Line;
			while ((Line = Console.ReadLine()) != null)
			{
				if (Line.Trim().Length == 0) continue;
				Lines.Add(Array.ConvertAll(Line.Split(','), s => double.Parse(s, CultureInfo.InvariantCulture)));
			}
			int PenNum = Lines.Count > 0 ? Lines[0].Length : 0;
			double[] PV = new double[PenNum];

			GlobalFunctions.DataStorePath = args[0];
			DataStore Store = new DataStore(args[0], args[0] + "\\ExtDataLog", PenNum, PV, true, true);
			for (int i = 0; i < PenNum; i++)
				Store.m_Pens[i].Init(i, 0, 4, 0, 0, 1, 0, 0, 2);
			Store.Start();
			foreach (double[] Values in Lines)
			{
				Array.Copy(Values, PV, PenNum);
				Store.Hmi_Encode();
			}
			Store.FixPageData(Store.m_Pens);

			for (int i = 0; i < PenNum; i++)
			{
				DateTime ST = new DateTime(), ET = new DateTime();
				Store.m_Pens[i].GetTimeRange(ref ST, ref ET);
				int Count = Store.m_Pens[i].GetCountOfRawData(ST, ET);
				Console.WriteLine("channel {0}: {1:yyyy-MM-dd HH:mm:ss.fff} .. {2:HH:mm:ss.fff}, {3} samples", i, ST, ET, Count);
				double[] Data = new double[Count];
				DateTime[] Times = new DateTime[Count];
				Store.m_Pens[i].ExtractRawData(ST, Data, Times, Count);
				for (int k = 0; k < Count; k++)
					Console.WriteLine("  {0:HH:mm:ss.fff}  {1}", Times[k], Data[k].ToString(CultureInfo.InvariantCulture));
			}

			if (args.Length > 1)
			{
				Store.DumpData(args[1], 0, false);
				Console.WriteLine("dumped to {0}:", args[1]);
				foreach (string File in Directory.GetFiles(args[1], "*", SearchOption.AllDirectories))
					Console.WriteLine("  " + File.Substring(args[1].Length).TrimStart('/', '\\'));
			}
			Store.Stop();
		}
	}
}
