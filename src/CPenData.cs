/*
 * Wraps one recording channel of a native storage library, identified by m_TagNo. Each method
 * converts its arguments, picks the Windows CE or desktop import through DataStore.IsCE, and
 * passes the channel number through. Init must run first to set up the channel and cache its
 * number; storing, buffer switching, decoding, extraction, time queries and linking then all
 * address that channel. Times cross the boundary as ulong values made by
 * DataStore.DateTimeToUnixTime and turned back with UnixTimeToDateTime.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DataStore
{
	/// <summary>
	/// 记录数据类
	/// </summary>
	public class CPenData
	{
		/// <summary>
		/// Speed and Trigger only read and write the cached fields and make no native call. Init
		/// and Reset keep them as the last values sent to the library.
		/// </summary>
		public int Speed
		{
			get{return m_Speed;}
			set{m_Speed = value;}
		}

		public int Trigger
		{
			get{ return m_Trigger;}
			set{m_Trigger = value;}
		}

		public void Init(int TagNo,int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode, int Method, int Decimal)
		{
			// The library receives every setting, but only TagNo, Speed, Trigger and FastMode are
			// kept on this side.
			if(DataStore.IsCE)_Pen_Init_CE(TagNo, Type, DataByte, Trigger, TolVal, Speed, FastMode, Method, Decimal);
			else _Pen_Init(TagNo, Type, DataByte, Trigger, TolVal, Speed, FastMode, Method, Decimal);
			m_TagNo = TagNo;
			m_Speed = Speed;
			m_Trigger = Trigger;
			m_FastMode = FastMode;
		}

		/// <summary>
		/// Reset keeps the channel number from Init and updates the other cached fields.
		/// </summary>
		public void Reset(int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode,int Method, int Decimal)
		{
			if(DataStore.IsCE)_Pen_Reset_CE(m_TagNo, Type, DataByte, Trigger, TolVal, Speed, FastMode,Method,Decimal);
			else _Pen_Reset(m_TagNo, Type, DataByte, Trigger, TolVal, Speed, FastMode,Method,Decimal);
			m_Speed = Speed;
			m_Trigger = Trigger;
			m_FastMode = FastMode;
		}

		public void Idle_StoreData()
		{
			// These calls carry only the cached channel number, so before Init or the TagNo setter
			// they address channel 0.
			if(DataStore.IsCE)_Idle_StoreData_CE(m_TagNo);
			else _Idle_StoreData(m_TagNo);
		}

		public void SwitchBuf()
		{
			if(DataStore.IsCE)_SwitchBuf_CE(m_TagNo);
			else _SwitchBuf(m_TagNo);
		}

		public void StoreData(bool SwBuf)
		{
			if(DataStore.IsCE)_StoreData_CE(m_TagNo,SwBuf);
			else _StoreData(m_TagNo,SwBuf);
		}

		public void Decode(DateTime StartTime, double[] buf, int Range, long DotZoomTime, bool bCheckSum)
		{
			// buf is a blittable double array, so it is pinned for the call, and anything the
			// native side writes into it is visible to the caller afterwards.
			if(DataStore.IsCE)_Pen_Decode_CE(m_TagNo,DataStore.DateTimeToUnixTime(StartTime), buf, Range, DotZoomTime, bCheckSum);
			else _Pen_Decode(m_TagNo, DataStore.DateTimeToUnixTime(StartTime), buf, Range, DotZoomTime, bCheckSum);
		}

		public int GetCountOfRawData(DateTime StartTime,DateTime EndTime)
		{
			int ret=0;
			if(DataStore.IsCE)ret = _Pen_GetCountOfRawData_CE(m_TagNo,DataStore.DateTimeToUnixTime(StartTime),DataStore.DateTimeToUnixTime(EndTime));
			else ret = _Pen_GetCountOfRawData(m_TagNo,DataStore.DateTimeToUnixTime(StartTime),DataStore.DateTimeToUnixTime(EndTime));
			return(ret);
		}

		public DateTime ExtractRawData(DateTime StartTime,double[] DataBuf,DateTime[] TimeBuf,int Range)
		{
			//DataBuf and TimeBuf have sam length.
			//返回 结束时间EndTime
			ulong st=0;
			// Only the Range times that were extracted are copied into TimeBuf.
			ulong [] rgtm = new ulong[Range];
			if(DataStore.IsCE)st = _Pen_ExtractRawData_CE(m_TagNo,DataStore.DateTimeToUnixTime(StartTime),DataBuf,rgtm,Range);
			else st = _Pen_ExtractRawData(m_TagNo,DataStore.DateTimeToUnixTime(StartTime),DataBuf,rgtm,Range);
			for (int i=0;i<Range;i++)
			{
				TimeBuf[i] = DataStore.UnixTimeToDateTime(rgtm[i]);
			}
			// The returned end time comes from the native return value, not from the last element
			// of TimeBuf.
			return(DataStore.UnixTimeToDateTime(st));
		}

		public void GetTimeRange(ref DateTime dtST,ref DateTime dtET)
		{
			// Both locals start at 0, so a native call that leaves one untouched yields whatever
			// UnixTimeToDateTime gives for 0.
			ulong t1=0,t2=0;
			if(DataStore.IsCE)_Pen_GetTimeRange_CE(m_TagNo,ref t1,ref t2);
			else _Pen_GetTimeRange(m_TagNo,ref t1,ref t2);
			dtST = DataStore.UnixTimeToDateTime(t1);
			dtET = DataStore.UnixTimeToDateTime(t2);
		}

		public DateTime GetStartTime()
		{
			ulong t1=0;
			if(DataStore.IsCE)_Pen_GetStartTime_CE(m_TagNo,ref t1);
			else _Pen_GetStartTime(m_TagNo,ref t1);
			return(DataStore.UnixTimeToDateTime(t1));
		}

		public DateTime GetEndTime()
		{
			ulong t1=0;
			if(DataStore.IsCE)_Pen_GetEndTime_CE(m_TagNo,ref t1);
			else _Pen_GetEndTime(m_TagNo,ref t1);
			return(DataStore.UnixTimeToDateTime(t1));
		}

		public bool LinkData(string SrcDir,string DestDir,int Type,int Days,ulong dwEt,bool Clear,bool Auto)
		{
			// The Unicode CharSet passes both directory strings as UTF-16. The bool result and
			// bool parameters use the default 4-byte Win32 BOOL marshaling.
			if(DataStore.IsCE)return(_Pen_LinkData_CE(m_TagNo,SrcDir,DestDir,Type,Days,dwEt,Clear,Auto));
			else return(_Pen_LinkData(m_TagNo,SrcDir,DestDir,Type,Days,dwEt,Clear,Auto));
		}

		//===============================================================
		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_Init")]
		private static extern void _Pen_Init(int TagNo,int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode, int Method, int Decimal);
		/// <summary>
		/// Each entry point is imported twice under one name, from the desktop DLL and from the CE
		/// DLL. Only the import matching DataStore.IsCE is ever called, and P/Invoke loads a DLL on
		/// first call, so the other DLL is not needed on that platform.
		/// </summary>
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_Init")]
		private static extern void _Pen_Init_CE(int TagNo,int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode, int Method, int Decimal);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_Reset")]
		private static extern void _Pen_Reset(int index, int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode,int Method,int Decimal);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_Reset")]
		private static extern void _Pen_Reset_CE(int index, int Type, int DataByte, int Trigger, double TolVal, int Speed, int FastMode,int Method,int Decimal);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_Idle_StoreData")]
		private static extern void _Idle_StoreData(int index);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_Idle_StoreData")]
		private static extern void _Idle_StoreData_CE(int index);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_SwitchBuf")]
		private static extern void _SwitchBuf(int index);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_SwitchBuf")]
		private static extern void _SwitchBuf_CE(int index);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_StoreData")]
		private static extern void _StoreData(int index,bool SwBuf);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_StoreData")]
		private static extern void _StoreData_CE(int index,bool SwBuf);
		
		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_Decode")]
		private static extern void _Pen_Decode(int index, ulong StartTime, double[] buf, int Range, long DotZoomTime, bool bCheckSum);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_Decode")]
		private static extern void _Pen_Decode_CE(int index, ulong StartTime, double[] buf, int Range, long DotZoomTime, bool bCheckSum);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_GetCountOfRawData")]
		private static extern int _Pen_GetCountOfRawData(int index, ulong StartTime,ulong EndTime);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_GetCountOfRawData")]
		private static extern int _Pen_GetCountOfRawData_CE(int index, ulong StartTime,ulong EndTime);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_ExtractRawData")]
		private static extern ulong _Pen_ExtractRawData(int index, ulong StartTime, double[] DataBuf, ulong[] TimeBuf, int Range);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_ExtractRawData")]
		private static extern ulong _Pen_ExtractRawData_CE(int index, ulong StartTime, double[] DataBuf, ulong[] TimeBuf, int Range);
		
		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_GetTimeRange")]
		private static extern void _Pen_GetTimeRange(int index,ref ulong dwST,ref ulong dwET);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_GetTimeRange")]
		private static extern void _Pen_GetTimeRange_CE(int index,ref ulong dwST,ref ulong dwET);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_GetStartTime")]
		private static extern void _Pen_GetStartTime(int index,ref ulong dwTime);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_GetStartTime")]
		private static extern void _Pen_GetStartTime_CE(int index,ref ulong dwTime);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_GetEndTime")]
		private static extern void _Pen_GetEndTime(int index,ref ulong dwTime);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_GetEndTime")]
		private static extern void _Pen_GetEndTime_CE(int index,ref ulong dwTime);

		[DllImport("DataStoreVC.dll",EntryPoint="DataStore_Pen_LinkData",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern bool _Pen_LinkData(int index,string SrcDir,string DestDir,int Type,int Days,ulong dwET,bool Clear,bool Auto);
		[DllImport("DataStoreVC_CE.dll",EntryPoint="DataStore_Pen_LinkData",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern bool _Pen_LinkData_CE(int index,string SrcDir,string DestDir,int Type,int Days,ulong dwET,bool Clear,bool Auto);

		//===============================================================================
		public int	TagNo
		{
			get{return m_TagNo;}
			set	{m_TagNo = value;}
		}

		//=============================================================================
		private int m_TagNo=0;		//测量点位置 起始为0
		/// <summary>
		/// Speed starts at 1 until Init, Reset or the Speed setter changes it.
		/// </summary>
		private int m_Speed = 1;
		private int m_Trigger = 0;
		/// <summary>
		/// Public, unlike the other cached fields, and written by both Init and Reset.
		/// </summary>
		public int m_FastMode = 0;
	}
}
