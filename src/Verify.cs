/*
 * Reads the chip back block by block and compares it with FrmMain.Main.Buffer. The run stops at
 * the first checksum error or mismatching block. Clic sets the range, resets CurrentIndex and
 * raises Running with Mode "Verify". Loop then handles one LoopingSize block per call and advances
 * CurrentIndex until it reaches LoopIndex. Unlike Read, the request frame here always includes the
 * chip-select byte.
 */
namespace FlashNBurn
{
    public class Verify
    {
        public static void Loop()
        {
            // The buffer is indexed from 0 by CurrentIndex, while the chip address adds StartValue
            // to it.
            if (FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex) //loop until reach selected END
            {
                //Update ProgressBar
                FrmMain.Main.progressBar1.Value = FrmMain.Main.CurrentIndex * 100 / FrmMain.Main.LoopIndex;

                //Get start address and looping bytes
                string startbyte = (FrmMain.Main.CurrentIndex + FrmMain.Main.StartValue).ToString("X4");
                // The address is written as four hex digits and split into two bytes. For example,
                // start 0x8000 plus index 0x100 gives "8100", so the high byte is 0x81 and the low
                // byte is 0x00.
                byte AddressHigh = byte.Parse(startbyte[0].ToString() + startbyte[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                byte AddressLow = byte.Parse(startbyte[2].ToString() + startbyte[3].ToString(), System.Globalization.NumberStyles.HexNumber);

                byte[] ToSend = new byte[6];
                ToSend[0] = FrmMain.Main.ChipByte; //Select Chip
                ToSend[1] = System.Convert.ToByte('R'); //Read mode
                ToSend[2] = 0x00; //Chip Hi
                ToSend[3] = AddressHigh; //Chip Mid
                ToSend[4] = AddressLow; //Chip Low
                // ToSend[5] is still 0 here, so the checksum is the sum of the five bytes before
                // it.
                ToSend[5] = Serial.GetChecksum(ToSend); //Checksum

                Serial.Write(ToSend);

                //Read
                byte[] RetAdd = Serial.ReadBytes(FrmMain.Main.LoopingSize);

                //Get checksum of received bytes
                byte RetAddCS = Serial.GetChecksum(RetAdd);
                //Read received checksum
                byte RetAddCSC = Serial.ReadByte();

                //Checksum compare
                if (RetAddCS != RetAddCSC)
                {
                    // A checksum error stops the run before this block's data is compared.
                    FrmMain.Main.Log_This("Checksum Error at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4") + ", Checksum : " + RetAddCS.ToString() + " != " + RetAddCSC.ToString());
                    // Returning here skips the CurrentIndex advance, so the failed block is
                    // neither compared nor passed over.
                    FrmMain.Main.DisableRunning();
                    return;
                }

                //Verify values
                bool verif = true;
                // The loop runs over the whole block, so this ends up holding the last mismatching
                // address in the block, not the first.
                int NoOkAdd = 0;
                for (int i = 0; i < FrmMain.Main.LoopingSize; i++)
                {
                    //Compare with file; chip bytes past the end of the buffer don't match it
                    if (FrmMain.Main.CurrentIndex + i >= FrmMain.Main.Buffer.Length || FrmMain.Main.Buffer[FrmMain.Main.CurrentIndex + i] != RetAdd[i])
                    {
                        NoOkAdd = FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex + i;
                        verif = false;
                    }
                }

                if (!verif)
                {
                    FrmMain.Main.Log_This("Chip NOT SAME AS BUFFER");
                    FrmMain.Main.Log_This("Stopped at : 0x" + NoOkAdd.ToString("X4"));
                    // Moving CurrentIndex to the end makes any further Loop call take the
                    // finishing branch.
                    FrmMain.Main.CurrentIndex = FrmMain.Main.LoopIndex;
                    FrmMain.Main.DisableRunning();
                }
                else
                {
                    // With the debug box off, only the final block logs success. That is the one
                    // whose index is within LoopingSize of LoopIndex.
                    if (FrmMain.Main.checkBox1.Checked)
                        FrmMain.Main.Log_This("Verify successful at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4"));
                    else if (FrmMain.Main.CurrentIndex >= (FrmMain.Main.LoopIndex - FrmMain.Main.LoopingSize))
                        FrmMain.Main.Log_This("Verify successful");
                }
                FrmMain.Main.CurrentIndex += FrmMain.Main.LoopingSize;
            }
            else
            {
                // Reaching LoopIndex ends the run without a final summary line.
                FrmMain.Main.DisableRunning();
            }
        }

        /// <summary>
        /// The buffer is not reallocated here, so the comparison uses whatever Buffer holds from
        /// the last read or loaded file.
        /// </summary>
        public static void Clic()
        {
            //Check if chips mode is correct
            if (FrmMain.Main.CheckCompatibility(true))
            {
                //Get looping parameters
                FrmMain.Main.LoopIndex = FrmMain.Main.GetChipAddressingLoop();
                FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);
                FrmMain.Main.CurrentIndex = 0;
                FrmMain.Main.Log_This("Verify Chip...");

                FrmMain.Main.Mode = "Verify";
                FrmMain.Main.Running = true;
            }
        }
    }
}
