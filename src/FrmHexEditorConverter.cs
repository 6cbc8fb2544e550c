/*
 * Shows the same bytes in three forms: hex in textBox1, decimal in textBox2 and characters in
 * textBox3. Editing a box parses its text into a byte array, and that box's TextChanged handler
 * rewrites the other two boxes from the array. Hex and decimal are written as comma-separated
 * lists that the matching parser reads back. Characters map to bytes through their codes, using
 * Latin-1.
 */
using System;

namespace FlashNBurn
{
	public class FrmHexEditorConverter : System.Windows.Forms.Form
	{
	
		private void textBox1_TextChanged(object sender, System.EventArgs e)
		{
			byte [] Tableau = HexToBytesArray(textBox1.Text);
			// Latin-1 gives exactly one char per byte, so PhraseD lines up with Tableau by index,
			// and each char's code is its byte, as CharToBytesArray reads it back.
			char [] PhraseD = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(Tableau, 0, Tableau.Length).ToCharArray();
			string Phrase = "";
			string PhraseChar = "";

			for (int i = 0 ; i < Tableau.Length ; i++)
			{
				// Builds a decimal list, so {65, 66} gives "65, 66".
				Phrase += Tableau[i].ToString();
				PhraseChar += PhraseD[i].ToString();
				if (i != Tableau.Length - 1) Phrase += ", ";
			}

			textBox2.Text = Phrase;
			textBox3.Text = PhraseChar;
		}
		
		private void textBox2_TextChanged(object sender, System.EventArgs e)
		{
			byte [] Tableau = DecToBytesArray(textBox2.Text);
			char [] PhraseD = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(Tableau, 0, Tableau.Length).ToCharArray();
			string Phrase = "";
			string PhraseChar = "";

			for (int i = 0 ; i < Tableau.Length ; i++)
			{
				// Hex is written without a 0x prefix, so {65, 66} gives "41, 42", which
				// HexToBytesArray reads back.
				Phrase += Tableau[i].ToString("X2");
				PhraseChar += PhraseD[i].ToString();
				if (i != Tableau.Length - 1) Phrase += ", ";
			}

			textBox1.Text = Phrase;
			textBox3.Text = PhraseChar;	
		}
		
		
		private void textBox3_TextChanged(object sender, System.EventArgs e)
		{
			// Convert.ToByte throws OverflowException for any char above 255.
			byte [] Tableau = CharToBytesArray(textBox3.Text);
			string Phrase = "";
			string PhraseDec = "";

			for (int i = 0 ; i < Tableau.Length ; i++)
			{
				Phrase += Tableau[i].ToString("X2");
				PhraseDec += Tableau[i].ToString();
				if (i != Tableau.Length - 1)
				{
					Phrase += ", ";
					PhraseDec += ", ";
				}
			}

			textBox1.Text = Phrase;
			textBox2.Text = PhraseDec;	

		}
		
		/// <summary>
		/// Strips "0x", commas and spaces, then takes two hex digits per byte: "0x41, 0x42" becomes
		/// "4142" and then {0x41, 0x42}. An odd trailing digit is dropped, because the length is
		/// halved rounding down. A digit that is not hex makes Byte.Parse throw.
		/// </summary>
		private byte[] HexToBytesArray(string This)
		{
			This = This.Replace("0x", "");
			This = This.Replace(",", "");
			This = This.Replace(" ", "");
			
			byte [] Buffer = new byte[This.Length / 2];

			for (int i = 0 ; i < Buffer.Length ; i++)
			{
				Buffer[i] = Byte.Parse(This.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
				if (This.Length > 2) This = This.Substring(2);
				else This = "";
			}

			return Buffer;
	
		}

		/// <summary>
		/// Splits on commas after removing spaces: "65, 66" gives {65, 66}. Each item must be 0 to
		/// 255; empty items are skipped, so "" gives {} and "65," gives {65}.
		/// </summary>
		private byte[] DecToBytesArray(string This)
		{
			This = This.Replace(" ", "");
			string [] TextArray = This.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			byte [] Buffer = new byte[TextArray.Length];
				
			for (int i = 0 ; i < TextArray.Length ; i++)
				Buffer[i] = Byte.Parse(TextArray[i]);

			return Buffer;
		}
		
		
		private byte[] CharToBytesArray (string This)
		{
			byte [] Buffer = new byte[This.Length];

			for (int i = 0 ; i < This.Length ; i++)
				Buffer[i] = Convert.ToByte(This[i]);

			return Buffer;
		}
		
		/// <summary>
		/// Disposes the designer components container before the base form.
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
		
		
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox3;
		private System.Windows.Forms.Label label3;
		
		/// <summary>
		/// Builds the three labelled boxes and subscribes each box to its TextChanged handler
		/// above.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmHexEditorConverter));
			this.label1 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox3 = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
//
// label1
//
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(14, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(98, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Hexdecimal Value :";
//
// textBox1
//
			this.textBox1.Location = new System.Drawing.Point(118, 6);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(154, 20);
			this.textBox1.TabIndex = 1;
			this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
//
// textBox2
//
			this.textBox2.Location = new System.Drawing.Point(118, 29);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(154, 20);
			this.textBox2.TabIndex = 3;
			this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
//
// label2
//
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(31, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(81, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Decimal Value :";
//
// textBox3
//
			this.textBox3.Location = new System.Drawing.Point(118, 52);
			this.textBox3.Name = "textBox3";
			this.textBox3.Size = new System.Drawing.Size(154, 20);
			this.textBox3.TabIndex = 5;
			this.textBox3.TextChanged += new System.EventHandler(this.textBox3_TextChanged);
//
// label3
//
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(42, 55);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(70, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "ASCII Value :";
//
// FrmHexEditorConverter
//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 76);
			this.Controls.Add(this.textBox3);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FrmHexEditorConverter";
			this.Text = "Hex Editor - Converter";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		private System.ComponentModel.IContainer components = null;

		public FrmHexEditorConverter()
		{
			InitializeComponent();
		}
	}
}
