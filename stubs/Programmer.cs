// Stand-in for the serial EPROM programmer: not the real device, only a plain program that speaks
// the frames that src/ sends, on standard input and output (stubs/with-device puts it on the far
// end of a pseudo-terminal). It holds a 64 KiB chip, 0xFF when blank, or loaded from the file that
// PROGRAMMER_IMAGE names and written back to it after each write or erase.
// PROGRAMMER_HARDWARE=1 makes it answer as the board with hardware id 0x01 instead of 0x05.
using System;
using System.IO;

class Programmer
{
	static Stream Input = Console.OpenStandardInput();
	static Stream Output = Console.OpenStandardOutput();
	static string Image = Environment.GetEnvironmentVariable("PROGRAMMER_IMAGE");
	static byte[] Chip = new byte[0x10000];

	static byte Next()
	{
		int Value = Input.ReadByte();
		if (Value < 0) Environment.Exit(0);
		return (byte)Value;
	}

	static byte[] Next(int Count)
	{
		byte[] Bytes = new byte[Count];
		for (int i = 0; i < Count; i++) Bytes[i] = Next();
		return Bytes;
	}

	static byte Sum(byte[] Bytes, int Count)
	{
		byte Total = 0;
		for (int i = 0; i < Count; i++) Total += Bytes[i];
		return Total;
	}

	static void Answer(params byte[] Bytes)
	{
		Output.Write(Bytes, 0, Bytes.Length);
		Output.Flush();
	}

	static void Save()
	{
		if (!string.IsNullOrEmpty(Image)) File.WriteAllBytes(Image, Chip);
	}

	static void Main()
	{
		for (int i = 0; i < Chip.Length; i++) Chip[i] = 0xFF;
		if (!string.IsNullOrEmpty(Image) && File.Exists(Image))
		{
			byte[] Loaded = File.ReadAllBytes(Image);
			Array.Copy(Loaded, Chip, Math.Min(Chip.Length, Loaded.Length));
		}
		byte Hardware = (byte)(Environment.GetEnvironmentVariable("PROGRAMMER_HARDWARE") == "1" ? 0x01 : 0x05);

		while (true)
		{
			byte First = Next();
			if (First == 'V')
			{
				// "VV": hardware id, minor, revision letter; "VF": two firmware bytes
				if (Next() == 'V') Answer(Hardware, 2, (byte)'A');
				else Answer(1, 0);
			}
			else if (First == 'D' || First == 'A')
			{
				// Debounce or accelerated pulse time: stored on the real board, shown here
				Console.Error.WriteLine("Programmer: " + (First == 'D' ? "debounce " : "pulse time ") + Next());
			}
			else
			{
				// [chip][command] ...: the chip code only selects the chip on the real board
				byte Command = Next();
				if (Command == 'R')
				{
					byte[] Frame = Next(4); // 0, high, low, sum
					int Address = (Frame[1] << 8) | Frame[2];
					byte[] Block = new byte[256];
					Array.Copy(Chip, Address, Block, 0, Math.Min(256, Chip.Length - Address));
					Answer(Block);
					Answer(Sum(Block, 256));
				}
				else if (Command == 'W')
				{
					byte[] Frame = new byte[262];
					Frame[0] = First;
					Frame[1] = Command;
					Array.Copy(Next(260), 0, Frame, 2, 260);
					if (Sum(Frame, 261) != Frame[261]) { Answer((byte)'N'); continue; }
					int Address = (Frame[3] << 8) | Frame[4];
					Array.Copy(Frame, 5, Chip, Address, Math.Min(256, Chip.Length - Address));
					Save();
					Answer((byte)'O');
				}
				else if (Command == 'E')
				{
					if (Next() != (byte)(First + Command)) { Answer((byte)'N'); continue; }
					for (int i = 0; i < Chip.Length; i++) Chip[i] = 0xFF;
					Save();
					Answer((byte)'O');
				}
			}
		}
	}
}
