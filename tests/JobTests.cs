/*
 * End-to-end tests that drive the shared main window through Window: they click the same buttons a
 * user would, then read back the log, the buffer and the chip image file. Window.Burn first writes
 * a known pattern with the Write job, so later Read, Blank, Erase and Verify runs have known chip
 * contents to check. The tests share one window and one device link and run one at a time, so each
 * test selects its chip again and looks only at the log written after its own click.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FlashNBurn.Tests
{
	public class JobTests
	{
		/// <summary>
		/// Indexes into listBox_Chips: 2 is the 27C256 with code '3' and 4 is the 27SF256 with code
		/// '6', both 0x8000 bytes.
		/// </summary>
		const int Chip27C256 = 2, Chip27SF256 = 4;

		static byte[] Pattern(int Size)
		{
			byte[] Data = new byte[Size];
			// Index times 7 plus the block number, so no two 256-byte blocks are alike. Byte 0x101
			// is 0x707 + 1, truncated to 0x08, and the pattern starts 00, 07, 0E. Pattern(0x1F0)
			// equals the first 0x1F0 bytes of Pattern(0x8000).
			for (int i = 0; i < Size; i++) Data[i] = (byte)(i * 7 + i / 256);
			return Data;
		}

		[Fact]
		public void MainWindowOpensWithTheChipList()
		{
			Assert.True(Window.On(Main => Main.Visible));
			Assert.Equal(new[] { "2764", "27C128", "27C256", "AT29C256", "27SF256", "27C512", "W27C512", "27SF512", "W27E512" },
				Window.On(Main => Main.listBox_Chips.Items.Cast<string>().ToArray()));
		}

		[Fact]
		public void ConverterTurnsHexIntoDecimalAndAscii()
		{
			string[] Boxes = Window.On(Main =>
			{
				Main.button_Converter.PerformClick();
				// Last takes the converter form that this click has just opened, even when other
				// forms are open.
				Form Converter = Application.OpenForms.OfType<FrmHexEditorConverter>().Last();
				Func<string, string, string> Type = (Box, Text) =>
				{
					Converter.Controls[Box].Text = Text;
					return string.Join(" | ", new[] { "textBox1", "textBox2", "textBox3" }.Select(Name => Converter.Controls[Name].Text));
				};
				// Each Type call sets one box, then reads all three after the change handlers have
				// run. The results expect hex C8 to become 200 and U+00C8, and a trailing comma
				// typed into the decimal box to leave the other boxes at those values.
				string[] Texts = { Type("textBox1", "41, 42"), Type("textBox1", "41, C8"), Type("textBox2", "65, 200,"), Type("textBox1", ""), Converter.Icon == null ? "" : "icon" };
				Converter.Close();
				return Texts;
			});
			Assert.Equal(new[] { "41, 42 | 65, 66 | AB", "41, C8 | 65, 200 | A\u00C8", "41, C8 | 65, 200, | A\u00C8", " |  | ", "icon" }, Boxes);
		}

		[Fact]
		public void ConnectsToTheDeviceAndEnablesTheButtons()
		{
			// The log must then hold the version line built from the device's answer: hardware id
			// 5, minor 2, revision 'A'.
			Window.Until(Main => Serial.SerialConnected && !Main.SerialTimer.Enabled);
			Assert.Contains(" V 5.2.A CONNECTED", Window.On(Main => Main.textBox_Log.Text));
			Assert.True(Window.On(Main => Main.button_Read.Enabled && Main.button_Write.Enabled && Main.textBox_ChipEnd.Enabled && Main.button_SerialReconnct.Enabled));
		}

		[Fact]
		public void ReconnectClosesThePortAndConnectsAgain()
		{
			string Log = Window.Run(Chip27C256, null, Main => Main.button_SerialReconnct);
			Assert.Contains("CONNECTED", Log);
			Assert.True(Serial.SerialConnected && Serial.serial.IsOpen);
			// The asserts expect connecting to select 27SF512 at index 7, replacing the 27C256
			// that Run chose.
			Assert.Equal(7, Window.On(Main => Main.listBox_Chips.SelectedIndex));
			Assert.Equal("27SF512", Window.On(Main => Main.ChipModel));
		}

		[Fact]
		public void ChoosingAChipSetsItsModelCodeAndRange()
		{
			string[] Chip = Window.On(Main =>
			{
				Main.listBox_Chips.SelectedIndex = Chip27SF256;
				return new[] { Main.ChipModel, ((char)Main.ChipByte).ToString(), Main.textBox_ChipStart.Text, Main.textBox_ChipEnd.Text };
			});
			// The "6" and "7FFF" come from ChipCodes[4] and from ChipSizes[4] - 1.
			Assert.Equal(new[] { "27SF256", "6", "0000", "7FFF" }, Chip);
		}

		[Fact]
		public void ReadFillsTheBufferWithTheChip()
		{
			Window.Burn(Chip27C256, Pattern(0x8000));
			string Log = Window.Run(Chip27C256, null, Main => Main.button_Read);
			Assert.Contains("Read successful", Log);
			Assert.Equal(Pattern(0x8000), Window.On(Main => Main.Buffer.Take(0x8000).ToArray()));
			// The label and range show a read from the chip: a LoopIndex of 0x8000 gives an end of
			// 7FFF.
			Assert.Equal(new[] { "**UNSAVED FILE**", "0000", "7FFF" }, Window.On(Main => new[] { Main.label_File.Text, Main.textBox_BufferStart.Text, Main.textBox_BufferEnd.Text }));
		}

		[Fact]
		public void ReadLoopReadsAgainUntilStop()
		{
			// An end of 01FF makes each pass two 256-byte blocks; the wait is for at least three
			// passes logged after the click.
			int From = Window.Start(Chip27C256, "01FF", Main => Main.button_ReadLoop);
			Window.Until(Main => Main.textBox_Log.Text.Substring(From).Split(new[] { "Read successful" }, StringSplitOptions.None).Length > 3);
			Assert.True(Window.On(Main => Main.Running));
			Window.On(Main => { Main.button_Stop.PerformClick(); return 0; });
			int Stopped = Window.On(Main => Main.textBox_Log.TextLength);
			// With no log growth for 200 ms after Stop, no further Loop calls ran.
			System.Threading.Thread.Sleep(200);
			Assert.Equal(Stopped, Window.On(Main => Main.textBox_Log.TextLength));
			Assert.False(Window.On(Main => Main.Running));
		}

		[Fact]
		public void BlankCheckFindsABlankChipAndTheFirstWrittenByte()
		{
			// Erasing first leaves the chip all 0xFF, so Blank must report it blank.
			Window.Run(Chip27SF256, null, Main => Main.button_Erase);
			Assert.Contains("Chip is Blank", Window.Run(Chip27SF256, null, Main => Main.button_Blank));

			byte[] Data = Enumerable.Repeat((byte)0xFF, 0x200).ToArray();
			// A single zero byte in the second block, where Blank must stop; the buffer should
			// still equal Data afterwards.
			Data[0x123] = 0x00;
			Window.Burn(Chip27SF256, Data);
			string Log = Window.Run(Chip27SF256, null, Main => Main.button_Blank);
			Assert.Contains("Chip NOT BLANK" + Environment.NewLine + "Stopped at : 0x0123", Log);
			Assert.Equal(Data, Window.On(Main => Main.Buffer));
		}

		[Fact]
		public void EraseClearsTheWholeChipWithOneCommand()
		{
			Window.Burn(Chip27SF256, Pattern(0x400));
			Assert.Contains("Erase successful", Window.Run(Chip27SF256, null, Main => Main.button_Erase));
			// The 27SF256 erases with one command, so the whole 64 KiB image reads 0xFF, not only
			// the 0x400 bytes written.
			Assert.All(Window.ChipImage(), Value => Assert.Equal(0xFF, Value));
		}

		[Fact]
		public void EraseOverwritesOtherChipsBlockByBlock()
		{
			Window.Burn(Chip27C256, Pattern(0x400));
			// The 27C256 is cleared block by block over 0000-02FF: three blocks, the last at
			// 0x200. Bytes from 0x300 keep the pattern.
			string Log = Window.Run(Chip27C256, "02FF", Main => Main.button_Erase);
			Assert.Contains("Erase successful at : 0x0200", Log);
			Assert.All(Window.ChipImage().Take(0x300), Value => Assert.Equal(0xFF, Value));
			Assert.Equal(Pattern(0x400).Skip(0x300), Window.ChipImage().Skip(0x300).Take(0x100));
		}

		[Fact]
		public void WriteThenVerifyAndVerifyOfADifferentChip()
		{
			Assert.Contains("Write successful", Window.Burn(Chip27C256, Pattern(0x8000)));
			Assert.Equal(Pattern(0x8000), Window.ChipImage().Take(0x8000));
			Assert.Contains("Verify successful", Window.Run(Chip27C256, null, Main => Main.button_Verify));

			// Flipping one buffer byte makes Verify stop at that address, 0x1234.
			Window.On(Main => Main.Buffer[0x1234] ^= 0xFF);
			string Log = Window.Run(Chip27C256, null, Main => Main.button_Verify);
			Assert.Contains("Chip NOT SAME AS BUFFER" + Environment.NewLine + "Stopped at : 0x1234", Log);

			// The shorter write leaves the chip's first 0x1F0 bytes unchanged, because the pattern
			// is the same there; Verify is still expected to report a mismatch afterwards.
			Assert.Contains("Write successful", Window.Burn(Chip27C256, Pattern(0x1F0)));
			Assert.Equal(Pattern(0x1F0), Window.ChipImage().Take(0x1F0));
			Assert.Contains("Chip NOT SAME AS BUFFER", Window.Run(Chip27C256, null, Main => Main.button_Verify));
		}

		[Fact]
		public void DebugLogsEachBlockAndTheBytesReceived()
		{
			Window.Burn(Chip27C256, Pattern(0x200));
			// checkBox1 is the Debug switch; it adds a line for each block and a dump of the bytes
			// received. It is cleared after the run so that later tests log normally.
			Window.On(Main => Main.checkBox1.Checked = true);
			string Log = Window.Run(Chip27C256, "01FF", Main => Main.button_Read);
			Window.On(Main => Main.checkBox1.Checked = false);
			Assert.Contains("Read successful at : 0x0000", Log);
			Assert.Contains("Read successful at : 0x0100", Log);
			Assert.Contains("Received :" + Environment.NewLine + "00, 07, 0E", Log);
		}

		[Fact]
		public void DeviceSettingsKeepTheLinkInStep()
		{
			Window.Burn(Chip27C256, Pattern(0x100));
			// Debounce and pulse time each send bytes that the device takes without replying. A
			// matching read afterwards shows that the link stayed in step.
			Window.On(Main => { Serial.SetDebounce(0x45); Serial.ChangeAccTime(0x20); return 0; });
			Assert.Contains("Read successful", Window.Run(Chip27C256, "00FF", Main => Main.button_Read));
			Assert.Equal(Pattern(0x100), Window.On(Main => Main.Buffer.Take(0x100).ToArray()));
		}

		[Fact]
		public void MistakesAreLoggedAndNothingRuns()
		{
			// Mode is cleared so the final assert can show that none of the refused clicks started
			// a job.
			Window.On(Main => { Main.Buffer = new byte[0]; Main.Mode = ""; return 0; });
			Assert.Contains("Buffer is empty", Window.Run(Chip27C256, null, Main => Main.button_Write));
			Assert.Contains("Buffer is empty", Window.Run(Chip27C256, null, Main => Main.button_Verify));
			// An empty end box and 7FFG both fail IsHex.
			Assert.Contains("Chip range is empty or not hex", Window.Run(Chip27C256, "", Main => Main.button_Read));
			Assert.Contains("Chip range is empty or not hex", Window.Run(Chip27C256, "7FFG", Main => Main.button_Blank));

			// End 0100 in a 0x100-byte buffer lies one byte past its last index, 0xFF.
			Window.On(Main => { Main.Buffer = new byte[0x100]; Main.Reset_File_Infos(false, "test"); Main.textBox_BufferEnd.Text = "0100"; return 0; });
			Assert.Contains("does not fit", Window.Run(Chip27C256, null, Main => Main.button_Write));
			// A 0000-FFFF buffer range holds 0x10000 bytes, more than the 27C256's 0x8000.
			Window.On(Main => { Main.Buffer = new byte[0x10000]; Main.Reset_File_Infos(false, "test"); return 0; });
			Assert.Contains("does not fit", Window.Run(Chip27C256, null, Main => Main.button_Write));
			// An empty start box is caught before any buffer range is parsed.
			Window.On(Main => Main.textBox_BufferStart.Text = "");
			Assert.Contains("Buffer range is empty or not hex", Window.Run(Chip27C256, null, Main => Main.button_Verify));
			Assert.Equal("", Window.On(Main => Main.Mode));
		}
	}
}
