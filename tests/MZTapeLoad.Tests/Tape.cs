using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MZTapeLoad.Tests
{
	// Writes a Sharp MZ tape in its PWM format as a WAV file (22050Hz, 8bit, mono) for the tests.
	static class Tape
	{
		public const int Undetermined = 2;
		public static readonly byte[] Body = { 0x3E, 0x00, 0xFF, 0xC9, 0x55 };

		public static byte[] Header(int size)
		{
			byte[] header = new byte[128];
			header[0] = 1;
			Encoding.ASCII.GetBytes("TEST\r").CopyTo(header, 1);
			header[0x12] = (byte)size;
			header[0x13] = (byte)(size >> 8);
			return header;
		}

		// The tape's bits: header mark and header twice, then, with a body, file mark and body twice.
		public static List<int> Bits(byte[] header, byte[] body)
		{
			List<int> bits = new List<int>();
			Mark(bits, 40);
			Twice(bits, header);
			if (body != null)
			{
				Mark(bits, 20);
				Twice(bits, body);
			}
			return bits;
		}

		static void Mark(List<int> bits, int length)
		{
			bits.AddRange(Enumerable.Repeat(0, 100));
			bits.AddRange(Enumerable.Repeat(1, length));
			bits.AddRange(Enumerable.Repeat(0, length));
			bits.Add(1);
		}

		static void Twice(List<int> bits, byte[] data)
		{
			Block(bits, data);
			bits.AddRange(Enumerable.Repeat(0, 256));
			Block(bits, data);
		}

		static void Block(List<int> bits, byte[] data)
		{
			int sum = data.Sum(b => Enumerable.Range(0, 8).Count(i => (b >> i & 1) == 1));
			foreach (byte b in data.Concat(new[] { (byte)(sum >> 8), (byte)sum }))
			{
				bits.Add(1);
				for (int i = 7; i >= 0; i--)
				{
					bits.Add(b >> i & 1);
				}
			}
			bits.Add(1);
		}

		// A 1 is high for 2*wait samples, a 0 for wait/2, each then low for wait; an undetermined
		// bit is high for wait, silent for one sample, then low.
		public static string Wav(string path, List<int> bits, int wait, bool reverse)
		{
			byte high = (byte)(reverse ? 28 : 228), low = (byte)(256 - high);
			List<byte> data = new List<byte>();
			foreach (int bit in bits)
			{
				data.AddRange(Enumerable.Repeat(high, bit == 1 ? 2 * wait : bit == 0 ? wait / 2 : wait));
				if (bit == Undetermined)
				{
					data.Add(128);
				}
				data.AddRange(Enumerable.Repeat(low, wait));
			}
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				writer.Write(48 + data.Count);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(22050);
				writer.Write(22050);
				writer.Write((short)1);
				writer.Write((short)8);
				writer.Write(Encoding.ASCII.GetBytes("LIST"));
				writer.Write(4);
				writer.Write(Encoding.ASCII.GetBytes("INFO"));
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(data.Count);
				writer.Write(data.ToArray());
			}
			return path;
		}

		public static string TempFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}
	}
}
