using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FlashNBurn.Tests
{
	/// <summary>
	/// The main window on a thread of its own with its message loop, as Program.Main runs it; the
	/// tests share it, and the stand-in that stubs/with-device puts on the serial port.
	/// </summary>
	static class Window
	{
		static Window()
		{
			ManualResetEvent Shown = new ManualResetEvent(false);
			Thread Ui = new Thread(() => { FrmMain Form = new FrmMain(); Form.Shown += (s, e) => Shown.Set(); Application.Run(Form); });
			Ui.SetApartmentState(ApartmentState.STA);
			Ui.IsBackground = true;
			Ui.Start();
			Shown.WaitOne();
		}

		public static T On<T>(Func<FrmMain, T> Action)
		{
			return (T)FrmMain.Main.Invoke(Action, FrmMain.Main);
		}

		public static void Until(Func<FrmMain, bool> Condition)
		{
			for (int Wait = 0; !On(Condition); Wait += 20)
			{
				if (Wait > 60000) throw new TimeoutException("The window did not get there: " + On(Main => Main.textBox_Log.Text));
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Waits for the device, selects the chip and its range and clicks the job's button;
		/// returns where the log stood before the click.
		/// </summary>
		public static int Start(int Chip, string ChipEnd, Func<FrmMain, Button> Button)
		{
			Until(Main => Serial.SerialConnected && !Main.SerialTimer.Enabled);
			return On(Main =>
			{
				Main.listBox_Chips.SelectedIndex = -1;
				Main.listBox_Chips.SelectedIndex = Chip;
				if (ChipEnd != null) Main.textBox_ChipEnd.Text = ChipEnd;
				int Length = Main.textBox_Log.TextLength;
				Button(Main).PerformClick();
				return Length;
			});
		}

		/// <summary>
		/// Runs a job as Start does and waits until it ends; returns what it logged.
		/// </summary>
		public static string Run(int Chip, string ChipEnd, Func<FrmMain, Button> Button)
		{
			int From = Start(Chip, ChipEnd, Button);
			Until(Main => !Main.Running);
			return On(Main => Main.textBox_Log.Text.Substring(From));
		}

		/// <summary>
		/// Writes Data to the chip from 0 through the Write button.
		/// </summary>
		public static string Burn(int Chip, byte[] Data)
		{
			On(Main => { Main.Buffer = Data; Main.Reset_File_Infos(false, "test"); return 0; });
			return Run(Chip, null, Main => Main.button_Write);
		}

		public static byte[] ChipImage()
		{
			return File.ReadAllBytes(Environment.GetEnvironmentVariable("PROGRAMMER_IMAGE"));
		}
	}
}
