/*
 * The recorder's message box: a modal DlgBase that stays on top and shows a text with the buttons
 * that MessageBoxButtons names. Each button closes it with its own DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataStore
{
	/// <summary>
	/// Each button closes the dialog with the DialogResult it is given, so the first button pressed
	/// decides what ShowDialog returns.
	/// </summary>
	public class MyMsgDlg : DlgBase
	{
		public MyMsgDlg(string Msg, string Caption, MessageBoxButtons Buttons)
		{
			DialogResult[] Results;
			// Each MessageBoxButtons value maps to its results in button order, left to right. OK
			// and any value not listed fall to the default case and get a single OK button.
			switch (Buttons)
			{
				case MessageBoxButtons.OKCancel: Results = new DialogResult[] { DialogResult.OK, DialogResult.Cancel }; break;
				case MessageBoxButtons.AbortRetryIgnore: Results = new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
				case MessageBoxButtons.YesNoCancel: Results = new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
				case MessageBoxButtons.YesNo: Results = new DialogResult[] { DialogResult.Yes, DialogResult.No }; break;
				case MessageBoxButtons.RetryCancel: Results = new DialogResult[] { DialogResult.Retry, DialogResult.Cancel }; break;
				default: Results = new DialogResult[] { DialogResult.OK }; break;
			}
			this.Text = Caption;
			this.TopMost = true;
			this.ControlBox = false;
			// At most three buttons give 3 * 90 + 10 = 280, so the width is always 300.
			this.ClientSize = new Size(Math.Max(300, Results.Length * 90 + 10), 120);

			Label label1 = new Label();
			label1.Font = new Font("Tahoma", 12F, FontStyle.Regular);
			label1.Location = new Point(10, 10);
			label1.Size = new Size(ClientSize.Width - 20, 55);
			label1.Text = Msg;
			label1.TextAlign = ContentAlignment.MiddleCenter;
			Controls.Add(label1);

			// Left centres the row. For three buttons the row is 3 * 90 - 10 = 260 wide, so Left
			// is (300 - 260) / 2 = 20. For one button it is (300 - 80) / 2 = 110.
			int Left = (ClientSize.Width - (Results.Length * 90 - 10)) / 2;
			for (int i = 0; i < Results.Length; i++)
			{
				Button Btn = new Button();
				// The caption is the enum name, such as "Yes", which ShowMsg callers see.
				Btn.Text = Results[i].ToString();
				Btn.DialogResult = Results[i];
				Btn.Size = new Size(80, 40);
				Btn.Location = new Point(Left + i * 90, 70);
				Controls.Add(Btn);
			}
		}
	}
}
