namespace FlashNBurn
{
    public class Read
    {
        public static void Loop()
        {
            if (FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex) //loop until reach selected END
            {
                FrmMain.Main.SetStartTime();

                //Update ProgressBar
                FrmMain.Main.progressBar1.Value = FrmMain.Main.CurrentIndex * 100 / FrmMain.Main.LoopIndex;

                //Get start address and looping bytes
                string startbyte = (FrmMain.Main.CurrentIndex + FrmMain.Main.StartValue).ToString("X4");
                // Address is formatted as four hex digits and split into a high and a low byte,
                // e.g. 0x1A30 gives 0x1A and 0x30. An address above 0xFFFF gives five digits and
                // only the first four are used.
                byte AddressHigh = byte.Parse(startbyte[0].ToString() + startbyte[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                byte AddressLow = byte.Parse(startbyte[2].ToString() + startbyte[3].ToString(), System.Globalization.NumberStyles.HexNumber);

                byte[] ToSend = new byte[6];
                // The "BMulator" frame has no chip-select byte, so it is five bytes long and the
                // checksum is one position earlier.
                if (Serial.SerialHardware != "BMulator")
                {
                    ToSend[0] = FrmMain.Main.ChipByte; //Select Chip
                    ToSend[1] = System.Convert.ToByte('R'); //Read mode
                    ToSend[2] = 0x00; //Chip Hi
                    ToSend[3] = AddressHigh; //Chip Mid
                    ToSend[4] = AddressLow; //Chip Low
                    // The checksum is the byte sum of the first five bytes, taken while the last
                    // slot is still zero, so the zero adds nothing.
                    ToSend[5] = Serial.GetChecksum(ToSend); //Checksum
                }
                else
                {
                    ToSend = new byte[5];
                    ToSend[0] = System.Convert.ToByte('R'); //Read mode
                    ToSend[1] = 0x00; //Chip Hi
                    ToSend[2] = AddressHigh; //Chip Mid
                    ToSend[3] = AddressLow; //Chip Low
                    ToSend[4] = Serial.GetChecksum(ToSend); //Checksum
                }

                //Try to flush serial
                Serial.Write(ToSend);
                //Read
                // ReadBytes returns all 0xFF on timeout or error.
                byte[] RetAdd = Serial.ReadBytes(FrmMain.Main.LoopingSize);

                //Get checksum of received bytes
                byte RetAddCS = Serial.GetChecksum(RetAdd);
                //Read received checksum
                byte RetAddCSC = Serial.ReadByte();

                //Check if down returned a FF value that would break the build check
                bool DownIsFF = true;
                // An all-0xFF block is what ReadBytes returns on failure, and it is also the
                // content of an erased chip. Such a block is accepted whatever checksum arrives.
                for (int i = 0; i < RetAdd.Length; i++)
                {
                    if (RetAdd[i] != 0xFF) //If there is a single value in the array that isn't FF
                        DownIsFF = false; //Then it's valid
                }

                //Set FF RetAddCS Value to RetAddCSC so build check won't break
                if (DownIsFF) RetAddCS = RetAddCSC;

                //Checksum compare
                if (RetAddCS == RetAddCSC)
                {
                    // With the debug box off, only the last block logs success. The threshold sits
                    // one block before the end.
                    if (FrmMain.Main.checkBox1.Checked)
                        FrmMain.Main.Log_This("Read successful at : 0x" + startbyte + "  (" + FrmMain.Main.GetTimeMillis().ToString() + "ms)");
                    else if (FrmMain.Main.CurrentIndex >= (FrmMain.Main.LoopIndex - FrmMain.Main.LoopingSize))
                        FrmMain.Main.Log_This("Read successful");
                }
                else
                {
                    // On a checksum mismatch the run stops, but the block is still copied into
                    // Buffer below and CurrentIndex still advances.
                    FrmMain.Main.Log_This("Read UNSUCCESFUL at: 0x" + startbyte + ", Checksum : " + RetAddCS.ToString() + " != " + RetAddCSC.ToString() + "  (" + FrmMain.Main.GetTimeMillis().ToString() + "ms)");
                    FrmMain.Main.Reset_File_Infos(true, "**UNSAVED FILE**");
                    FrmMain.Main.DisableRunning();
                }

                //Update Buffer file
                for (int i = 0; i < FrmMain.Main.LoopingSize; i++)
                    FrmMain.Main.Buffer[FrmMain.Main.CurrentIndex + i] = RetAdd[i];

                //Debug stuffs
                if (FrmMain.Main.checkBox1.Checked)
                {
                    string ReceivedValues = "Received :" + System.Environment.NewLine;
                    int ii = 1;
                    for (int i = 0; i < FrmMain.Main.LoopingSize; i++)
                    {
                        //Write received array
                        ReceivedValues += RetAdd[i].ToString("X2");

                        if (i < (FrmMain.Main.LoopingSize - 1)) ReceivedValues += ", ";
                        if (ii != 16) ii++;
                        else
                        {
                            if (i < (FrmMain.Main.LoopingSize - 1)) ReceivedValues += System.Environment.NewLine;
                            ii = 1;
                        }
                    }
                    FrmMain.Main.Log_This(ReceivedValues);
                }

                // Loop is called repeatedly while Running is set, and each call handles one
                // LoopingSize block.
                FrmMain.Main.CurrentIndex += FrmMain.Main.LoopingSize;
            }
            else
            {
                // Reaching the end marks the buffer as an unsaved file and stops the run.
                FrmMain.Main.Reset_File_Infos(true, "**UNSAVED FILE**");
                FrmMain.Main.DisableRunning();
            }
        }

        /// <summary>
        /// Prepares a read run. The per-block work is done by Loop.
        /// </summary>
        public static void Clic()
        {
            //Check if chips mode is correct
            if (FrmMain.Main.CheckCompatibility(false)) 
            {
                //Get looping parameters
                FrmMain.Main.LoopIndex = FrmMain.Main.GetChipAddressingLoop();
                FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);
                FrmMain.Main.CurrentIndex = 0;
                // One byte longer than LoopIndex. Loop writes up to CurrentIndex + LoopingSize -
                // 1, so LoopIndex should be a multiple of LoopingSize.
                FrmMain.Main.Buffer = new byte[FrmMain.Main.LoopIndex + 1]; //Reset Buffer size
                FrmMain.Main.Log_This("Reading Chip...");
                FrmMain.Main.Mode = "Read";
                FrmMain.Main.Running = true;
            }
        }
    }
}
