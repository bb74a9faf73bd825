/*
 * Wait message built on DlgBase and shown modelessly through ShowDlg. Its text can be changed
 * while it is shown, and an optional centered button grows the form when added and shrinks it back
 * when removed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// ====================================================================================
// Message Dlg
// ====================================================================================
namespace DataStore
{
	public class	MessageDlg : DlgBase
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label label1;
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

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
			this.label1.Location = new System.Drawing.Point(16, 25);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(341, 40);
			this.label1.Text = "Please wait....";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// MessageDlg
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(370, 99);
			this.ControlBox = false;
			this.Controls.Add(this.label1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageDlg";
			this.Text = "Please wait...";
			this.ResumeLayout(false);
		}

		private System.ComponentModel.IContainer components = null;

		public delegate void EndDlg();
		public delegate void SimpleHandler();

		private System.Windows.Forms.Button m_Btn = null;
		public MessageDlg()
		{
			InitializeComponent();
			// The label is made 20 pixels taller than designed, and ShowBtn places the button
			// below this larger label.
			label1.Height += 20;
		}

		//button -----------------------------
		public void ShowBtn(Button Btn)
		{
			{
				Btn.Size = new System.Drawing.Size(80,40);
				Controls.Add(Btn);
				// Centered against the outer Width and placed 2 pixels below the label.
				Btn.Left = (Width - Btn.Width)/2;
				Btn.Top = label1.Bottom + 2;
				m_Btn = Btn;
				if(Environment.OSVersion.Platform==PlatformID.WinCE)ClientSize = new Size(ClientSize.Width,ClientSize.Height+30);
				else Height+=30;
				Btn.Show();
			}
		}

		public void	HideBtn()
		{
			// The Contains check keeps a HideBtn with no matching ShowBtn from shrinking the form.
			if(Controls.Contains(m_Btn))
			{
				Controls.Remove(m_Btn);
				if(Environment.OSVersion.Platform==PlatformID.WinCE)ClientSize = new Size(ClientSize.Width,ClientSize.Height-30);
				else Height-=30;
			}
		}

		public void	ChangeText(string str)
		{
			label1.Text = str;
			// Refresh repaints at once, so the new text shows even while the caller keeps the
			// message loop busy.
			this.Refresh();
		}

		//=====================================================================
		protected override void OnLoad(EventArgs e) 
		{
			base.OnLoad(e);
			GlobalFunctions.PauseIdleCtrl = true;
		}

		//非模式对话框
		public void ShowDialog()
		{
			ShowDlg();
		}

		//非模式对话框
		public void EndDialog()
		{
			System.Threading.Thread.Sleep(1000);
			DialogResult = DialogResult.OK;
			base.HideDlg();
		}

		public override void HideDlg()
		{
			// The message stays up another half second, blocking the calling thread, before the
			// base class unregisters and hides it.
			System.Threading.Thread.Sleep(500);
			base.HideDlg();
		}

		public delegate void UpdateHandler(string str);
	}
}
