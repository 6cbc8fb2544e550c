/*
 * Finds the programmer on a serial port and provides the byte-level exchange that the Read, Verify
 * and Write loops build their frames on. Loop runs on a timer. Each tick calls SerialConnect,
 * which lists the ports and tries them in turn until GetVersion recognises a reply and sets
 * SerialConnected. The port object and the board identity are held in static fields shared by the
 * whole program. Write empties both port buffers before sending, so leftover bytes can't be taken
 * as the answer to a new command. ReadByte and ReadBytes poll BytesToRead, and on timeout or error
 * they stop the running job and return 0xFF filler.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;

namespace FlashNBurn
{
    public class Serial
    {
        /// <summary>
        /// The single port used for every exchange. SerialConnect replaces it with a new instance
        /// at the start of each scan.
        /// </summary>
        public static SerialPort serial;
        /// <summary>
        /// Rebuilt from the system port list by GetPortName on every scan. SerialConnect tries the
        /// ports in this order.
        /// </summary>
        public static List<string> AvailablePorts = new List<string>();
        /// <summary>
        /// GetVersion sets this once a known board answers. The port loop in SerialConnect stops as
        /// soon as it is true.
        /// </summary>
        public static bool SerialConnected = false;
        /// <summary>
        /// Read and Write compare this name to choose the frame layout: with or without a leading
        /// chip-select byte, which shifts every later field by one.
        /// </summary>
        public static string SerialHardware = "";
        public static string SerialFirmwareVersion = "";
        public static string SerialBoardVersion = "";
        public static byte[] SerialBoardVersionByte = new byte[0];

        #region Serial Methods

        /// <summary>
        /// Looping method to wait for serial connection
        /// </summary>
        public static void Loop(object sender, EventArgs e)
        {
            // Every tick performs a whole scan, so there are 5000 ms between failed connection
            // attempts.
            FrmMain.Main.SerialTimer.Interval = 5000; //Reset increase delay
            SerialConnect();

            // While no board is found, the range boxes and the reconnect button stay disabled, so
            // no job can be started on a closed port.
            if (!SerialConnected)
            {
                FrmMain.Main.textBox_ChipStart.Enabled = false;
                FrmMain.Main.textBox_ChipEnd.Enabled = false;
                FrmMain.Main.textBox_BufferStart.Enabled = false;
                FrmMain.Main.textBox_BufferEnd.Enabled = false;
                FrmMain.Main.button_SerialReconnct.Enabled = false;

                FrmMain.Main.Log_This("Retrying...");
            }
            else
            {
                FrmMain.Main.listBox_Chips.SelectedIndex = 7; //Reset View
                // Stopping the timer ends the retry cycle. A new scan needs the timer to be
                // started again.
                FrmMain.Main.SerialTimer.Stop();
                FrmMain.Main.EnableButtonsOnConnect();
                FrmMain.Main.button_SerialReconnct.Enabled = true;
                // These lines together log the connected line for any recognised hardware. Only
                // the board that GetVersion names from a first reply byte of 0x01 also gets its
                // firmware version logged.
                if (SerialHardware != "MinoVel Burner") FrmMain.Main.Log_This(SerialHardware + " V " + SerialBoardVersion + " CONNECTED");

                if (SerialHardware == "MinoVel Burner") FrmMain.Main.Log_This(SerialHardware + " V " + SerialBoardVersion + " CONNECTED");
                if (SerialHardware == "MinoVel Burner") FrmMain.Main.Log_This("MinoVel Burner Firmware: " + SerialFirmwareVersion);

                FrmMain.Main.Log_Separator();
            }

        }

        /// <summary>
        /// Try to connect on ftdi serial port
        /// </summary>
        static void SerialConnect()
        {
            // A fresh port object means settings such as the baud rate and timeouts from an
            // earlier scan don't carry over; they are set again below.
            serial = new SerialPort();
            FrmMain.Main.Log_Separator();

            GetPortName(); //Get available ports name

            //Parcours des port dispo
            int PortNb = 0;
            if (AvailablePorts.Count > 0)
            {
                // The loop ends when a port answers with a known version or when every listed port
                // has failed. Each failure path advances PortNb, so the loop can't spin on one
                // port.
                while (!SerialConnected & PortNb < AvailablePorts.Count)
                {
                    try //close
                    {
                        if (serial.IsOpen)
                        {
                            serial.Close();
                            serial.Dispose();
                        }
                    }
                    catch { }

                    //Set params
                    serial.PortName = AvailablePorts[PortNb];
                    // Both attempts on a port use 921600 baud.
                    serial.BaudRate = 921600; //2000000,1843200,921600,460800,576000,115200
                    FrmMain.Main.Log_This("Trying to connect at: " + serial.BaudRate.ToString());
                    // These timeouts only bound the SerialPort calls themselves. ReadByte and
                    // ReadBytes do their own waiting of about 1200 one-millisecond polls before
                    // they read.
                    serial.ReadTimeout = 300; //TIMEOUT que je met presque jamais
                    serial.WriteTimeout = 600;

                    try
                    {
                        try
                        {
                            // GetVersion closes the port again when the reply is not recognised,
                            // which is why the second attempt below must call Open again.
                            serial.Open();
                            GetVersion(); //Verify if Burn Firmware and if good version
                            FrmMain.Main.Log_This("Connected on " + serial.PortName + ":" + serial.BaudRate.ToString());

                            // Second attempt on the same port. It first sets LoopingSize to 256,
                            // the block size that the Read, Verify and Write loops send or expect
                            // per step.
                            if (!SerialConnected) //SecondTry in 256
                            {
                                FrmMain.Main.LoopingSize = 256;
                                serial.BaudRate = 921600;
                                FrmMain.Main.Log_This("Trying to connect at: " + serial.BaudRate.ToString());
                                serial.Open();
                                FrmMain.Main.Log_Separator();
                                FrmMain.Main.Log_This("Connected on " + serial.PortName + ":" + serial.BaudRate.ToString());
                                GetVersion();
                            }

                            // Advance only when neither attempt identified a board. Otherwise the
                            // while condition ends the scan on this port.
                            if (!SerialConnected) PortNb++;
                        }
                        catch // PORT ALREADY OPEN
                        {
                            // Open throws when the port is busy or gone, and any exception from
                            // the handshake lands here too. Either way the next port is tried.
                            PortNb++;
                        }
                    }
                    catch (Exception)
                    {
                        PortNb++;
                    }
                }
            }
        }

        /// <summary>
        /// Get dispositive firmware version and check if compatible
        /// </summary>
        static void GetVersion()
        {
            //Verify Version
            byte[] VerifVers = new byte[2];
            // Hardware-version request. The board is expected to answer with three bytes.
            VerifVers[0] = System.Convert.ToByte('V');
            VerifVers[1] = System.Convert.ToByte('V');
            Write(VerifVers);

            byte[] HWVers = ReadBytes(3); //Wait for receive

            //Verify MinoVel version
            byte[] VerifFirm = new byte[2];
            // Firmware-version request, answered with two bytes. It is sent before the hardware
            // reply is parsed, so both replies are consumed whether or not the board is
            // recognised.
            VerifFirm[0] = System.Convert.ToByte('V');
            VerifFirm[1] = System.Convert.ToByte('F');
            Write(VerifFirm);

            byte[] FirmvVers = ReadBytes(2); //Wait for receive


            // Parse HW version
            //Verify if Moates Burn2
            if (HWVers[0] == 0x05)
            {
                SerialHardware = "Moates Burn2";
                // Built as number.number.character. For example, reply bytes 05 02 41 give
                // "5.2.A". A timed-out read gives FF FF FF, which matches neither branch, so the
                // connection is not marked.
                SerialBoardVersion = HWVers[0].ToString() + "." + HWVers[1].ToString() + "." + (char)HWVers[2];
                SerialFirmwareVersion = "";
                SerialConnected = true; //Set connected in true
            }

            //Verify if MinoVel Burn
            if (HWVers[0] == 0x01)
            {
                SerialHardware = "MinoVel Burner";
                SerialBoardVersion = HWVers[0].ToString() + "." + HWVers[1].ToString() + "." + (char)HWVers[2];
                SerialFirmwareVersion = FirmvVers[0].ToString() + "." + FirmvVers[1].ToString();

                SerialConnected = true; //Set connected in true
            }

            //Close port open if not connected
            if (!SerialConnected)
                try { serial.Close(); } catch { }
        }



        /// <summary>
        /// Get comport name and store it in ComPort
        /// </summary>
        public static void GetPortName()
        {
            // Clearing first means a port that has disappeared is not tried again.
            AvailablePorts.Clear();
            foreach (string Port in SerialPort.GetPortNames())
            {
                AvailablePorts.Add(Port);
                if (FrmMain.Main.checkBox1.Checked) FrmMain.Main.Log_This(Port + " Available");
            }

            if (AvailablePorts.Count == 0 && FrmMain.Main.checkBox1.Checked)
                FrmMain.Main.Log_This("NO COM Port Available");
        }

        /// <summary>
        /// Return checksum of bytes array
        /// </summary>
        public static byte GetChecksum(byte[] ThisArray)
        {
            // The sum wraps modulo 256, for example 0xF0 + 0x20 = 0x10. Callers put the result in
            // the frame's last slot while that slot still holds 0, so it equals the sum of all the
            // bytes before it.
            byte CheckSum = 0x00;
            for (int i = 0; i < ThisArray.Length; i++)
                CheckSum += ThisArray[i];

            return CheckSum;
        }

        /// <summary>
        /// Send bytes to Arduino
        /// </summary>
        /// <param name="Bytes">Bytes to send</param>
        public static void Write(byte[] Bytes)
        {
            // Discarding pending input here is what ties the next read to this command rather than
            // to a late reply from an earlier one.
            DiscardSerial();
            try
            {
                //If SERIAL
                try
                {
                    serial.Write(Bytes, 0, Bytes.Length);
                }
                catch
                {
                    // A failed send stops the job and logs, but the caller is not told. Its
                    // following read then times out and returns 0xFF filler.
                    FrmMain.Main.DisableRunning();
                    FrmMain.Main.Log_This("Serial Error");
                }

            }
            catch (TimeoutException)
            {
                FrmMain.Main.Log_This("Write Timeout Exception");
                FrmMain.Main.DisableRunning();
                DiscardSerial();
            }
        }

        /// <summary>
        /// Discard Soft Serial
        /// </summary>
        public static void DiscardSerial()
        {
            //Discard Arduino stuff
            try
            {
                // The port is null until the first SerialConnect, so discarding is skipped then.
                if (serial != null)
                {
                    serial.DiscardInBuffer();
                    serial.DiscardOutBuffer();
                }
            }
            catch
            {
                FrmMain.Main.Log_This("Emulator SP.Discard failed");
            }

        }

        /// <summary>
        /// Receive 1 byte from Arduino
        /// </summary>
        public static byte ReadByte()
        {
            //Receive Bytes
            int Timer = 0;

            try
            {
                //If SERIAL 
                try
                {
                    //Wait to receive bytes
                    int TimeComp = 1200; //TimeOut in ms
                    // Timer counts one-millisecond sleeps, so the real wait is at least 1200 ms
                    // and can be longer, since Sleep(1) often sleeps more.
                    while (serial.BytesToRead < 1 & Timer < TimeComp)
                    {
                        System.Threading.Thread.Sleep(1);
                        Timer++;
                    }

                    if (Timer >= TimeComp)
                    {
                        FrmMain.Main.DisableRunning();
                        FrmMain.Main.Log_This("Read Timeout Exception");
                        // The 0xFF error value is the same as a genuine received 0xFF. Callers
                        // judge failure through checksums or an expected reply byte, not through
                        // this value alone.
                        return 0xFF;
                    }
                    else
                    {
                        return (byte)serial.ReadByte();
                    }
                }
                catch
                {
                    FrmMain.Main.DisableRunning();
                    FrmMain.Main.Log_This("Serial Error");
                    return 0xFF;
                }


            }
            catch (TimeoutException)
            {
                FrmMain.Main.DisableRunning();
                FrmMain.Main.Log_This("Read Timeout Exception");
                return 0xFF;
            }
        }

        /// <summary>
        /// Receive array bytes from Arduino
        /// </summary>
        public static byte[] ReadBytes(int size)
        {
            //Variables declaration
            byte[] ThisOne = new byte[size];
            int Timer = 0;

            try
            {
                try //If SERIAL 
                {
                    //Wait to receive bytes
                    int TimeComp = 1200;
                    // Waits until the whole block is buffered. A 256-byte block needs all 256
                    // bytes to arrive within the time limit, or none of them are read.
                    while (serial.BytesToRead < size & Timer < TimeComp)
                    {
                        System.Threading.Thread.Sleep(1);
                        Timer++;
                    }

                    if (Timer >= TimeComp)
                    {
                        //Fill array with FF to break Checksum in verify mode
                        for (int i = 0; i < ThisOne.Length; i++)
                            ThisOne[i] = 0xFF;

                        // The all-0xFF filler is what Read.Loop checks for to let a failed block
                        // past its checksum compare, while DisableRunning here still stops the
                        // run.
                        FrmMain.Main.DisableRunning();
                        FrmMain.Main.Log_This("Read Timeout Exception");
                    }
                    else
                    {
                        serial.Read(ThisOne, 0, size);
                    }
                }
                catch
                {
                    //Fill array with FF to break Checksum in verify mode
                    for (int i = 0; i < ThisOne.Length; i++)
                        ThisOne[i] = 0xFF;

                    FrmMain.Main.DisableRunning();
                    FrmMain.Main.Log_This("Serial Error");
                }

            }
            catch (TimeoutException)
            {
                //Fill array with FF to break Checksum in verify mode
                for (int i = 0; i < ThisOne.Length; i++)
                    ThisOne[i] = 0xFF;

                FrmMain.Main.DisableRunning();
                FrmMain.Main.Log_This("Read Timeout Exception");
            }

            return ThisOne;
        }

        /// <summary>
        /// Send debounce value to Arduino
        /// </summary>
        /// <param name="DNmb">From 0x30 to OxFF</param>
        public static void SetDebounce(int DNmb)
        {
            // The value is cut to its low 8 bits, so 0x130 would be sent as 0x30. The command byte
            // 'D' comes first.
            byte[] ThisBytes = new byte[2];
            ThisBytes[0] = System.Convert.ToByte('D');
            ThisBytes[1] = (byte)DNmb;
            Write(ThisBytes);
        }

        /// <summary>
        /// Send accelerated pulse time in ms
        /// </summary>
        public static void ChangeAccTime(int ThisTime)
        {
            // Same two-byte form as SetDebounce, with command 'A'. A time above 255 keeps only its
            // low byte, so 300 is sent as 44.
            byte[] ThisBytes = new byte[2];
            ThisBytes[0] = System.Convert.ToByte('A');
            ThisBytes[1] = (byte)ThisTime;
            Write(ThisBytes);
        }

        #endregion
    }
}
