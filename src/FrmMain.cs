/*
 * Main window of a serial EPROM burner: it keeps the chip choice, the byte buffer and the state of
 * the running job, and hands each job to a class of its own. A job button calls that class's Clic.
 * While Running is true, RunTimer calls that class's Loop once per tick, chosen by the Mode
 * string. SerialTimer calls Serial.Loop every 100 ms. The chip job buttons and range boxes stay
 * disabled until EnableButtonsOnConnect turns them on, and the static Main field gives other code
 * this instance.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FlashNBurn
{
	public class FrmMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set by the constructor, so it holds the last FrmMain that was built.
		/// </summary>
		public static FrmMain Main;

		// Shared state of the running job: each Loop handles one block of LoopingSize bytes at
		// StartValue + CurrentIndex, until CurrentIndex reaches LoopIndex.
		public int LoopingSize = 256;
		public int CurrentIndex = 0;
		public int LoopIndex = 0;
		public int StartValue = 0;
		public byte ChipByte = 0;
		public string ChipModel = "";
		/// <summary>
		/// Starts empty, not null, so CheckCompatibility and Save can test Length at once.
		/// </summary>
		public byte[] Buffer = new byte[0];
		/// <summary>
		/// RunTimer_Tick compares this with six exact strings; any other value, the empty default
		/// included, makes a tick do nothing.
		/// </summary>
		public string Mode = "";
		/// <summary>
		/// Cleared by DisableRunning, which is also what the Stop button calls.
		/// </summary>
		public bool Running = false;
		DateTime StartTime = DateTime.Now;

		// Sizes and codes of the chips, in the order of listBox_Chips. The code is the first byte
		// of each frame; Erase sends '5' and '6' itself for its whole-chip models.
		int[] ChipSizes = { 0x2000, 0x4000, 0x8000, 0x8000, 0x8000, 0x10000, 0x10000, 0x10000, 0x10000 };
		/// <summary>
		/// Indexed by listBox_Chips.SelectedIndex, as ChipSizes is; each char is cast to a byte, so
		/// index 2 (27C256) gives (byte)'3' and a range of 0000-7FFF.
		/// </summary>
		string ChipCodes = "123467555";

		public FrmMain()
		{
			Main = this;
			InitializeComponent();
		}

		public void Log_This(string Text)
		{
			textBox_Log.AppendText(Text + Environment.NewLine);
			// Update repaints the box at once, so lines logged during a long handler show before
			// it returns.
			textBox_Log.Update();
		}

		public void Log_Separator()
		{
			Log_This("----------------------------------------");
		}

		public void EnableButtonsOnConnect()
		{
			// Open, Save, Stop and Converter start enabled, and button_SerialReconnct is not in
			// this list.
			foreach (Control ThisControl in new Control[] { button_Read, button_ReadLoop, button_Blank, button_Erase, button_Write, button_Verify, textBox_ChipStart, textBox_ChipEnd, textBox_BufferStart, textBox_BufferEnd })
				ThisControl.Enabled = true;
		}

		public void DisableRunning()
		{
			Running = false;
		}

		public void SetStartTime()
		{
			StartTime = DateTime.Now;
		}

		public int GetTimeMillis()
		{
			// Milliseconds since the last SetStartTime, truncated to int.
			return (int)(DateTime.Now - StartTime).TotalMilliseconds;
		}

		/// <summary>
		/// Shows the file name, and sets the buffer range to the bytes read from the chip
		/// (LoopIndex of them) or to the whole buffer.
		/// </summary>
		public void Reset_File_Infos(bool FromChip, string FileName)
		{
			label_File.Text = FileName;
			textBox_BufferStart.Text = "0000";
			// From a chip, LoopIndex is the count read, so 0x8000 bytes give an end of 7FFF; from
			// a file, the whole file length is used.
			textBox_BufferEnd.Text = ((FromChip ? LoopIndex : Buffer.Length) - 1).ToString("X4");
		}

		/// <summary>
		/// Logs why a job can't run and returns false: no device, a range box empty or not hex,
		/// and with UseBuffer an empty buffer or a buffer range outside it or longer than the chip
		/// range.
		/// </summary>
		public bool CheckCompatibility(bool UseBuffer)
		{
			string Why = "";
			// Only the first failing check is reported. The parse in the last check is reached
			// only after IsHex has accepted both buffer boxes. Example: a 0x100-byte buffer with
			// end 0100 fails the first half, and a 0000-FFFF buffer range against a 0000-7FFF chip
			// range fails the second, since 0x10000 > 0x8000.
			if (!Serial.SerialConnected) Why = "No device connected";
			else if (!IsHex(textBox_ChipStart.Text) || !IsHex(textBox_ChipEnd.Text)) Why = "Chip range is empty or not hex";
			else if (UseBuffer && Buffer.Length == 0) Why = "Buffer is empty: open a file or read a chip first";
			else if (UseBuffer && (!IsHex(textBox_BufferStart.Text) || !IsHex(textBox_BufferEnd.Text))) Why = "Buffer range is empty or not hex";
			else if (UseBuffer && (int.Parse(textBox_BufferEnd.Text, System.Globalization.NumberStyles.HexNumber) >= Buffer.Length || GetBufferAddressingLoop() > GetChipAddressingLoop()))
				Why = "Buffer range does not fit in the buffer and the chip range";

			if (Why != "") Log_This(Why);
			return Why == "";
		}

		static bool IsHex(string Text)
		{
			int Value;
			// HexNumber takes bare digits with no 0x prefix or sign, and an empty string fails, so
			// a blank box counts as not hex.
			return int.TryParse(Text, System.Globalization.NumberStyles.HexNumber, null, out Value);
		}

		public int GetChipAddressingLoop()
		{
			// Inclusive byte count: 0000 to 7FFF gives 0x8000. int.Parse throws on text that is
			// not hex, so callers check both boxes with IsHex first.
			return int.Parse(textBox_ChipEnd.Text, System.Globalization.NumberStyles.HexNumber) - int.Parse(textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber) + 1;
		}

		public int GetBufferAddressingLoop()
		{
			// Same inclusive count over the buffer boxes: 0000 to 01EF gives 0x1F0.
			return int.Parse(textBox_BufferEnd.Text, System.Globalization.NumberStyles.HexNumber) - int.Parse(textBox_BufferStart.Text, System.Globalization.NumberStyles.HexNumber) + 1;
		}

		/// <summary>
		/// While a job runs, each tick calls the Loop of the class that Mode names.
		/// </summary>
		private void RunTimer_Tick(object sender, EventArgs e)
		{
			// The timer keeps ticking while idle, and this check turns those ticks into no-ops.
			if (!Running) return;
			switch (Mode)
			{
				case "Read": Read.Loop(); break;
				case "Read_Loop": Read_Loop.Loop(); break;
				case "Write": Write.Loop(); break;
				case "Verify": Verify.Loop(); break;
				case "Erase": Erase.Loop(); break;
				case "Blank": Blank.Loop(); break;
			}
		}

		private void listBox_Chips_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Setting SelectedIndex to -1 also raises this event; returning here keeps the chip
			// fields and range boxes unchanged.
			if (listBox_Chips.SelectedIndex < 0) return;
			ChipModel = listBox_Chips.SelectedItem.ToString();
			ChipByte = (byte)ChipCodes[listBox_Chips.SelectedIndex];
			textBox_ChipStart.Text = "0000";
			// Picking a chip always resets the range to the whole chip and overwrites any edited
			// end.
			textBox_ChipEnd.Text = (ChipSizes[listBox_Chips.SelectedIndex] - 1).ToString("X4");
		}

		private void button_Open_Click(object sender, EventArgs e)
		{
			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
			if (Dialog.ShowDialog() == DialogResult.OK)
			{
				Buffer = File.ReadAllBytes(Dialog.FileName);
				// The new buffer replaces the old one, and its range then spans every byte of the
				// file.
				Reset_File_Infos(false, Path.GetFileName(Dialog.FileName));
			}
		}

		private void button_Save_Click(object sender, EventArgs e)
		{
			SaveFileDialog Dialog = new SaveFileDialog();
			Dialog.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
			// An empty buffer skips the dialog altogether.
			if (Buffer.Length > 0 && Dialog.ShowDialog() == DialogResult.OK)
			{
				// Only the buffer range is saved, from start through end inclusive, not the whole
				// buffer.
				using (FileStream Stream = File.Create(Dialog.FileName))
					Stream.Write(Buffer, int.Parse(textBox_BufferStart.Text, System.Globalization.NumberStyles.HexNumber), GetBufferAddressingLoop());
				label_File.Text = Path.GetFileName(Dialog.FileName);
			}
		}

		private void button_Read_Click(object sender, EventArgs e) { Read.Clic(); }
		private void button_ReadLoop_Click(object sender, EventArgs e) { Read_Loop.Clic(); }
		private void button_Blank_Click(object sender, EventArgs e) { Blank.Clic(); }
		private void button_Erase_Click(object sender, EventArgs e) { Erase.Clic(); }
		private void button_Write_Click(object sender, EventArgs e) { Write.Clic(); }
		private void button_Verify_Click(object sender, EventArgs e) { Verify.Clic(); }
		/// <summary>
		/// Stop only clears Running, so the following ticks dispatch nothing.
		/// </summary>
		private void button_Stop_Click(object sender, EventArgs e) { DisableRunning(); }
		private void button_Converter_Click(object sender, EventArgs e) { new FrmHexEditorConverter().Show(); }

		/// <summary>
		/// Closes the port and runs the connect again; the timer goes on retrying until it connects.
		/// </summary>
		private void button_SerialReconnct_Click(object sender, EventArgs e)
		{
			// Errors from Close are swallowed, so the flag reset and the restart still run when
			// the port was not open.
			try { Serial.serial.Close(); } catch { }
			Serial.SerialConnected = false;
			SerialTimer.Start();
			// A direct call makes the first attempt now rather than one timer interval later.
			Serial.Loop(sender, e);
		}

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

		/// <summary>
		/// Public so callers can stop or inspect it; the tests take a disabled SerialTimer together
		/// with SerialConnected as the sign that connecting has finished.
		/// </summary>
		public System.Windows.Forms.Timer SerialTimer;
		private System.Windows.Forms.Timer RunTimer;
		public System.Windows.Forms.ListBox listBox_Chips;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.TextBox textBox_ChipStart;
		public System.Windows.Forms.TextBox textBox_ChipEnd;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.TextBox textBox_BufferStart;
		public System.Windows.Forms.TextBox textBox_BufferEnd;
		public System.Windows.Forms.Button button_Open;
		public System.Windows.Forms.Button button_Save;
		public System.Windows.Forms.Button button_Read;
		public System.Windows.Forms.Button button_ReadLoop;
		public System.Windows.Forms.Button button_Blank;
		public System.Windows.Forms.Button button_Erase;
		public System.Windows.Forms.Button button_Write;
		public System.Windows.Forms.Button button_Verify;
		public System.Windows.Forms.Button button_Stop;
		public System.Windows.Forms.Button button_Converter;
		public System.Windows.Forms.Button button_SerialReconnct;
		public System.Windows.Forms.CheckBox checkBox1;
		public System.Windows.Forms.ProgressBar progressBar1;
		public System.Windows.Forms.Label label_File;
		public System.Windows.Forms.TextBox textBox_Log;

		/// <summary>
		/// Both timers start enabled here, so ticks begin once the message loop runs. The list
		/// items must stay in the same order as ChipSizes and ChipCodes.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.SerialTimer = new System.Windows.Forms.Timer(this.components);
			this.RunTimer = new System.Windows.Forms.Timer(this.components);
			this.listBox_Chips = new System.Windows.Forms.ListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.textBox_ChipStart = new System.Windows.Forms.TextBox();
			this.textBox_ChipEnd = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox_BufferStart = new System.Windows.Forms.TextBox();
			this.textBox_BufferEnd = new System.Windows.Forms.TextBox();
			this.button_Open = new System.Windows.Forms.Button();
			this.button_Save = new System.Windows.Forms.Button();
			this.button_Read = new System.Windows.Forms.Button();
			this.button_ReadLoop = new System.Windows.Forms.Button();
			this.button_Blank = new System.Windows.Forms.Button();
			this.button_Erase = new System.Windows.Forms.Button();
			this.button_Write = new System.Windows.Forms.Button();
			this.button_Verify = new System.Windows.Forms.Button();
			this.button_Stop = new System.Windows.Forms.Button();
			this.button_Converter = new System.Windows.Forms.Button();
			this.button_SerialReconnct = new System.Windows.Forms.Button();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label_File = new System.Windows.Forms.Label();
			this.textBox_Log = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
//
// SerialTimer
//
			this.SerialTimer.Enabled = true;
			this.SerialTimer.Interval = 100;
			this.SerialTimer.Tick += new System.EventHandler(Serial.Loop);
//
// RunTimer
//
			this.RunTimer.Enabled = true;
			this.RunTimer.Interval = 1;
			this.RunTimer.Tick += new System.EventHandler(this.RunTimer_Tick);
//
// listBox_Chips
//
			this.listBox_Chips.Items.AddRange(new object[] { "2764", "27C128", "27C256", "AT29C256", "27SF256", "27C512", "W27C512", "27SF512", "W27E512" });
			this.listBox_Chips.Location = new System.Drawing.Point(12, 12);
			this.listBox_Chips.Name = "listBox_Chips";
			this.listBox_Chips.Size = new System.Drawing.Size(120, 134);
			this.listBox_Chips.TabIndex = 0;
			this.listBox_Chips.SelectedIndexChanged += new System.EventHandler(this.listBox_Chips_SelectedIndexChanged);
//
// label1
//
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(140, 15);
			this.label1.Name = "label1";
			this.label1.TabIndex = 1;
			this.label1.Text = "Chip range (hex) :";
//
// textBox_ChipStart, textBox_ChipEnd
//
			this.textBox_ChipStart.Enabled = false;
			this.textBox_ChipStart.Location = new System.Drawing.Point(250, 12);
			this.textBox_ChipStart.Name = "textBox_ChipStart";
			this.textBox_ChipStart.Size = new System.Drawing.Size(60, 20);
			this.textBox_ChipStart.TabIndex = 2;
			this.textBox_ChipEnd.Enabled = false;
			this.textBox_ChipEnd.Location = new System.Drawing.Point(316, 12);
			this.textBox_ChipEnd.Name = "textBox_ChipEnd";
			this.textBox_ChipEnd.Size = new System.Drawing.Size(60, 20);
			this.textBox_ChipEnd.TabIndex = 3;
//
// label2
//
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(140, 41);
			this.label2.Name = "label2";
			this.label2.TabIndex = 4;
			this.label2.Text = "Buffer range (hex) :";
//
// textBox_BufferStart, textBox_BufferEnd
//
			this.textBox_BufferStart.Enabled = false;
			this.textBox_BufferStart.Location = new System.Drawing.Point(250, 38);
			this.textBox_BufferStart.Name = "textBox_BufferStart";
			this.textBox_BufferStart.Size = new System.Drawing.Size(60, 20);
			this.textBox_BufferStart.TabIndex = 5;
			this.textBox_BufferEnd.Enabled = false;
			this.textBox_BufferEnd.Location = new System.Drawing.Point(316, 38);
			this.textBox_BufferEnd.Name = "textBox_BufferEnd";
			this.textBox_BufferEnd.Size = new System.Drawing.Size(60, 20);
			this.textBox_BufferEnd.TabIndex = 6;
//
// Buttons: two rows of six; the chip jobs wait for a connected device
//
			this.button_Open.Location = new System.Drawing.Point(140, 70);
			this.button_Open.Name = "button_Open";
			this.button_Open.Text = "Open";
			this.button_Open.Click += new System.EventHandler(this.button_Open_Click);
			this.button_Save.Location = new System.Drawing.Point(220, 70);
			this.button_Save.Name = "button_Save";
			this.button_Save.Text = "Save";
			this.button_Save.Click += new System.EventHandler(this.button_Save_Click);
			this.button_Read.Enabled = false;
			this.button_Read.Location = new System.Drawing.Point(300, 70);
			this.button_Read.Name = "button_Read";
			this.button_Read.Text = "Read";
			this.button_Read.Click += new System.EventHandler(this.button_Read_Click);
			this.button_ReadLoop.Enabled = false;
			this.button_ReadLoop.Location = new System.Drawing.Point(380, 70);
			this.button_ReadLoop.Name = "button_ReadLoop";
			this.button_ReadLoop.Text = "Read Loop";
			this.button_ReadLoop.Click += new System.EventHandler(this.button_ReadLoop_Click);
			this.button_Blank.Enabled = false;
			this.button_Blank.Location = new System.Drawing.Point(460, 70);
			this.button_Blank.Name = "button_Blank";
			this.button_Blank.Text = "Blank";
			this.button_Blank.Click += new System.EventHandler(this.button_Blank_Click);
			this.button_Erase.Enabled = false;
			this.button_Erase.Location = new System.Drawing.Point(540, 70);
			this.button_Erase.Name = "button_Erase";
			this.button_Erase.Text = "Erase";
			this.button_Erase.Click += new System.EventHandler(this.button_Erase_Click);
			this.button_Write.Enabled = false;
			this.button_Write.Location = new System.Drawing.Point(140, 99);
			this.button_Write.Name = "button_Write";
			this.button_Write.Text = "Write";
			this.button_Write.Click += new System.EventHandler(this.button_Write_Click);
			this.button_Verify.Enabled = false;
			this.button_Verify.Location = new System.Drawing.Point(220, 99);
			this.button_Verify.Name = "button_Verify";
			this.button_Verify.Text = "Verify";
			this.button_Verify.Click += new System.EventHandler(this.button_Verify_Click);
			this.button_Stop.Location = new System.Drawing.Point(300, 99);
			this.button_Stop.Name = "button_Stop";
			this.button_Stop.Text = "Stop";
			this.button_Stop.Click += new System.EventHandler(this.button_Stop_Click);
			this.button_Converter.Location = new System.Drawing.Point(380, 99);
			this.button_Converter.Name = "button_Converter";
			this.button_Converter.Text = "Converter";
			this.button_Converter.Click += new System.EventHandler(this.button_Converter_Click);
			this.button_SerialReconnct.Enabled = false;
			this.button_SerialReconnct.Location = new System.Drawing.Point(460, 99);
			this.button_SerialReconnct.Name = "button_SerialReconnct";
			this.button_SerialReconnct.Size = new System.Drawing.Size(155, 23);
			this.button_SerialReconnct.Text = "Reconnect";
			this.button_SerialReconnct.Click += new System.EventHandler(this.button_SerialReconnct_Click);
//
// checkBox1
//
			this.checkBox1.AutoSize = true;
			this.checkBox1.Location = new System.Drawing.Point(140, 128);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Text = "Debug";
//
// progressBar1
//
			this.progressBar1.Location = new System.Drawing.Point(12, 152);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(603, 16);
//
// label_File
//
			this.label_File.AutoSize = true;
			this.label_File.Location = new System.Drawing.Point(12, 174);
			this.label_File.Name = "label_File";
			this.label_File.Text = "No file";
//
// textBox_Log
//
			this.textBox_Log.Location = new System.Drawing.Point(12, 192);
			this.textBox_Log.Multiline = true;
			this.textBox_Log.Name = "textBox_Log";
			this.textBox_Log.ReadOnly = true;
			this.textBox_Log.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox_Log.Size = new System.Drawing.Size(603, 250);
//
// FrmMain
//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(627, 454);
			this.Controls.AddRange(new System.Windows.Forms.Control[] { this.listBox_Chips, this.label1, this.textBox_ChipStart, this.textBox_ChipEnd, this.label2, this.textBox_BufferStart, this.textBox_BufferEnd,
				this.button_Open, this.button_Save, this.button_Read, this.button_ReadLoop, this.button_Blank, this.button_Erase, this.button_Write, this.button_Verify, this.button_Stop, this.button_Converter, this.button_SerialReconnct,
				this.checkBox1, this.progressBar1, this.label_File, this.textBox_Log });
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "FrmMain";
			this.Text = "EPROM Burner";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		/// <summary>
		/// Owns both timers, so Dispose releases them with the form.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
	}
}
