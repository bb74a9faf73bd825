/*
 * Posts mouse messages to a control. The message is queued through the control's BeginInvoke and
 * handed to its own WndProc when the message loop reaches it, so it needs no user32.dll and the
 * control handles it as it would a real press or release.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace DataStore
{
	public class WinMsgAPI
	{
		const int WM_LBUTTONDOWN = 0x0201;
		const int WM_LBUTTONUP = 0x0202;
		const int MK_LBUTTON = 0x0001;
		static MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

		public static void PostMouseDown(Control Ctrl)
		{
			PostMouseMsg(Ctrl, WM_LBUTTONDOWN, MK_LBUTTON);
		}

		public static void PostMouseUp(Control Ctrl)
		{
			PostMouseMsg(Ctrl, WM_LBUTTONUP, 0);
		}

		static void PostMouseMsg(Control Ctrl, int Msg, int Keys)
		{
			//The press lands in the middle of the control, in its client coordinates
			IntPtr Pos = (IntPtr)(((Ctrl.Height / 2) << 16) | (Ctrl.Width / 2));
			Message m = Message.Create(Ctrl.Handle, Msg, (IntPtr)Keys, Pos);
			Ctrl.BeginInvoke(new MethodInvoker(delegate { WndProc.Invoke(Ctrl, new object[] { m }); }));
		}
	}
}
