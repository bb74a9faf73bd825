/*
 * Checks how dialogs register in GlobalFunctions.Dlgs, raise and lower PausePageCount, take their
 * owner and position, and close through LeaveDlg, EndDialog or a pressed button. StoreTest empties
 * the list and zeroes the count before each test, so the expected counts start at zero. Shown
 * handlers read the state while a modal dialog is up and then close it, so ShowDialog returns to
 * the assertions.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DataStore.Tests
{
	public class DialogTests : StoreTest
	{
		[Fact]
		public void ModalDlgIsCentredOwnedAndListedWhileShown()
		{
			DlgBase Owner = new DlgBase();
			// The owner is shown modeless and becomes the newest listed dialog, so SetOwner makes
			// it the owner of the next one.
			Owner.ShowDlg();
			DlgBase Dlg = new DlgBase();
			bool Listed = false;
			int Paused = 0;
			Form OwnedBy = null;
			Point At = Point.Empty;
			Dlg.Shown += delegate
			{
				Listed = GlobalFunctions.Dlgs.Contains(Dlg);
				Paused = GlobalFunctions.PausePageCount;
				OwnedBy = Dlg.Owner;
				At = Dlg.Location;
				Dlg.Close();
			};
			Dlg.ShowDialog();

			Rectangle Area = Screen.PrimaryScreen.WorkingArea;
			Assert.Equal(new Point(Area.Left + (Area.Width - Dlg.Width) / 2, Area.Top + (Area.Height - Dlg.Height) / 2), At);
			Assert.True(Listed);
			// Two dialogs are up at that moment, one count each.
			Assert.Equal(2, Paused);
			Assert.Same(Owner, OwnedBy);
			Assert.DoesNotContain(Dlg, GlobalFunctions.Dlgs);
			// Closing the modal dialog gives back only its own count; the owner's stays until
			// HideDlg.
			Assert.Equal(1, GlobalFunctions.PausePageCount);
			Owner.HideDlg();
			Assert.Equal(0, GlobalFunctions.PausePageCount);
		}

		[Fact]
		public void ShowDlgAndHideDlgShowAModelessDialog()
		{
			DlgBase Dlg = new DlgBase();
			Dlg.ShowDlg();
			Assert.True(Dlg.Visible);
			Assert.False(Dlg.m_Modal);
			Assert.Contains(Dlg, GlobalFunctions.Dlgs);
			Assert.Equal(1, GlobalFunctions.PausePageCount);
			// ShowDlg also sets both pause flags, and HideDlg clears them again below.
			Assert.True(GlobalFunctions.PauseIdleCtrl && GlobalFunctions.LCDSaverPaused);

			Dlg.HideDlg();
			Assert.False(Dlg.Visible);
			Assert.Empty(GlobalFunctions.Dlgs);
			Assert.Equal(0, GlobalFunctions.PausePageCount);
			Assert.False(GlobalFunctions.PauseIdleCtrl || GlobalFunctions.LCDSaverPaused);
		}

		[Fact]
		public void LeaveDlgClicksTheCancelControl()
		{
			DlgBase Dlg = new DlgBase();
			Button Cancel = new Button();
			Cancel.DialogResult = DialogResult.Abort;
			Dlg.Controls.Add(Cancel);
			Dlg.m_BtnCancel = Cancel;
			Dlg.Shown += delegate { Dlg.LeaveDlg(true); };
			// Abort can only come from the Cancel button's DialogResult, which shows that LeaveDlg
			// clicks m_BtnCancel.
			Assert.Equal(DialogResult.Abort, Dlg.ShowDialog());
			Assert.True(Dlg.IsLeaving);

			// A message stays up and only leaves the top
			MyMsgDlg Msg = new MyMsgDlg("Stay", "", MessageBoxButtons.OK);
			bool TopMost = true;
			Msg.Shown += delegate
			{
				Msg.LeaveDlg(true);
				TopMost = Msg.TopMost;
				Msg.ClickBtn(Msg.Controls.OfType<Button>().First());
			};
			Assert.Equal(DialogResult.OK, Msg.ShowDialog());
			// The message was still up after LeaveDlg, and only the OK click closed it.
			Assert.False(TopMost);

			DlgBase NoCancel = new DlgBase();
			// A dialog never shown and without m_BtnCancel still marks itself as leaving.
			NoCancel.LeaveDlg(true);
			Assert.True(NoCancel.IsLeaving);
		}

		[Fact]
		public void MessageDlgChangesTextAndShowsAndHidesItsButton()
		{
			MessageDlg Dlg = new MessageDlg();
			Dlg.ShowDialog();
			// MessageDlg's ShowDialog returns with the dialog still visible and listed.
			Assert.True(Dlg.Visible);
			Assert.Contains(Dlg, GlobalFunctions.Dlgs);
			Label Text = Dlg.Controls.OfType<Label>().First();
			Dlg.ChangeText("Now");
			Assert.Equal("Now", Text.Text);

			int Height = Dlg.Height;
			Dlg.HideBtn();
			Assert.Equal(Height, Dlg.Height);
			Button Btn = new Button();
			// ShowBtn gives the button 80 x 40, centres it, places it 2 pixels under the label and
			// grows the dialog by 30. HideBtn undoes the height change.
			Dlg.ShowBtn(Btn);
			Assert.Equal(new Size(80, 40), Btn.Size);
			Assert.Equal((Dlg.Width - 80) / 2, Btn.Left);
			Assert.Equal(Text.Bottom + 2, Btn.Top);
			Assert.Equal(Height + 30, Dlg.Height);
			Dlg.HideBtn();
			Assert.DoesNotContain(Btn, Dlg.Controls.OfType<Button>());
			Assert.Equal(Height, Dlg.Height);

			Dlg.EndDialog();
			Assert.Equal(DialogResult.OK, Dlg.DialogResult);
			Assert.False(Dlg.Visible);
			Assert.Empty(GlobalFunctions.Dlgs);
		}

		[Fact]
		public void ShowMsgGivesBackTheButtonPressed()
		{
			// The answer is armed first because ShowMsg blocks, and the timer fires inside its
			// modal loop.
			var Seen = AnswerMsg(DialogResult.No);
			Assert.Equal(DialogResult.No, GlobalFunctions.ShowMsg("Keep it?", "Question", MessageBoxButtons.YesNo));
			// Seen follows the control order: the label first, then the buttons in the order of
			// Results.
			Assert.Equal(new[] { "Keep it?", "Yes", "No" }, Seen);
		}
	}
}
