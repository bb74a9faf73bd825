/*
 * Wraps a native data-logging library that encodes sampled process values into per-pen log files,
 * choosing at run time between its standard and Windows CE builds through paired P/Invoke
 * declarations. The constructor initialises the native store with a caller-owned value buffer.
 * After that, timestamps are pushed into Encode, while a background Store thread walks the pens
 * one at a time under the m_Storing lock. Dumping to removable media first moves the live
 * BatchDataLog tree aside into MoveDataLog so recording can continue in fresh folders. It then
 * copies pen data out day by day and links whatever is left back into the live tree. Clearing
 * deletes whole days or batch folders. Pause flags, the daylight-saving window and 1601-based tick
 * conversions are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Security.AccessControl;
using LanguageTool;

namespace DataStore
{
    unsafe public partial class DataStore
    {
        ///////////////////////////////////////////////////////////////////////////////////// library function name

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_Init", CharSet = CharSet.Unicode)]
        extern static void _DataStore_Init([MarshalAs(UnmanagedType.LPWStr)]string Path, [MarshalAs(UnmanagedType.LPWStr)]string ExtPath, int Num, double[] PVBuf, bool Realtime, bool DailyFile);
        /// <summary>
        /// Every native entry point is declared twice, once for each library build, and each public
        /// wrapper below calls the _CE variant when IsCE is set, so a new entry point needs both
        /// declarations and a matching wrapper.
        /// </summary>
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_Init", CharSet = CharSet.Unicode)]
        extern static void _DataStore_Init_CE([MarshalAs(UnmanagedType.LPWStr)]string Path, [MarshalAs(UnmanagedType.LPWStr)]string ExtPath, int Num, double[] PVBuf, bool Realtime, bool DailyFile);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_CloseAllPens", CharSet = CharSet.Unicode)]
        extern static void _DataStore_CloseAllPens();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_CloseAllPens", CharSet = CharSet.Unicode)]
        extern static void _DataStore_CloseAllPens_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DeleteDataStore")]
        extern static void DeleteDataStore();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DeleteDataStore")]
        extern static void DeleteDataStore_CE();

        /// <summary>
        /// The int returned by the native encoder is kept in MaxPenBufLen by Encode, and the pause
        /// flag travels with every sample rather than being set separately.
        /// </summary>
        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_Encode")]
        extern static int _Encode(ulong curTime, double[] PVBuf, bool Pause);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_Encode")]
        extern static int _Encode_CE(ulong curTime, double[] PVBuf, bool Pause);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_SetTime")]
        extern static int _SetTime(ulong dwTime);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_SetTime")]
        extern static int _SetTime_CE(ulong dwTime);

        /// <summary>
        /// Times come back through the ref argument as 1601-based ticks; the managed wrapper
        /// converts them with UnixTimeToDateTime.
        /// </summary>
        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_DummyPen_StoreData")]
        extern static void _DummyPenStoreData(bool SwBuf, ref ulong dwTime);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_DummyPen_StoreData")]
        extern static void _DummyPenStoreData_CE(bool SwBuf, ref ulong dwTime);
        
        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_DummyPen_SwitchBuf")]
        extern static void _DummyPenSwitchBuf();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_DummyPen_SwitchBuf")]
        extern static void _DummyPenSwitchBuf_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_FreeBufCnt")]
        extern static int _FreeBufCnt();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_FreeBufCnt")]
        extern static int _FreeBufCnt_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_SwitchAllBuf")]
        extern static void _SwitchAllBuf();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_SwitchAllBuf")]
        extern static void _SwitchAllBuf_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_FixAllPen_NoSwitchBuf")]
        extern static void _FixAllPen_NoSwitchBuf(bool Terminate);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_FixAllPen_NoSwitchBuf")]
        extern static void _FixAllPen_NoSwitchBuf_CE(bool Terminate);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_FixAllPenData")]
        extern static void _FixAllPenData(bool NewBlock);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_FixAllPenData")]
        extern static void _FixAllPenData_CE(bool NewBlock);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_FixAllPenDataForDump")]
        extern static void _FixAllPenDataForDump();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_FixAllPenDataForDump")]
        extern static void _FixAllPenDataForDump_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_ChangeEncodePath", CharSet = CharSet.Unicode)]
        extern static void _ChangeEncodePath([MarshalAs(UnmanagedType.LPWStr)]string Path);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_ChangeEncodePath", CharSet = CharSet.Unicode)]
        extern static void _ChangeEncodePath_CE([MarshalAs(UnmanagedType.LPWStr)]string Path);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_ChangeDecodePath", CharSet = CharSet.Unicode)]
        extern static void _ChangeDecodePath([MarshalAs(UnmanagedType.LPWStr)]string Path);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_ChangeDecodePath", CharSet = CharSet.Unicode)]
        extern static void _ChangeDecodePath_CE([MarshalAs(UnmanagedType.LPWStr)]string Path);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_GetStartTime")]
        extern static void _GetStartTime(ref ulong dwTime);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_GetStartTime")]
        extern static void _GetStartTime_CE(ref ulong dwTime);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_GetEndTime")]
        extern static void _GetEndTime(ref ulong dwTime);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_GetEndTime")]
        extern static void _GetEndTime_CE(ref ulong dwTime);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_TrimData")]
        extern static void _TrimData(ulong dwST);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_TrimData")]
        extern static void _TrimData_CE(ulong dwST);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_ClearTempBlockData", CharSet = CharSet.Unicode)]
        extern static void _ClearTempBlockData();
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_ClearTempBlockData", CharSet = CharSet.Unicode)]
        extern static void _ClearTempBlockData_CE();

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_ClearPeriod", CharSet = CharSet.Unicode)]
        extern static void _ClearPeriod([MarshalAs(UnmanagedType.LPWStr)]string SrcDir, ulong dwST, ulong dwET);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_ClearPeriod", CharSet = CharSet.Unicode)]
        extern static void _ClearPeriod_CE([MarshalAs(UnmanagedType.LPWStr)]string SrcDir, ulong dwST, ulong dwET);

        [DllImport("DataStoreVC.dll", EntryPoint = "DataStore_DumpProc", CharSet = CharSet.Unicode)]
        extern static void _DumpProc(int Step, [MarshalAs(UnmanagedType.LPWStr)]string MovePath, bool Clear);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "DataStore_DumpProc", CharSet = CharSet.Unicode)]
        extern static void _DumpProc_CE(int Step, [MarshalAs(UnmanagedType.LPWStr)]string MovePath, bool Clear);

        [DllImport("DataStoreVC.dll", EntryPoint = "ClearFileData", CharSet = CharSet.Unicode)]
        extern static void _ClearFileData([MarshalAs(UnmanagedType.LPWStr)]string FileName);
        [DllImport("DataStoreVC_CE.dll", EntryPoint = "ClearFileData", CharSet = CharSet.Unicode)]
        extern static void _ClearFileData_CE([MarshalAs(UnmanagedType.LPWStr)]string FileName);

        ///////////////////////////////////////////////////////////////////////////////////// library function name

        public delegate void ClearDataDelegate(int Count);
        /// <summary>
        /// Raised once per processed folder after its pens were linked out; dtEndTime is the last
        /// moment covered and Clear tells listeners whether the source data was meant to be
        /// removed.
        /// </summary>
        public delegate void DumpDataDelegate(string Batch, string DestPath, DateTime dtEndTime, bool Clear, bool Auto);
        public delegate void TrimDataDelegate(DateTime dtTime);

        /// <summary>
        /// Folder paths of the batches, indexed like GlobalFunctions.Batches; ClearPeriod checks it
        /// to see whether a partial clear would delete a batch folder, and ReBuildBatchPath
        /// recreates the active ones.
        /// </summary>
        public static string[] BatchPath = new string[6];

        public const string DllFile_CE = "DataStoreVC_CE.dll";
        public const string DllFile = "DataStoreVC.dll";
        /// <summary>
        /// Set by the constructor from the OS platform and read by every wrapper to pick the
        /// library build; being static, the last constructed instance decides it for all.
        /// </summary>
        public static bool IsCE = false;
        
        /// <summary>
        /// One managed pen per channel; Store, DumpData and LinkBackProc index it from 0 to
        /// m_PenNum - 1, so the two fields must stay in step.
        /// </summary>
        public CPenData[] m_Pens = null;
        public int m_PenNum = 0;

        public string m_DataPath;
        public string m_ExtPath;
        public string m_DecodePath;
        /// <summary>
        /// The caller's value buffer, passed to the native library at init and again on each Encode
        /// call, so whatever the caller last wrote into it is what gets encoded.
        /// </summary>
        double[] m_RTV = null;

        /// <summary>
        /// Serialises native Encode calls, which can come from the Sample loop and from Hmi_Encode.
        /// </summary>
        public static object m_Encoding = new object();

        Thread SampleThread;
        Thread StoreThread;
        Thread DumpThread;
        Thread ClearThread;

        /// <summary>
        /// Last value returned by the native encoder, updated on every Encode.
        /// </summary>
        public int MaxPenBufLen = 0;

        public event ClearDataDelegate OnClearData;
        public event DumpDataDelegate OnDumpData;
        public event TrimDataDelegate OnTrimData;

        public static string UsbNotReadyMsg = "USBMsg";
        public static string PrepareDataMsg = "PreparingData";
        public static string DataDumpingMsg = "DataDumping";
        
        Button DlgBtn = null;
        /// <summary>
        /// Set by the Cancel button handler or by a failed manual write, and checked after each pen
        /// step so the day and folder loops of DumpData stop too.
        /// </summary>
        bool m_Break = false;
        /// <summary>
        /// Static, so setting it ends the Sample and Store loops of every instance at their next
        /// wake-up.
        /// </summary>
        public static bool StopThread = false;
        public MessageDlg dlg = new MessageDlg();

        /// <summary>
        /// Working paths filled in by PrepareForDump, LinkBackProc and DumpData; m_DumpPath is the
        /// destination folder of the pen currently being dumped.
        /// </summary>
        string SrcPath = "", MovePath = "", m_DumpPath = "";

        /// <summary>
        /// Synthetic clock for Hmi_Encode; zero ticks means it has not been started yet.
        /// </summary>
        DateTime dtTime = new DateTime(0);
        /// <summary>
        /// m_Pause is the flag actually sent to the encoder, while m_UserPause remembers an
        /// explicit user pause so that Resume after an internal pause does not override it.
        /// </summary>
        public bool m_Pause = false;
        bool m_UserPause = false;

        /// <summary>
        /// Held around every operation that touches pen buffers or the folder tree, such as the
        /// Store loop, dump preparation, link-back, batch clearing and page fixing, so that they
        /// never interleave.
        /// </summary>
        public static object m_Storing = new object();
        /// <summary>
        /// Raised during removable-card handling so the Store loop skips its work without taking
        /// the lock.
        /// </summary>
        bool StopStore = false;

        /// <summary>
        /// Daylight-saving window in ticks, used by NTtoDST and DSTtoNT only when SMT_Flg is set;
        /// SummerTimeOffset is subtracted by the _DST conversions before times reach the native
        /// side.
        /// </summary>
        public static DateTime dtSMT_ST = new DateTime();
        public static DateTime dtSMT_ET = new DateTime();
        public static long SMT_ST = 0;
        public static long SMT_ET = 0;
        public static bool SMT_Flg = false;
        public static ulong SummerTimeOffset = 0;

        public DataStore(string DataPath, string ExtPath, int Num, double[] PVBuf, bool Realtime, bool DailyFile)
        {
            // The native store always writes under DataPath\BatchDataLog\DataLog, and reading
            // starts from the same place until ChangeDecodePath moves it.
            DataPath += "\\BatchDataLog\\DataLog";
            m_DataPath = DataPath;
            m_DecodePath = m_DataPath;
            m_ExtPath = ExtPath;
            // Platform detection has to happen before the native init call below, because it picks
            // which library that call goes to.
            IsCE = Environment.OSVersion.Platform == PlatformID.WinCE;
            if (!Directory.Exists(DataPath)) Directory.CreateDirectory(DataPath);
            if (!Directory.Exists(ExtPath))
            {
                if (IsCE)
                {

                }
                else
                    Directory.CreateDirectory(ExtPath);
            }
            m_RTV = PVBuf;
            // The native store is initialised before the managed pens are created, using the same
            // pen count.
            if (IsCE)
                _DataStore_Init_CE(DataPath, ExtPath, Num, m_RTV, Realtime, DailyFile);
            else
                _DataStore_Init(DataPath, ExtPath, Num, m_RTV, Realtime, DailyFile);
            m_PenNum = Num;
            m_Pens = new CPenData[Num];
            for (int i = 0; i < Num; i++) m_Pens[i] = new CPenData();

            // The two loops get different priorities: sampling runs at Highest, and storing runs
            // at a lower one that depends on GlobalFunctions.IsPR20.
            SampleThread = new Thread(new ThreadStart(Sample));
            SampleThread.Priority = ThreadPriority.Highest;
            StoreThread = new Thread(new ThreadStart(Store));
            if (GlobalFunctions.IsPR20)
                StoreThread.Priority = ThreadPriority.Lowest;
            else
                StoreThread.Priority = ThreadPriority.BelowNormal;
            // With no pens, both pause flags start set, and the pen-count guards in Pause, Resume,
            // UserPause and UserResume keep that state from changing.
            if (m_PenNum == 0)
            {
                m_Pause = true;
                m_UserPause = true;
            }
        }

        public void CloseAllPens()
        {
            if (IsCE)
                _DataStore_CloseAllPens_CE();
            else
                _DataStore_CloseAllPens();
        }

        /// <summary>
        /// True when the newest stored sample lies after the current system clock, as happens when
        /// the clock has been set back.
        /// </summary>
        public bool IsTimeConflict()
        {
            if (GetEndTime().Ticks > DateTime.Now.Ticks)
                return true;
            return false;
        }

        ~DataStore()
        {
            if (IsCE)
                DeleteDataStore_CE();
        }

        /// <summary>
        /// Only raises the static flag; running loops finish their current pass and exit after
        /// their next sleep.
        /// </summary>
        public void Stop()
        {
            StopThread = true;
        }

        public void Encode(DateTime dtTime)
        {
            // The timestamp goes through DateTimeToUnixTime_DST, so the summer-time offset is
            // removed before encoding.
            lock (m_Encoding)
            {
                if (IsCE)
                    MaxPenBufLen = _Encode_CE(DateTimeToUnixTime_DST(dtTime), m_RTV, m_Pause);
                else
                    MaxPenBufLen = _Encode(DateTimeToUnixTime_DST(dtTime), m_RTV, m_Pause);
            }
        }

        public void SetTime(DateTime dtTime)
        {
            if (IsCE)
                _SetTime_CE(DateTimeToUnixTime_DST(dtTime));
            else
                _SetTime(DateTimeToUnixTime_DST(dtTime));
        }

        /// <summary>
        /// The native call fills dwTime with the time of the data it stored, which is returned as a
        /// DateTime.
        /// </summary>
        public DateTime DummyPenStoreData(bool SwBuf)
        {
            ulong dwTime = 0;
            if (IsCE)
                _DummyPenStoreData_CE(SwBuf, ref dwTime);
            else
                _DummyPenStoreData(SwBuf, ref dwTime);
            
            return UnixTimeToDateTime(dwTime);
        }

        public void DummyPenSwitchBuf()
        {
            if (IsCE)
                _DummyPenSwitchBuf_CE();
            else
                _DummyPenSwitchBuf();
        }

        /// <summary>
        /// Returns whatever count the native library reports, without interpreting it.
        /// </summary>
        public int FreeBufCnt()
        {
            if (IsCE)
                return _FreeBufCnt_CE();
            else
                return _FreeBufCnt();
        }

        public void SwitchAllBuf()
        {
            if (IsCE)
                _SwitchAllBuf_CE();
            else
                _SwitchAllBuf();
        }

        public void FixAllPen_NoSwitchBuf(bool Terminate)
        {
            if (IsCE)
                _FixAllPen_NoSwitchBuf_CE(Terminate);
            else
                _FixAllPen_NoSwitchBuf(Terminate);
        }

        public void FixAllPenData(bool NewBlock)
        {
            if (IsCE)
                _FixAllPenData_CE(NewBlock);
            else
                _FixAllPenData(NewBlock);
        }

        public void FixAllPenDataForDump()
        {
            if (IsCE)
                _FixAllPenDataForDump_CE();
            else
                _FixAllPenDataForDump();
        }

        public void ChangeEncodePath(string Path)
        {//Change DataLog Path, Encode / Decode Together
            // The encode path change also moves the decode path, whereas ChangeDecodePath alone
            // leaves writing where it was.
            m_DataPath = Path;
            m_DecodePath = m_DataPath;
            if (IsCE)
                _ChangeEncodePath_CE(Path);
            else
                _ChangeEncodePath(Path);
        }

        public void ChangeDecodePath(string Path)
        {
            m_DecodePath = Path;
            if (IsCE)
                _ChangeDecodePath_CE(Path);
            else
                _ChangeDecodePath(Path);
        }

        /// <summary>
        /// Reads from the current decode path, so GetDumpClearEndTime points that path at the live
        /// data before calling this.
        /// </summary>
        public DateTime GetStartTime()
        {
            ulong dwTime = 0;
            if (IsCE)
                _GetStartTime_CE(ref dwTime);
            else
                _GetStartTime(ref dwTime);

            return UnixTimeToDateTime(dwTime);
        }

        public DateTime GetEndTime()
        {
            ulong dwTime = 0;
            if (IsCE)
                _GetEndTime_CE(ref dwTime);
            else
                _GetEndTime(ref dwTime);
            return UnixTimeToDateTime(dwTime);
        }

        /// <summary>
        /// Takes the latest end time among the given pens, starting from tick 0; an empty array
        /// therefore yields DateTime(0).
        /// </summary>
        public DateTime GetEndTime(CPenData[] Pens)
        {
            DateTime dt = new DateTime(0);
            for (int i = 0; i < Pens.Length; i++)
            {
                DateTime ret = Pens[i].GetEndTime();
                if (dt.Ticks < ret.Ticks) dt = ret;
            }
            return dt;
        }

        /// <summary>
        /// Under the storing lock, all buffers are switched and pen data fixed without another
        /// switch, so the reported end time includes samples that were still in memory.
        /// </summary>
        public DateTime GetEndTimeForCSV()
        {
            lock (m_Storing)
            {
                SwitchAllBuf();
                FixAllPen_NoSwitchBuf(false);
                return GetEndTime();
            }
        }

        public void TrimData(DateTime dtST)
        {
            // The native trim runs first, and listeners are told afterwards with the same start
            // time.
            if (IsCE)
                _TrimData_CE(DateTimeToUnixTime_DST(dtST));
            else
                _TrimData(DateTimeToUnixTime_DST(dtST));
            if (OnTrimData != null) OnTrimData(dtST);
        }

        public void ClearTempBlockData()
        {
            if (IsCE)
                _ClearTempBlockData_CE();
            else
                _ClearTempBlockData();
        }

        /// <summary>
        /// Count of 0 means clear everything; in batch mode Count is a number of batch folders,
        /// oldest first, and otherwise a number of day folders from the oldest day.
        /// </summary>
        public void ClearPeriod(string SrcPath, int Count)
        {
            GlobalFunctions.IsClearing = true;       //暫時不允許 ScreenSaver Show
            bool bClearAll = (Count == 0);
            bool bNeedPause = false;  //Clear 所有資料夾 才做此判斷
            ulong dwST = 0, dwET = 0;
            // dtET starts equal to the store's start time and only moves when a partial day count
            // is resolved below.
            DateTime dtST = this.GetStartTime(), dtET = dtST;

            string BatchPath = GlobalFunctions.DataStorePath + "\\BatchDataLog";
            // Refreshes GlobalFunctions.BatchListForDump from the batch folders before they are
            // counted.
            GlobalFunctions.GetSortedBatches(BatchPath + "\\", GlobalFunctions.BatchListForDump, null, 0);
            // In batch mode this list is ordered oldest first by folder creation time, so the
            // first Count entries are the oldest archives.
            List<string> DataPath = GetDataFolders(BatchPath);

            //Batch:一律用資料夾數量
            //Data :轉換時間
            //計算清除 "時間 or 資料夾數量"
            if (GlobalFunctions.Batch_Flg > 0)
            {//Batch
                // Asking for at least as many folders as exist becomes a clear-all; otherwise a
                // pause is only needed if one of the first Count folders is listed in
                // DataStore.BatchPath.
                if (Count > 0 && Count >= DataPath.Count)
                    bClearAll = true;
                else
                {
                    List<string> BatchPathArr = new List<string>(DataStore.BatchPath);
                    for (int i = 0; i < Count; i++)
                    {
                        if (BatchPathArr.Contains(DataPath[i]))
                        {
                            bNeedPause = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Example: with day folders D0, D1, D2 and Count 2, dtET becomes D1 plus one day
                // minus one millisecond, the last moment of D1.
                DateTime[] Days = GetDays(SrcPath);
                if (Count > 0)
                {
                    if (Count >= Days.Length)
                        bClearAll = true;
                    else
                        dtET = Days[Count - 1].AddDays(1).Subtract(TimeSpan.FromMilliseconds(1));
                }
            }
            // Recording is paused for a clear-all, or when a batch still listed in
            // DataStore.BatchPath is among the folders to delete; a partial clear of days leaves
            // bNeedPause false, so encoding keeps running.
            bool bTmpPause = bClearAll ? true : bNeedPause;
            if (bTmpPause)
                Pause();

            string msg = (string)LanguageTool.LangFuncs.GetString("Data clearing");
            dlg.ShowDialog();
            dlg.ChangeText(msg);


            if (GlobalFunctions.Batch_Flg == 0)
            {
                // The start is truncated to midnight; on a clear-all, dwST and dwET stay 0 and
                // that pair is what the native clear receives.
                dtST = new DateTime(dtST.Year, dtST.Month, dtST.Day);
                if (!bClearAll)
                {
                    dwST = DateTimeToUnixTime(dtST);
                    dwET = DateTimeToUnixTime(dtET);
                }

                if (IsCE)
                    _ClearPeriod_CE(SrcPath, dwST, dwET);
                else
                    _ClearPeriod(SrcPath, dwST, dwET);
            }
            else
            {
                lock (m_Storing)
                {
                    // Pens are closed inside the storing lock before their folders are deleted, so
                    // the Store loop cannot touch them while the deletion runs.
                    CloseAllPens();   //外部無法關閉己建檔 Archive !!
                    // On a clear-all, Count is replaced by the number of folders, which is also
                    // the value later passed to OnClearData.
                    if (bClearAll)
                        Count = DataPath.Count;
                    int nPercent = 0;
                    for (int i = 0; i < Count; i++)
                    {
                        // Example: with Count 4 the dialog shows 25%, 50%, 75% and 100% as each
                        // folder is deleted.
                        nPercent = (int)(((double)(i + 1) / Count * 100));
                        dlg.ChangeText(msg + nPercent.ToString() + "%");
                        Directory.Delete(DataPath[i], true);
                    }

                    // Recreates the live DataLog folder and the folders of active batches, which
                    // the recursive deletes may have removed.
                    this.ReBuildBatchPath();
                }
            }

            dlg.HideDlg();
            // Any MoveDataLog tree left from an earlier dump is dropped as well, so cleared data
            // cannot be linked back later.
            DeleteMoveFolder();

            // Listeners receive the original Count for partial clears, 0 for a data-mode
            // clear-all, and the folder count for a batch clear-all.
            if (OnClearData != null) OnClearData(Count);
            Thread.Sleep(1000);
            if (bTmpPause)
                Resume();
            GlobalFunctions.IsClearing = false;       //恢復允許 ScreenSaver
        }

        /// <summary>
        /// The limit is 64 * 1024 * 1024 = 67,108,864 bytes, summed over every file under
        /// DataStorePath.
        /// </summary>
        public bool CanDumpData()
        {
            long SizeOfDataStore = DirSize(new DirectoryInfo(GlobalFunctions.DataStorePath));
            return SizeOfDataStore <= 64 * 1024 * 1024;
        }

        /// <summary>
        /// Adds file lengths at this level, then recurses into each subfolder, so the total covers
        /// the whole tree.
        /// </summary>
        long DirSize(DirectoryInfo directory)
        {
            long size = 0;
            FileInfo[] files = directory.GetFiles();
            foreach (FileInfo file in files)
                size += file.Length;
            DirectoryInfo[] subDirs = directory.GetDirectories();
            foreach (DirectoryInfo subDir in subDirs)
                size += DirSize(subDir);
            return size;
        }

        /// <summary>
        /// Expects the steps in order 0, 1, 2. Step 0 stops the Store loop and runs native dump
        /// step 0 under the lock. Step 1 pauses encoding. Step 2 switches buffers, unpauses, fixes
        /// pens with Terminate set and lets storing resume.
        /// </summary>
        public void RemoveSD_Proc(int Step)
        {
            switch (Step)
            {
                case 0:
                    GlobalFunctions.PausePage(true);
                    lock (m_Storing)
                    {
                        StopStore = true;
                        DumpProc(0, "", false);
                    }
                    break;
                case 1:
                    m_Pause = true;
                    break;
                case 2:
                    SwitchAllBuf();
                    m_Pause = false;
                    FixAllPen_NoSwitchBuf(true);
                    StopStore = false;
                    GlobalFunctions.PausePage(false);
                    break;
            }
        }

        /// <summary>
        /// In recipe mode, where Batch_Flg is 0, the only folder is DataPath\DataLog. In batch mode
        /// the list holds every other subfolder, ordered by creation time.
        /// </summary>
        List<string> GetDataFolders(string DataPath)
        {
            List<string> Paths = new List<string>();
            if (GlobalFunctions.Batch_Flg == 0)
            { //Recipe
                Paths.Add(DataPath + "\\DataLog");
            }
            else
            { //Batch
                Paths.AddRange(Directory.GetDirectories(DataPath));
                // Matching on the final name component rather than on a built path keeps the
                // DataLog folder excluded whatever separator the path uses.
                Paths.RemoveAll(p => Path.GetFileName(p) == "DataLog");  //Mono joins with '/'

                //Sorting
                if (Paths.Count > 1)
                {
                    string Tmp = "";
                    long item1 = 0, item2 = 0;
                    // Bubble sort on creation ticks, ascending; example: folders created at times
                    // 3, 1 and 2 end up in order 1, 2, 3 after the passes.
                    for (int i = 0; i < Paths.Count; i++)
                    {
                        for (int j = 0; j < Paths.Count; j++)
                        {
                            // Stops each inner pass at the last pair, so Paths[j + 1] is always in
                            // range.
                            if (!(j + 1 < Paths.Count)) break;
                            item1 = new DirectoryInfo(Paths[j]).CreationTime.Ticks;
                            item2 = new DirectoryInfo(Paths[j + 1]).CreationTime.Ticks;
                            if (item1 > item2)
                            {
                                Tmp = Paths[j];
                                Paths[j] = Paths[j + 1];
                                Paths[j + 1] = Tmp;
                            }
                        }
                    }
                }
            }
            return Paths;
        }

        /// <summary>
        /// Copies pen data to DestPath\DataStore\BatchDataLog, mirroring the local tree. Manual
        /// runs report false after a cancel or a failed write. Auto runs return b instead, whether
        /// the destination was still usable.
        /// </summary>
        public bool DumpData(string DestPath, int Count, bool Auto)
        {
            ulong ClearET = 0;
            if (Auto)
            {
                // ClearET ends up at the last tick of the day the stored data starts on.
                ClearET = (ulong)GetDumpClearEndTime(1, true);  //前2天 ~ yesterday
            }
            string OldDestPath = DestPath;
            DestPath += "\\DataStore";
            bool b = Directory.Exists(OldDestPath);

            // b records whether the destination root exists, and folders are only created there
            // when the drive reports itself writable.
            if (b && !Directory.Exists(DestPath))
            {
                if (GlobalFunctions.IsDriveWritable(OldDestPath))
                    Directory.CreateDirectory(DestPath);
            }

            DestPath += "\\BatchDataLog";

            if (b && !Directory.Exists(DestPath))
            {
                if (GlobalFunctions.IsDriveWritable(OldDestPath))
                    b = GlobalFunctions.CreateDir_ForDump(DestPath);
            }
            GlobalFunctions.PausePage(true);
            bool retcode = true;

            if (!Auto)
            {
                // A manual dump without a reachable destination shows the USB message and leaves
                // before anything is moved.
                if (!b)
                {
                    GlobalFunctions.ShowMsg((string)LanguageTool.LangFuncs.GetString("USBMsg"), "", MessageBoxButtons.OK);
                    GlobalFunctions.PausePage(false);
                    return retcode;
                }

                // The Cancel button is built once and reused; its handler only sets m_Break, which
                // the loops below poll.
                if (DlgBtn == null)
                {
                    DlgBtn = new Button();
                    DlgBtn.Click += new EventHandler(DlgBtn_Click);
                }
                DlgBtn.Text = (string)LanguageTool.LangFuncs.GetString("Cancel");
                dlg.ShowBtn(DlgBtn);
            }

            dlg.ShowDialog();
            dlg.ChangeText((string)LanguageTool.LangFuncs.GetString("PreparingData"));

            // Moves the live tree into MoveDataLog so encoding continues into fresh folders while
            // the old data is copied out.
            PrepareForDump();

            //Move的資料夾
            List<string> DataPath = GetDataFolders(this.MovePath);
            // DayCountOrg keeps the caller's Count for the batch folder limit, while DaysCount may
            // be recomputed per folder in manual mode.
            int DaysCount = Count;
            int DayCountOrg = Count;
            m_Break = false;
            string msg = "";
            string pathName = "";

            for (int j = 0; j < DataPath.Count; j++)
            {
                //Batch Archive
                if (GlobalFunctions.Batch_Flg > 0)
                {
                    //Archives 限制數量,已Dump超過數量則跳出
                    if (DayCountOrg > 0 && j >= DayCountOrg) break;

                    // Only folders holding a Batch.bin are dumped as archives; others are skipped.
                    if (!File.Exists(DataPath[j] + "\\Batch.bin"))
                    {
                        //Not a Archives
                        continue;
                    }
                }

                if (GlobalFunctions.Batch_Flg > 0)
                {
                    pathName = (new DirectoryInfo(DataPath[j])).Name;
                    m_DumpPath = DestPath + "\\" + pathName;
                }
                else
                    m_DumpPath = DestPath + "\\DataLog";

                //Making Path in destination
                if (b)
                {
                    if (!Directory.Exists(m_DumpPath))
                    {
                        if (GlobalFunctions.IsDriveWritable(OldDestPath))
                            b = GlobalFunctions.CreateDir_ForDump(m_DumpPath);
                    }
                }

                //Setting for Batch Archive
                if (GlobalFunctions.Batch_Flg > 0)
                {
                    if (b)
                    {
                        try
                        {
                            // Batch.bin is copied only while the destination DataStore folder
                            // still exists, and any copy exception marks the destination unusable
                            // for the rest of this folder.
                            if (Directory.Exists(GlobalFunctions.GetParentPath("\\DataStore", m_DumpPath)))
                                File.Copy(DataPath[j] + "\\Batch.bin", m_DumpPath + "\\Batch.bin", true);
                            else
                                b = false;
                        }
                        catch
                        {
                            b = false;
                        }
                    }

                    //DataPath => Archives Path + "\\DataLog" 因資料是建在裡面
                    DataPath[j] += "\\DataLog";

                    if (b)
                    {
                        m_DumpPath += "\\DataLog";
                        if (!Directory.Exists(m_DumpPath))
                        {
                            if (GlobalFunctions.IsDriveWritable(OldDestPath))
                                b = GlobalFunctions.CreateDir_ForDump(m_DumpPath);
                        }
                    }
                }

                // Day folders of the source, oldest first, drive both the loop bound and the end
                // time reported to listeners.
                DateTime[] Days = GetDays(DataPath[j]);
                if (!Auto)
                {
                    // Manual batch dumps take every day of the archive; manual data dumps cap at
                    // Count, with 0 meaning all days; Auto keeps the caller's Count.
                    if (GlobalFunctions.Batch_Flg > 0)
                        DaysCount = Days.Length;
                    else
                    {
                        if (DaysCount > Days.Length || DaysCount == 0)
                            DaysCount = Days.Length;
                    }
                }

                //PenData Process
                double TotalCount = DaysCount * m_PenNum;
                double NowCount = 0, Percent = 0;
                string title = "";    //記錄 title 避免出現亂碼

                for (int i = 0; i < DaysCount; i++)
                {
                    for (int j2 = 0; j2 < m_PenNum; j2++)
                    {
                        NowCount += 1;
                        Percent = (NowCount / TotalCount);
                        // In Auto mode the message switches to clearing once the destination is
                        // gone, unwritable, or the previous link failed.
                        if (Auto)
                        {
                            b = Directory.Exists(OldDestPath);
                            if (b && retcode == true && GlobalFunctions.IsDriveWritable(OldDestPath))
                                title = "AutoDataDumping";
                            else
                                title = "AutoDataClearing";
                        }
                        else
                            title = "DataDumping";

                        msg = (string)LanguageTool.LangFuncs.GetString(title) + (int)(Percent * 100) + "%";

                        if (GlobalFunctions.Batch_Flg > 0)
                            msg = pathName + "\r\n" + msg;

                        // The destination is re-checked on each pen step, so media that reappears
                        // mid-dump is used again and its folder recreated.
                        if (!b)
                            b = Directory.Exists(OldDestPath);

                        //Making Path in destination
                        if (b)
                        {
                            if (!Directory.Exists(m_DumpPath))
                            {
                                if (GlobalFunctions.IsDriveWritable(OldDestPath))
                                    b = GlobalFunctions.CreateDir_ForDump(m_DumpPath);
                            }
                        }

                        // Auto links all data up to ClearET with IsClear set. A manual dump links
                        // one day at a time, and clears only when the instrument's m_DataTransfer
                        // setting is 0.
                        if (Auto)
                        {
                            retcode = m_Pens[j2].LinkData(DataPath[j], m_DumpPath, 1/*EncodePen*/, 0,
                                ClearET, true/*IsClear*/, true);
                        }
                        else
                        {
                            retcode = m_Pens[j2].LinkData(DataPath[j], m_DumpPath, 1/*EncodePen*/, 1/*DecodePen*/,
                                DateTimeToUnixTime(Days[i]), GlobalFunctions.Instrument.m_DataTransfer == 0 /*IsClear*/, false);
                        }
                        // A failed manual link shows a media message, with the SD wording when the
                        // destination is the storage card, and then stops the whole dump.
                        if (!Auto && !retcode)
                        {
                            msg = (string)LanguageTool.LangFuncs.GetString("USBMsg");
                            if (OldDestPath == "\\Storage Card") msg = (string)LanguageTool.LangFuncs.GetString("SDMsg");
                            GlobalFunctions.ShowMsg(msg, "", MessageBoxButtons.OK);
                            m_Break = true;
                            dlg.HideBtn();
                        }
                        dlg.ChangeText(msg);
                        // Breaking here only leaves the pen loop; the checks after the day loop
                        // and the folder loop carry the stop outward.
                        if (m_Break)
                        {
                            retcode = false; //中斷丟出 False
                            msg = (string)LanguageTool.LangFuncs.GetString("DumpTerminating");
                            dlg.ChangeText(msg);
                            break;
                        }
                    }

                    if (m_Break)
                    {
                        break;
                    }
                }

                if (OnDumpData != null)
                {
                    DateTime dt = new DateTime(0);
                    if (Auto)
                        dt = UnixTimeToDateTime(ClearET);
                    else
                    {
                        // With no day folders, cnt stays 0 and listeners get DateTime(0).
                        int cnt = Count; //Dump 份數
                        if (cnt == 0 || cnt > Days.Length) cnt = Days.Length;
                        if (cnt > 0) dt = Days[cnt - 1].AddDays(1).Subtract(TimeSpan.FromMilliseconds(1));  //Days[0],[1],[2],[3] => cnt = 2, [1]
                    }

                    //Packing+Dump之後
                    OnDumpData(pathName, OldDestPath, dt, Auto || GlobalFunctions.Instrument.m_DataTransfer == 0, Auto);
                }

                //===== Removing Empty Folder =====
                if (GlobalFunctions.Batch_Flg > 0)
                {
                    // Once an archive's DataLog has no day folders left, the whole archive folder,
                    // its parent, is deleted.
                    if (Directory.GetDirectories(DataPath[j]).Length == 0)
                    {
                        DataPath[j] = (new DirectoryInfo(DataPath[j])).Parent.FullName;
                        Directory.Delete(DataPath[j], true);
                    }
                }

                if (Auto) break;  //Auto 只作一次
                if (m_Break) break;
            }

            // Always runs after the loop, including after a cancel, so undumped data in
            // MoveDataLog returns to the live tree.
            LinkBackProc();

            dlg.HideDlg();
            if (!Auto) dlg.HideBtn();
            GlobalFunctions.PausePage(false);
            if (Auto) retcode = b;  //剩餘容量夠才執行 Auto

            return retcode;
        }

        public long GetDumpClearEndTime(int Count)
        {
            return GetDumpClearEndTime(Count, false);
        }

        /// <summary>
        /// Temporarily points decoding at the live data path so GetStartTime reads live data, then
        /// restores the previous decode path.
        /// </summary>
        public long GetDumpClearEndTime(int Count, bool Auto)
        {
            string _dst = m_DecodePath;
            ChangeDecodePath(m_DataPath);
            long ClearET = 0;
            DateTime ST;
            if (Auto)
            {//Auto
                DateTime dt = GetStartTime();
                DateTime dt2 = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);  //自動只清到啟動 Startup 的當天
                // Adding one day of ticks minus one tick gives the last tick of the start day.
                dt2 = dt2.AddTicks(TimeSpan.FromDays(1).Ticks - 1);
                // ToFileTimeUtc yields a Windows file time, counted in 100-nanosecond ticks from
                // 1601 like the other native times here.
                ClearET = dt2.ToFileTimeUtc();      //計算清到幾號
            }
            else
            { //Clear Partially
                ST = GetStartTime();
                // Example: Count 3 gives midnight of the start day plus 3 days minus 1 ms, the end
                // of the third calendar day; Count 0 returns 0.
                if (Count > 0)
                {
                    DateTime dt2 = new DateTime(ST.Year, ST.Month, ST.Day);
                    dt2 = dt2.AddDays(Count);
                    dt2 = dt2.Subtract(TimeSpan.FromMilliseconds(1));
                    ClearET = dt2.ToFileTimeUtc();  //計算清到幾號
                }
            }
            ChangeDecodePath(_dst);

            return ClearET;
        }

        void DlgBtn_Click(object sender, EventArgs e)
        {
            m_Break = true;
        }

        /// <summary>
        /// Every subfolder name is parsed as an integer of the form yyyymmdd; a name that isn't a
        /// number makes int.Parse throw, and an impossible month or day makes the DateTime
        /// constructor throw.
        /// </summary>
        DateTime[] GetDays(string Path)
        {
            string[] DirDays = Directory.GetDirectories(Path);
            DateTime[] DS = new DateTime[DirDays.Length];
            int DateData = 0, yyyy = 0, mm = 0, dd = 0;

            for (int i = 0; i < DirDays.Length; i++)
            {
                DateData = int.Parse((new DirectoryInfo(DirDays[i])).Name);
                // Dividing by 10000 leaves the year; the remainder divided by 100 is the month and
                // its last two digits are the day.
                yyyy = DateData / 10000;
                DateData %= 10000;
                mm = DateData / 100;
                dd = DateData % 100;
                DS[i] = new DateTime(yyyy, mm, dd);
            }
            // Ascending order, so index 0 is the oldest day and the last index the newest.
            Array.Sort(DS);

            return DS;
        }

        /// <summary>
        /// Ensures the live DataLog folder exists, and in batch mode recreates each batch with
        /// status 1 along with its saved config and DataLog subfolder.
        /// </summary>
        public void ReBuildBatchPath()
        {
            string BatchPath = GlobalFunctions.DataStorePath + "\\BatchDataLog";
            if (Directory.Exists(BatchPath)) Directory.CreateDirectory(BatchPath);
            BatchPath += "\\DataLog";
            if (!Directory.Exists(BatchPath)) Directory.CreateDirectory(BatchPath);

            if (GlobalFunctions.Batch_Flg > 0)
            {
                for (int i = 0; i < GlobalFunctions.Batches.Length; i++)
                {
                    if (GlobalFunctions.Batches[i].m_Status == 1)
                    {
                        BatchPath = DataStore.BatchPath[i];
                        if (!Directory.Exists(BatchPath)) Directory.CreateDirectory(BatchPath);
                        GlobalFunctions.SaveBatchCfg(BatchPath, GlobalFunctions.Batches[i]);
                        BatchPath += "\\DataLog";
                        if (!Directory.Exists(BatchPath)) Directory.CreateDirectory(BatchPath);
                        // Pumps UI messages between batches, since this runs on the UI thread
                        // while a progress dialog is shown.
                        Application.DoEvents();
                    }
                }
            }
        }

        public void PrepareForDump()
        {
            MovePath = GlobalFunctions.DataStorePath + "\\MoveDataLog";
            // A MoveDataLog that still has subfolders is reused as it is and nothing new is moved;
            // an empty one is deleted, because Directory.Move fails when the target already
            // exists.
            if (Directory.Exists(MovePath))
            {
                if (Directory.GetDirectories(this.MovePath).Length > 0) return;
                Directory.Delete(MovePath, true);
            }

            lock (m_Storing)
            {
                // Native dump steps 0 and 1 bracket the move, both inside the storing lock, so no
                // pen writes while the tree changes place.
                DumpProc(0, MovePath, false);
                SrcPath = GlobalFunctions.DataStorePath + "\\BatchDataLog";
                MoveFiles(SrcPath, MovePath);

                //In Dumping, don't use original folder when get paths from original
                if (GlobalFunctions.Batch_Flg > 0)
                {
                    GlobalFunctions.GetSortedBatches(MovePath + "\\", GlobalFunctions.BatchListForDump, null, 0);
                    // The sorted batch list of the moved tree is saved into it as Batch.lst.
                    GlobalFunctions.SaveStrings_Native(GlobalFunctions.BatchListForDump, MovePath + "\\Batch.lst");
                }

                // Recreates the empty live folder structure that recording continues into.
                this.ReBuildBatchPath();
                DumpProc(1, MovePath, false);
            }
        }

        public void LinkBackProc()
        {
            //Dump 之後 MoveDataLog 剩下的資料 (未清除, 中斷, 超過份數) 接回原資料夾
            MovePath = GlobalFunctions.DataStorePath + "\\MoveDataLog";
            if (!Directory.Exists(MovePath)) return;
            SrcPath = GlobalFunctions.DataStorePath + "\\BatchDataLog";
            bool bLinked = true;

            lock (m_Storing)
            {
                List<string> DataPath = GetDataFolders(MovePath);
                // GetDataFolders skips DataLog in batch mode, so it is added back here to relink
                // the plain log as well.
                if (GlobalFunctions.Batch_Flg > 0) DataPath.Add(MovePath + "\\DataLog");
                for (int j = 0; j < DataPath.Count; j++)
                {
                    // Each moved folder is linked into the live folder of the same name under
                    // BatchDataLog.
                    string Src = DataPath[j], Dest = SrcPath + "\\" + (new DirectoryInfo(Src)).Name;
                    if (GlobalFunctions.Batch_Flg > 0 && File.Exists(Src + "\\Batch.bin"))
                    {//Batch Archive
                        if (!Directory.Exists(Dest)) Directory.CreateDirectory(Dest);
                        File.Copy(Src + "\\Batch.bin", Dest + "\\Batch.bin", true);
                        Src += "\\DataLog";
                        Dest += "\\DataLog";
                    }
                    if (!Directory.Exists(Src)) continue;
                    if (!Directory.Exists(Dest)) Directory.CreateDirectory(Dest);

                    DateTime[] Days = GetDays(Src);
                    if (Days.Length == 0) continue;
                    for (int i = 0; i < m_PenNum; i++)
                    {
                        // Links everything up to the newest remaining day; if any pen fails,
                        // bLinked stays false and the move folder is kept.
                        if (!m_Pens[i].LinkData(Src, Dest, 1/*EncodePen*/, 0, DateTimeToUnixTime(Days[Days.Length - 1]), true/*IsClear*/, false))
                            bLinked = false;
                    }
                }

                if (bLinked) DeleteMoveFolder();  //接不回去的留給下次 PrepareForDump
            }
        }

        void MoveFiles(string SrcPath, string DestPath)
        {
            // Directory.Move takes the whole tree at once, and the empty source is recreated at
            // once for recording.
            Directory.Move(SrcPath, DestPath);
            Directory.CreateDirectory(SrcPath);
        }

        public void DeleteMoveFolder()
        {
            MovePath = GlobalFunctions.DataStorePath + "\\MoveDataLog";
            if (Directory.Exists(MovePath)) Directory.Delete(MovePath, true);
        }

        public void ClearFileData(string FileName)
        {
            if (IsCE)
                _ClearFileData_CE(FileName);
            else
                _ClearFileData(FileName);
        }

        public void DumpProc(int Step, string MovePath, bool Clear)
        {
            if (IsCE)
                _DumpProc_CE(Step, MovePath, Clear);
            else
                _DumpProc(Step, MovePath, Clear);
        }

        public void Dump()
        {            
        }

        public void Start()
        {
            StoreThread.Start();
        }

        /// <summary>
        /// The first call starts from the current time, and each later call advances exactly 100 ms
        /// (1,000,000 ticks) regardless of real elapsed time.
        /// </summary>
        public void Hmi_Encode()
        {
            if (dtTime.Ticks == 0) dtTime = DateTime.Now;
            else dtTime = dtTime.AddTicks(1000000);
            this.Encode(dtTime);
        }

        /// <summary>
        /// Encodes one sample every 100 ms of logical time, with dt advancing by 1,000,000 ticks
        /// per pass, and corrects the next sleep so the loop tracks real time.
        /// </summary>
        void Sample()
        {
            DateTime dt = DateTime.Now;
            DateTime dtSys = dt;
            int Offset = 0, Offset4 = 0, TickCount = Environment.TickCount, SpendTime = 0;
            while (!StopThread)
            {
                Thread.Sleep(100 + Offset);
                dt = dt.AddTicks(1000000);
                if (Environment.OSVersion.Platform == PlatformID.WinCE)
                {
                    SpendTime = Environment.TickCount - TickCount;
                    TickCount = Environment.TickCount;
                }
                else
                    dtSys = DateTime.Now;
                Encode(dt);

                //Time offset correction
                if (Environment.OSVersion.Platform == PlatformID.WinCE)
                {
                    // On CE the sleep is trimmed by the measured pass time; example: a 130 ms pass
                    // gives Offset -30 and a 70 ms sleep. A 250 ms pass gives -150, which is
                    // clamped to -100 with -50 carried in Offset4 to the next pass.
                    Offset = 100 - SpendTime + Offset4;
                    if (Offset < -100)
                    {
                        Offset4 = Offset + 100;
                        Offset = -100;
                    }
                    else
                        Offset4 = 0;
                }
                else
                {
                    // Elsewhere, the millisecond part of the gap between logical and system time
                    // adjusts the sleep: 30 ms ahead sleeps 130 ms, 40 ms behind sleeps 60 ms.
                    // Only that component is used, so a 1.03 s gap counts as 30.
                    if (dt.CompareTo(dtSys) >= 0)
                        Offset = dt.Subtract(dtSys).Milliseconds;
                    else
                        Offset = -1 * dtSys.Subtract(dt).Milliseconds;
                    // Clamping at -100 keeps the argument to Thread.Sleep at 0 or above.
                    if (Offset < -100) Offset = -100;  //autohold before startup
                }
            }
        }

        public void Pause()
        {
            // Besides raising the flag, pen data is fixed into a new block.
            if (m_PenNum == 0) return;
            m_Pause = true;
            FixAllPenData(true);
        }

        public void Resume()
        {
            if (m_PenNum == 0) return;
            // Returns to the user's own choice, so an internal pause taken while the user had
            // paused stays paused.
            m_Pause = m_UserPause;
        }

        public void UserPause()
        {
            if (m_PenNum == 0) return;
            m_UserPause = true;
            Pause();
        }

        public void UserResume()
        {
            if (m_PenNum == 0) return;
            m_UserPause = false;
            m_Pause = false;
        }

        public bool IsPause()
        {
            return m_Pause;
        }

        /// <summary>
        /// Services one pen per 250 ms pass in round-robin order; example: with 4 pens each pen is
        /// visited about once a second.
        /// </summary>
        void Store()
        {
            int i = 0;
            while (!StopThread)
            {
                Thread.Sleep(250);
                if (StopStore || m_PenNum == 0) continue;

                lock (m_Storing)
                {
                    //SwitchBuf / StoreCVData /StoreMsgData / Idle
                    if (GlobalFunctions.Tags[6].ValueDouble > 2) //Status
                        m_Pens[i].Idle_StoreData();
                    else
                        m_Pens[i].SwitchBuf();
                }
                if (++i >= m_PenNum) i = 0;
            }
        }

        public void SetStorePriority(ThreadPriority Priority)
        {
            StoreThread.Priority = Priority;
        }

        /// <summary>
        /// Tag numbers already handled in the current pass; the field is reused across calls and
        /// cleared at each start.
        /// </summary>
        List<int> _fPens = new List<int>();
        /// <summary>
        /// Under the storing lock, all given pens switch buffers, then the dummy pen switches and
        /// stores, then the pens store. The returned time is the one the dummy pen reports.
        /// </summary>
        public DateTime FixPageData(CPenData[] Pens)
        {
            _fPens.Clear();
            DateTime dtTmp = DateTime.Now;
            lock (m_Storing)
            {
                //SwitchBuf
                for (int i = 0; i < Pens.Length; i++)
                {
                    if (Pens[i] == null) continue;
                    // Several pens may share one TagNo; only the first of them is processed, and
                    // null entries are skipped.
                    if (_fPens.Contains(Pens[i].TagNo)) continue;  //Same Tag => Pass
                    Pens[i].SwitchBuf();
                    _fPens.Add(Pens[i].TagNo);
                }

                DummyPenSwitchBuf();  //Add
                // The set is emptied between passes so that the store pass sees every tag again.
                _fPens.Clear();
                dtTmp = DummyPenStoreData(false);

                //StoreData
                for (int i = 0; i < Pens.Length; i++)
                {
                    if (Pens[i] == null) continue;
                    if (_fPens.Contains(Pens[i].TagNo)) continue;
                    Pens[i].StoreData(false);
                    _fPens.Add(Pens[i].TagNo);
                }
            }
            return dtTmp;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////
        // for Save Time , new method

        public static DateTime UnixTimeToDateTime(ulong unixTime)
        { //1601 起算的 Tick 時間
            // Example: 0 maps to the start of year 1601, and each unit is one 100-nanosecond tick.
            DateTime ret = new DateTime(1601, 1, 1, 0, 0, 0, 0);
            ret = ret.AddTicks((long)unixTime);
            return ret;
        }

        public static DateTime NTtoDST(long dwTime)
        {
            if (!DataStore.SMT_Flg)
                return new DateTime(dwTime);

            // Times from SMT_ST up to one hour before SMT_ET gain an hour; anything outside,
            // including the last hour before SMT_ET, is returned unchanged.
            if (dwTime < SMT_ST || dwTime >= (SMT_ET - TimeSpan.TicksPerHour))
                return new DateTime(dwTime);
            else
                return new DateTime(dwTime + TimeSpan.TicksPerHour);
        }

        public static ulong NTtoDST(ulong dwUnix)
        {
            // Converts through DateTime so that the same window check applies to 1601-based tick
            // values.
            DateTime dwTime = DataStore.UnixTimeToDateTime(dwUnix);
            dwTime = DataStore.NTtoDST(dwTime.Ticks);
            dwUnix = DataStore.DateTimeToUnixTime(dwTime);
            return dwUnix;
        }

        public static DateTime DSTtoNT(DateTime dtTime)
        {
            return DSTtoNT(dtTime.Ticks);
        }

        public static DateTime DSTtoNT(long dwTime)
        {
            if (!DataStore.SMT_Flg)
                return new DateTime(dwTime);

            // Same window as NTtoDST, but an hour is subtracted instead of added.
            if (dwTime < SMT_ST || dwTime >= (SMT_ET - TimeSpan.TicksPerHour))
                return new DateTime(dwTime);
            else
                return new DateTime(dwTime - TimeSpan.TicksPerHour);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////

        public static ulong DateTimeToUnixTime_DST(DateTime dt)
        {
            // Every native call that takes a time from Encode, SetTime and TrimData goes through
            // this, so SummerTimeOffset shifts all of them equally.
            return (DateTimeToUnixTime(dt) - SummerTimeOffset);
        }

        public static ulong UnixTime_DST(ulong dwTime)
        {
            return (dwTime - SummerTimeOffset);
        }

        public static ulong DateTimeToUnixTime(DateTime dt)
        {//Ticks since 1601
            DateTime dt2 = new DateTime(1601, 1, 1, 0, 0, 0, 0);
            // Inverse of UnixTimeToDateTime: a value converted there and back gives the same
            // ticks.
            return (ulong)(dt - dt2).Ticks;
        }
    }
}
