/*
 * The recorder's global state and helpers, as far as DataStore and its dialogs use them: where the
 * data is stored and in which mode, the batches and the status tag, the list of open dialogs and
 * the page that they pause, and the file helpers that dumping and clearing call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DataStore
{
	public class CInstrument
	{
		public int m_DataTransfer = 0;	//0: a dump clears what it copied, else it only copies
	}

	public class CBatch
	{
		public int m_Status = 0;		//1: the batch is running
	}

	public class CTag
	{
		public double ValueDouble = 0;
	}

	public class GlobalFunctions
	{
		public static string DataStorePath = "DataStore";	//storage root
		public static int Batch_Flg = 0;					//0: data-log mode, above 0: batch mode
		public static bool IsPR20 = false;
		public static bool IsClearing = false;
		public static bool PauseIdleCtrl = false;
		public static bool LCDSaverPaused = false;
		public static CInstrument Instrument = new CInstrument();
		public static CBatch[] Batches = new CBatch[DataStore.BatchPath.Length];
		public static CTag[] Tags = new CTag[7];			//Tags[6]: the recorder's status
		public static List<string> BatchListForDump = new List<string>();

		public static List<Form> Dlgs = new List<Form>();	//open dialogs, newest last
		public static int PausePageCount = 0;				//the page is paused while above 0

		static GlobalFunctions()
		{
			for (int i = 0; i < Batches.Length; i++) Batches[i] = new CBatch();
			for (int i = 0; i < Tags.Length; i++) Tags[i] = new CTag();
		}

		//Dialogs and page ==============================================================
		public static void CenterWindow(Form Dlg)
		{
			Rectangle Area = Screen.PrimaryScreen.WorkingArea;
			Dlg.StartPosition = FormStartPosition.Manual;
			Dlg.Location = new Point(Area.Left + (Area.Width - Dlg.Width) / 2, Area.Top + (Area.Height - Dlg.Height) / 2);
		}

		public static void SetOwner(Form Dlg)
		{
			//The newest open dialog owns the next one
			if (Dlgs.Count > 0 && Dlgs[Dlgs.Count - 1] != Dlg) Dlg.Owner = Dlgs[Dlgs.Count - 1];
		}

		public static void AddDlg(Form Dlg)
		{
			if (!Dlgs.Contains(Dlg)) Dlgs.Add(Dlg);
		}

		public static void RemoveDlg(Form Dlg)
		{
			Dlgs.Remove(Dlg);
		}

		public static void PausePage(bool Pause)
		{
			if (Pause) PausePageCount++;
			else if (PausePageCount > 0) PausePageCount--;
		}

		public static void PauseLCDSaver()
		{
			LCDSaverPaused = true;
		}

		public static void ResumeLCDSaver()
		{
			LCDSaverPaused = false;
		}

		public static void ReleaseAllBtns()
		{
			//No button of an open form keeps the mouse that a closed dialog cut off
			foreach (Form Frm in Application.OpenForms)
				foreach (Control Ctrl in Frm.Controls)
					if (Ctrl is ButtonBase) Ctrl.Capture = false;
		}

		public static DialogResult ShowMsg(string Msg, string Caption, MessageBoxButtons Buttons)
		{
			using (MyMsgDlg Dlg = new MyMsgDlg(Msg, Caption, Buttons))
				return Dlg.ShowDialog();
		}

		//Files =========================================================================
		public static bool IsDriveWritable(string Path)
		{
			string FileName = Path + "\\~Writable.tmp";
			try
			{
				File.WriteAllText(FileName, "");
				File.Delete(FileName);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool CreateDir_ForDump(string Path)
		{
			try
			{
				Directory.CreateDirectory(Path);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static string GetParentPath(string Folder, string Path)
		{
			//Path up to and with Folder, "" where Path doesn't go through it
			int i = Path.LastIndexOf(Folder + "\\");
			return i < 0 ? "" : Path.Substring(0, i + Folder.Length);
		}

		public static void GetSortedBatches(string Path, List<string> List, string Pattern, int MaxCount)
		{
			//Batch archives (folders holding Batch.bin) under Path, oldest first; MaxCount 0: all
			List.Clear();
			if (!Directory.Exists(Path)) return;
			List<DirectoryInfo> Dirs = new List<DirectoryInfo>();
			foreach (DirectoryInfo Dir in new DirectoryInfo(Path).GetDirectories(Pattern == null ? "*" : Pattern))
				if (File.Exists(Dir.FullName + "\\Batch.bin")) Dirs.Add(Dir);
			Dirs.Sort(delegate(DirectoryInfo a, DirectoryInfo b) { return a.CreationTime.CompareTo(b.CreationTime); });
			foreach (DirectoryInfo Dir in Dirs)
				if (MaxCount == 0 || List.Count < MaxCount) List.Add(Dir.Name);
		}

		public static void SaveStrings_Native(List<string> List, string FileName)
		{
			File.WriteAllLines(FileName, List.ToArray());
		}

		public static void SaveBatchCfg(string Folder, CBatch Batch)
		{
			using (BinaryWriter Writer = new BinaryWriter(File.Create(Folder + "\\Batch.bin")))
				Writer.Write(Batch.m_Status);
		}
	}
}
