/*
 * Erases a chip through shared state on FrmMain.Main. Clic validates the chip, sets LoopIndex,
 * StartValue and CurrentIndex, then sets Mode to "Erase" and Running to true. For the four models
 * named in Loop, one call sends a three-byte command, reads one reply byte and stops. For other
 * chips each call writes 256 bytes of 255 at StartValue + CurrentIndex and advances by 256 until
 * LoopIndex is reached.
 */
using System;

namespace FlashNBurn
{
	public class Erase
	{
		
		
		public static void Loop()
		{
			if (FrmMain.Main.ChipModel == "27SF512" || FrmMain.Main.ChipModel == "W27C512" || FrmMain.Main.ChipModel == "W27E512"  || FrmMain.Main.ChipModel == "27SF256")
			{
				byte [] WriteBuffer = new byte[3];
				WriteBuffer[0] = Convert.ToByte('5');
				WriteBuffer[1] = Convert.ToByte('E');				
				WriteBuffer[2] = Serial.GetChecksum(WriteBuffer);

				// 27SF256 uses a different first byte, so the checksum is recomputed over the new
				// bytes, with the old checksum cleared first.
				if (FrmMain.Main.ChipModel == "27SF256")
				{
					WriteBuffer[0] = Convert.ToByte('6');
					WriteBuffer[1] = Convert.ToByte('E');
					WriteBuffer[2] = 0;
					WriteBuffer[2] = Serial.GetChecksum(WriteBuffer);
				}
				
				Serial.Write(WriteBuffer);
				// On both paths a reply byte of 79 counts as success, and any other byte is logged
				// as not erased.
				if (Serial.ReadByte() != 79) FrmMain.Main.Log_This("Chip NOT ERASED");
				else FrmMain.Main.Log_This("Erase successful");
				// This path stops after a single call, whatever the reply.
				FrmMain.Main.DisableRunning();
			}
			else
			{
		
			if (FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex)
			{
				FrmMain.Main.progressBar1.Value = (FrmMain.Main.CurrentIndex * 100) / FrmMain.Main.LoopIndex;

				string TempStr = (FrmMain.Main.CurrentIndex + FrmMain.Main.StartValue).ToString("X4");
				byte AddressHigh = Byte.Parse(TempStr[0].ToString() + TempStr[1].ToString(), System.Globalization.NumberStyles.HexNumber);
				byte AddressLow  = Byte.Parse(TempStr[2].ToString() + TempStr[3].ToString(), System.Globalization.NumberStyles.HexNumber);
				
				int CodeStart = 5;
				
				// The write frame holds 5 header bytes (chip byte, 'W', extended byte, address),
				// then 256 data bytes of 255 from CodeStart, then the checksum in slot 261.
				byte [] WriteBuffer = new byte[262];
				
				WriteBuffer[0] = FrmMain.Main.ChipByte;
				WriteBuffer[1] = Convert.ToByte('W');
				WriteBuffer[2] = 0;//Extended Memory.
				WriteBuffer[3] = AddressHigh;
				WriteBuffer[4] = AddressLow;
				for (int i = 0 ; i < 256 ; i ++) WriteBuffer[i + CodeStart] = 255;
				WriteBuffer[261] = Serial.GetChecksum(WriteBuffer);

				Serial.Write(WriteBuffer);
				// On failure the run stops, yet CurrentIndex still moves on by 256 below.
				if (Serial.ReadByte() != 79) 
				{
					FrmMain.Main.Log_This("Chip NOT ERASED");
					FrmMain.Main.Log_This("Stopped at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4"));
					FrmMain.Main.DisableRunning();
				}
				else
				{
					FrmMain.Main.Log_This("Erase successful at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4"));
				}
 
				// The step is fixed at 256 to match the frame, whatever LoopingSize holds.
				FrmMain.Main.CurrentIndex += 256;
			}
			else
				FrmMain.Main.DisableRunning();
			
			
				
		}
	}
		
		public static void Clic()
		{

			if (FrmMain.Main.CheckCompatibility(false))
			{
				FrmMain.Main.LoopIndex = FrmMain.Main.GetChipAddressingLoop();
				
				FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);

				FrmMain.Main.CurrentIndex = 0;

	
				FrmMain.Main.Log_This("Erasing Chip...");

				FrmMain.Main.Mode = "Erase";
				FrmMain.Main.Running = true;
			}
		}
	}
}
