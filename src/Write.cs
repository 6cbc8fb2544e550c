/*
 * Programs the chip from FrmMain.Main.Buffer one block per Loop call. Clic takes the length from
 * the buffer range, sets Mode "Write" and raises Running. Each Loop call builds a fixed-size frame
 * (header, LoopingSize data bytes, checksum in the last slot), sends it, and waits for a single
 * reply byte. The run stops on any reply other than 0x4F. The chip address comes from StartValue
 * and the buffer offset from the buffer-start box, so one buffer region can be written to a
 * different chip region.
 */
using System;

namespace FlashNBurn
{
    public class Write
    {
        #region Write Methods

        /// <summary>
        /// Write Looping method
        /// </summary>
        public static void Loop()
        {
            // CurrentIndex advances by LoopingSize per call, so with LoopIndex 0x300 and 256-byte
            // blocks the calls cover indexes 0x000, 0x100 and 0x200.
            if (FrmMain.Main.CurrentIndex < FrmMain.Main.LoopIndex) //loop until reach selected END
            {
                FrmMain.Main.SetStartTime();

                //Update ProgressBar
                FrmMain.Main.progressBar1.Value = FrmMain.Main.CurrentIndex * 100 / FrmMain.Main.LoopIndex;

                //Get start address and looping bytes
                string startbyte = (FrmMain.Main.CurrentIndex + FrmMain.Main.StartValue).ToString("X4");
                // The four-hex-digit address is split into its high and low bytes, the same way as
                // in Read and Verify.
                byte AddressHigh = byte.Parse(startbyte[0].ToString() + startbyte[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                byte AddressLow = byte.Parse(startbyte[2].ToString() + startbyte[3].ToString(), System.Globalization.NumberStyles.HexNumber);

                //Declare sending array
                int BufferOffset = 5;
                // 262 = 5 header bytes + 256 data bytes + 1 checksum. The size matches the
                // 256-byte LoopingSize set during connection.
                byte[] ToSend = new byte[262]; //[5 + Loop]

                if (Serial.SerialHardware != "BMulator")
                {
                    ToSend[0] = FrmMain.Main.ChipByte;                                      //Select Chip
                    ToSend[1] = System.Convert.ToByte('W');                                 //Write mode
                    ToSend[2] = 0x00;                                                       //Chip Hi
                    ToSend[3] = AddressHigh;                                                //Chip Mid
                    ToSend[4] = AddressLow;                                                 //Chip Low
                }
                else
                {
                    // Without the chip-select byte the header is four bytes, so the data starts
                    // one slot earlier and the checksum moves to index 260.
                    BufferOffset = 4;
                    ToSend = new byte[261]; //[4 + Loop]

                    ToSend[0] = System.Convert.ToByte('W');                                 //Write mode
                    ToSend[1] = 0x00;                                                       //Chip Hi
                    ToSend[2] = AddressHigh;                                                //Chip Mid
                    ToSend[3] = AddressLow;                                                 //Chip Low
                }

                // Parsed on every block, so the box must keep holding a valid hex value for the
                // whole run.
                int BufferStartAddress = int.Parse(FrmMain.Main.textBox_BufferStart.Text, System.Globalization.NumberStyles.HexNumber);

                //Put data in array from Buffer, and 0xFF (erased) past the end of the buffer range
                for (int i = 0; i < FrmMain.Main.LoopingSize; i++)                       //Data
                    ToSend[i + BufferOffset] = FrmMain.Main.CurrentIndex + i < FrmMain.Main.LoopIndex ? FrmMain.Main.Buffer[FrmMain.Main.CurrentIndex + BufferStartAddress + i] : (byte)0xFF;

                // The checksum covers the whole array, including any data slots left at 0. The
                // last slot is still 0 at this point, so it doesn't count itself.
                if (Serial.SerialHardware != "BMulator")
                    ToSend[261] = Serial.GetChecksum(ToSend); //Checksum
                else
                    ToSend[260] = Serial.GetChecksum(ToSend); //Checksum

                //Send bytes
                Serial.Write(ToSend);

                //Wait answer
                byte Resp = Serial.ReadByte();

                // Any other byte stops the run, including the 0xFF that ReadByte returns on
                // timeout.
                if (Resp != 0x4F)
                {
                    FrmMain.Main.Log_This("Chip NOT WRITTEN");
                    FrmMain.Main.Log_This("Stopped at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4") + "  (" + FrmMain.Main.GetTimeMillis().ToString() + "ms)");
                    FrmMain.Main.DisableRunning();
                }
                else
                {
                    if (FrmMain.Main.checkBox1.Checked)
                        FrmMain.Main.Log_This("Write successful at : 0x" + (FrmMain.Main.StartValue + FrmMain.Main.CurrentIndex).ToString("X4") + "  (" + FrmMain.Main.GetTimeMillis().ToString() + "ms)");
                    else if (FrmMain.Main.CurrentIndex >= (FrmMain.Main.LoopIndex - FrmMain.Main.LoopingSize))
                        FrmMain.Main.Log_This("Write successful");
                }

                // The index still advances after a failure, but DisableRunning has stopped the run
                // by then.
                FrmMain.Main.CurrentIndex += FrmMain.Main.LoopingSize;
            }
            else
            {
                FrmMain.Main.DisableRunning();
            }
        }

        /// <summary>
        /// Range parsing and buffer sizing happen here and not in Loop. Loop only reads the fields
        /// this method sets.
        /// </summary>
        public static void Clic()
        {
            if (FrmMain.Main.CheckCompatibility(true)) //Check if chips mode is correct
            {
                //Get looping parameters
                FrmMain.Main.LoopIndex = FrmMain.Main.GetBufferAddressingLoop();
                FrmMain.Main.StartValue = int.Parse(FrmMain.Main.textBox_ChipStart.Text, System.Globalization.NumberStyles.HexNumber);
                FrmMain.Main.CurrentIndex = 0;

                FrmMain.Main.Mode = "Write";
                // Running is raised only below, after the range is set, so the job does not start
                // with partly set parameters.
                FrmMain.Main.Running = false;

                //CHIP TYPE 
                bool WriteInProtectedSpace = false;

                if (!WriteInProtectedSpace)
                {
                    FrmMain.Main.CurrentIndex = 0;
                    FrmMain.Main.Log_This("Writing Chip...");
                    FrmMain.Main.Running = true;
                }
            }
        }
        #endregion
    }
}
