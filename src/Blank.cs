/*
 * Runs a blank check over a chip range through shared state on FrmMain.Main. Clic validates the
 * chip, sets LoopIndex, StartValue and CurrentIndex, then sets Mode to "Blank" and Running to
 * true, and Loop is then called once per block. Each call requests LoopingSize bytes at StartValue
 * + CurrentIndex over Serial, verifies the reply checksum and checks that every byte is 255. It
 * stops through DisableRunning on a checksum error, on a byte that is not blank or at the end of
 * the range.
 */
using System;

namespace FlashNBurn
{
	public class Blank
	{
		public static void Loop ()
		{
			if (FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex)
			{
				// Percent done: CurrentIndex 0x4000 of LoopIndex 0x10000 gives 25.
				FrmMain.Main.progressBar1.Value = (FrmMain.Main.CurrentIndex * 100) / FrmMain.Main.LoopIndex;

				// The address is printed as four hex digits and split into two bytes: 0x12AB gives
				// high 0x12 and low 0xAB.
				string TempStr = (FrmMain.Main.CurrentIndex + FrmMain.Main.StartValue).ToString("X4");
				byte AddressHigh = Byte.Parse(TempStr[0].ToString() + TempStr[1].ToString(), System.Globalization.NumberStyles.HexNumber);
				byte AddressLow  = Byte.Parse(TempStr[2].ToString() + TempStr[3].ToString(), System.Globalization.NumberStyles.HexNumber);
			
				// The read request holds the chip byte, 'R', the extended byte, the address high
				// and low bytes, and then a checksum taken while the last slot is still 0.
				byte [] WriteBuffer = new byte[6];
			
				WriteBuffer[0] = FrmMain.Main.ChipByte;
				WriteBuffer[1] = Convert.ToByte('R');
				WriteBuffer[2] = 0;//Extended Memory.
				WriteBuffer[3] = AddressHigh;
				WriteBuffer[4] = AddressLow;
				WriteBuffer[5] = Serial.GetChecksum(WriteBuffer);
				
				Serial.Write(WriteBuffer);

				// The reply is LoopingSize data bytes followed by one checksum byte. On a mismatch
				// the run stops without advancing CurrentIndex.
				byte [] Buffer = Serial.ReadBytes(FrmMain.Main.LoopingSize);
				byte Checksum = Serial.GetChecksum(Buffer);
				byte ReadChecksum = Serial.ReadByte();

				if (Checksum != ReadChecksum)
				{
					FrmMain.Main.Log_This("Checksum Error at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4") + ", Checksum : " + Checksum.ToString() + " != " + ReadChecksum.ToString());
					FrmMain.Main.DisableRunning();
					return;
				}
				
				bool IsBlank = true;
				int NotBlankOn = 0 ;
				// The scan does not break, so NotBlankOn ends at the last byte in the block that
				// is not 255.
				for (int i = 0 ; i < FrmMain.Main.LoopingSize ; i ++)
				{
					if (Buffer[i] != 255)
					{
						Console.WriteLine(Buffer[i]);
						NotBlankOn = FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex + i;
						IsBlank = false;
					}
				}
				if (IsBlank == false)
				{
					FrmMain.Main.Log_This("Chip NOT BLANK");
					FrmMain.Main.Log_This("Stopped at : 0x" + NotBlankOn.ToString("X4"));
					// Pushing CurrentIndex to LoopIndex ends the range, though the increment below
					// still runs afterwards.
					FrmMain.Main.CurrentIndex = FrmMain.Main.LoopIndex;
					FrmMain.Main.DisableRunning();

				}
				else
				{
					// With checkBox1 ticked, each block is logged. Otherwise "Chip is Blank" is
					// logged once, on the last block: with LoopIndex 0x10000 and LoopingSize
					// 0x100, only 0xFF00 reaches 0xFF00.
					if (FrmMain.Main.checkBox1.Checked) FrmMain.Main.Log_This("Blank successful at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4"));
					else if (FrmMain.Main.CurrentIndex >= FrmMain.Main.LoopIndex - FrmMain.Main.LoopingSize) FrmMain.Main.Log_This("Chip is Blank");
				}

				FrmMain.Main.CurrentIndex += FrmMain.Main.LoopingSize;
			}
			else
				FrmMain.Main.DisableRunning();
		}
		
		/// <summary>
		/// Runs only when CheckCompatibility(false) passes. textBox_ChipStart must hold hex digits,
		/// or int.Parse throws.
		/// </summary>
		public static void Clic()
		{

			if (FrmMain.Main.CheckCompatibility(false))
			{
				FrmMain.Main.LoopIndex = FrmMain.Main.GetChipAddressingLoop();
				
				FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);

				FrmMain.Main.CurrentIndex = 0;
			
				FrmMain.Main.Log_This("Blank Check Chip...");

				FrmMain.Main.Mode = "Blank";
				FrmMain.Main.Running = true;
			}
		}
	}
}
