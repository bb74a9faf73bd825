/*
 * Base form for the recorder's dialogs. On load it can center itself. When modal, it sets its
 * owner, pauses the page and adds itself to the dialog list through GlobalFunctions, and closing
 * reverses those steps. ShowDlg and HideDlg do the same registration for modeless use, and HideDlg
 * undoes ShowDlg's steps in reverse. LeaveDlg closes a dialog from code by posting a click to its
 * cancel control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataStore
{
	/// <summary>
	/// DataLog Base 对话框
	/// </summary>
	public class DlgBase : System.Windows.Forms.Form
	{
		/// <summary>
		/// Control that LeaveDlg clicks. When it is null, LeaveDlg only sets IsLeaving.
		/// </summary>
		public System.Windows.Forms.Control m_BtnCancel = null;
		public bool	m_MiddleCenter = true;	//在屏幕居中显示
		public bool m_Modal = true;			//true-采用Modal和DialogResult显示方式
		/// <summary>
		/// Set true by LeaveDlg and never cleared in this class.
		/// </summary>
		public bool IsLeaving = false;
		//--------------------------------------------------------------------------------

		private System.ComponentModel.IContainer components = null;

		public DlgBase()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e) 
		{
			base.OnLoad(e);
			if(m_MiddleCenter)GlobalFunctions.CenterWindow(this);
			if(m_Modal)
			{
				GlobalFunctions.SetOwner(this);
				GlobalFunctions.PausePage(true);
				GlobalFunctions.AddDlg(this);
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			GlobalFunctions.RemoveDlg(this);
			GlobalFunctions.PausePage(false);
			GlobalFunctions.ReleaseAllBtns();
		}


		public virtual void ShowDlg()
		{
			//非模式对话框
			m_Modal = false;
			GlobalFunctions.SetOwner(this);
			base.Show();
			GlobalFunctions.PausePage(true);
			GlobalFunctions.AddDlg(this);
			base.Enabled = true;

			System.Windows.Forms.Application.DoEvents();
			GlobalFunctions.PauseIdleCtrl = true;
			GlobalFunctions.PauseLCDSaver();
		}

		public virtual void HideDlg()
		{
			GlobalFunctions.RemoveDlg(this);
			GlobalFunctions.PausePage(false);
			GlobalFunctions.PauseIdleCtrl = false;
			GlobalFunctions.ResumeLCDSaver();
			base.Hide();
			GlobalFunctions.ReleaseAllBtns();
		}

		public void	ClickBtn(Control Ctrl)
		{
			if(Ctrl==null)return;
			// Mouse down is posted before mouse up so the control receives a complete click.
			WinMsgAPI.PostMouseDown(Ctrl);
			WinMsgAPI.PostMouseUp(Ctrl);
		}

		public virtual void LeaveDlg(bool flg)
		{
			//离开画面 离开系统使用
			//MyMsgDlg为要显示comment信息dlg,此时不应返回CANCEL
			IsLeaving = true;
			// Any other dialog ends through its cancel control's own click handling, so its result
			// is the one that button produces.
			if(this as MyMsgDlg != null) base.TopMost = false;
			else ClickBtn(m_BtnCancel);
		}
		
		 /// <summary>
		 /// Clean up any resources being used.
		 /// </summary>
		 protected override void Dispose( bool disposing )
		 {
			  if( disposing )
			  {
				   if(components != null)
				   {
						components.Dispose();
				   }
			  }
			  base.Dispose( disposing );
		 }


		#region Windows 窗体设计器生成的代码
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// DlgBase
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(198, 154);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DlgBase";
			this.Text = "DlgBase";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
