/*
 * Reads a chip's memory over the serial link, one chunk per call, into a buffer held on the main
 * form. Clic sets the loop bound, start address and index, allocates the buffer, then switches the
 * form into "Read_Loop" mode with Running set. Loop must then be called repeatedly: each call
 * sends a six-byte read command, reads LoopingSize bytes and a checksum, checks the checksum,
 * stores the bytes and advances CurrentIndex.
 */
using System;

namespace FlashNBurn
{
	public class Read_Loop
	{
		
		public static void Loop(){
			
			if(FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex){
				
				// Integer percentage; for example, index 256 of 1024 gives 25.
				FrmMain.Main.progressBar1.Value = FrmMain.Main.CurrentIndex * 100 / FrmMain.Main.LoopIndex;
				
				int Address = FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex;
				
				// Four hex digits split into high and low address bytes; for example, 0x1A2B gives
				// 0x1A and 0x2B.
				string startbyte = Address.ToString("X4");
				
				byte AddressHigh = Byte.Parse( startbyte[0].ToString() + startbyte[1].ToString(), System.Globalization.NumberStyles.HexNumber);
				byte AddressLow = Byte.Parse( startbyte[2].ToString() + startbyte[3].ToString(), System.Globalization.NumberStyles.HexNumber);
				
				byte[] Tosend = new byte[6];
				
				Tosend[0] = FrmMain.Main.ChipByte;
				Tosend[1] = Convert.ToByte('R');    //52
				Tosend[2] = 0;                      //00
				Tosend[3] = AddressHigh;            //XX
				Tosend[4] = AddressLow;             //XX
				// The checksum is computed while this last byte is still 0.
				Tosend[5] = Serial.GetChecksum(Tosend);
				
				Serial.Write(Tosend);
				
				byte[] RetAdd = Serial.ReadBytes(FrmMain.Main.LoopingSize); //on recupere les octets du PIC
				
				byte Calculated_Cs =  Serial.GetChecksum(RetAdd);
				
				// The checksum byte follows the data bytes, so it is read after them.
				byte ChecksumRead = Serial.ReadByte();
				
				if( Calculated_Cs == ChecksumRead){
					
					if(FrmMain.Main.checkBox1.Checked) FrmMain.Main.Log_This("Read successful at : 0x"+ (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4"));
					else if(FrmMain.Main.CurrentIndex >= FrmMain.Main.LoopIndex - FrmMain.Main.LoopingSize) {
						
						FrmMain.Main.Log_This("Read successful");
						
					}
				}
				else{
					
					FrmMain.Main.Log_This("Read UNSUCCESFUL at: 0x"+ (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4") +", Checksum : "+Calculated_Cs+" != "+ ChecksumRead);
					
					FrmMain.Main.Reset_File_Infos(true, "**UNSAVED FILE**");
					
					FrmMain.Main.DisableRunning();
					
				}
				
				// The bytes are stored even when the checksum failed.
				for (int i = 0; i < FrmMain.Main.LoopingSize; i++)   	FrmMain.Main.Buffer[FrmMain.Main.CurrentIndex + i] = RetAdd[i]; //on copie les octets dans le buffer FULL
				
				if(FrmMain.Main.checkBox1.Checked){
					
					string ReceivedValues = "Received :" + Environment.NewLine;
					
					int r = 1;
					
					for (int i = 0; i < FrmMain.Main.LoopingSize; i++){
						
						ReceivedValues += RetAdd[i].ToString("X2");
						
						if( (i < FrmMain.Main.LoopingSize-1)) ReceivedValues += ", ";
						
						// Starts a new line after every 16 values, but not after the last one.
						if(r==16) {
							
							if( (i < FrmMain.Main.LoopingSize-1)) ReceivedValues += Environment.NewLine;
							
							r = 1;
						}
						else r++;
						
					}
					FrmMain.Main.Log_This(ReceivedValues);
				}
				
				FrmMain.Main.CurrentIndex += FrmMain.Main.LoopingSize;    //on passe au shunk d'octets suivant,
				
			}
			else{ //si on a atteint le bout on recommence au debut
				
				// The next call starts reading again from the first chunk.
				FrmMain.Main.CurrentIndex = 0;
				
			}
		}
		
		public static void Clic(){
			
			if(FrmMain.Main.CheckCompatibility(false)){
				
				FrmMain.Main.LoopIndex = FrmMain.Main.GetChipAddressingLoop();
				
				FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);
				
				FrmMain.Main.CurrentIndex = 0;
				
				FrmMain.Main.Buffer = new byte[FrmMain.Main.LoopIndex+1];
				
				FrmMain.Main.Log_This("Reading Chip in LOOP...");
				
				FrmMain.Main.Mode = "Read_Loop";
				
				FrmMain.Main.Running = true;
				
			}
		}
		
	}
}
