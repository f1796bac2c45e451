/*
 * Runs MZTape.LoadMzTape, with the same arguments the form passes, on WAV recordings that Tape
 * builds. Each test then compares the return code and the files written beside the WAV with the
 * bytes the tape was made from. Wav writes each recording into a new temp folder, so runs never
 * share output files. Load fills every setting the test leaves out with MZTape's defaults. Message
 * reads the text for a return code through a 256-character StringBuilder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MZTapeLoad.Tests
{
	// The engine's rules, through MZTape as the form calls it.
	public class EngineTests
	{
		/// <summary>
		/// Expected .mzt content: the 128-byte header, whose size field says 5, followed directly
		/// by the 5 body bytes.
		/// </summary>
		static readonly byte[] Mzt = Tape.Header(5).Concat(Tape.Body).ToArray();

		static string Wav(List<int> bits, int wait, bool reverse)
		{
			return Tape.Wav(Path.Combine(Tape.TempFolder(), "tape.wav"), bits, wait, reverse);
		}

		static int Load(string wav, bool auto = false, bool reverse = false, bool bitSave = false, bool datFile = false, int hold = MZTape.DefaultHold, int wait = MZTape.DefaultWait)
		{
			return MZTape.LoadMzTape(wav, auto, reverse, bitSave, datFile, hold, wait, MZTape.DefaultThreshold);
		}

		static byte[] Output(string wav, string extension)
		{
			return File.ReadAllBytes(Path.ChangeExtension(wav, extension));
		}

		static string Message(int code)
		{
			StringBuilder message = new StringBuilder(256);
			MZTape.GetMessageString(code, message, message.Capacity);
			return message.ToString();
		}

		[Fact]
		public void ReadsMz1200AndMz2000Timing()
		{
			foreach (int wait in new[] { MZTape.MZ1200Wait, MZTape.MZ2000Wait })
			{
				string wav = Wav(Tape.Bits(Tape.Header(5), Tape.Body), wait, false);
				Assert.Equal(0, Load(wav, wait: wait));
				Assert.Equal(Mzt, Output(wav, ".mzt"));
			}
		}

		[Fact]
		public void DamagedHeaderIsReadFromItsCopy()
		{
			List<int> bits = Tape.Bits(Tape.Header(5), Tape.Body);
			// The header mark is 100 + 81 bits (100 zeros, 40 ones, 40 zeros, a closing 1), and
			// the +1 steps over the first byte's start bit.
			bits[100 + 81 + 1] ^= 1; // the first data bit of the first header copy
			string wav = Wav(bits, MZTape.DefaultWait, false);
			Assert.Equal(0, Load(wav));
			Assert.Equal(Mzt, Output(wav, ".mzt"));
		}

		[Fact]
		public void ReversedRecordingNeedsReverseOrAuto()
		{
			string wav = Wav(Tape.Bits(Tape.Header(5), Tape.Body), MZTape.DefaultWait, true);
			// Without reverse or auto, the inverted recording fails with code 3.
			Assert.Equal(3, Load(wav));
			Assert.Equal(0, Load(wav, reverse: true));
			// Removed so that the check below reads only what the auto run writes.
			File.Delete(Path.ChangeExtension(wav, ".mzt"));
			Assert.Equal(0, Load(wav, auto: true));
			Assert.Equal(Mzt, Output(wav, ".mzt"));
		}

		[Fact]
		public void UndeterminedBitTakesHoldOrPreviousBit()
		{
			byte[] body = { 0xFF };
			List<int> bits = Tape.Bits(Tape.Header(1), body);
			// The second data bit of the body's byte, in the second copy and in the first: each copy
			// is the byte's 9 bits, 16 checksum bits plus their 2 start bits, and a closing 1.
			int copy = bits.Count - 28;
			bits[copy + 2] = bits[copy - 256 - 28 + 2] = Tape.Undetermined;
			string wav = Wav(bits, MZTape.DefaultWait, false);
			// Both copies lose bit 6 of 0xFF. Holding BitHi reads it as 1 and restores 0xFF, and
			// bitSave also succeeds, since the previous bit is 1. Holding BitLow gives 0xBF, whose
			// bit count no longer matches the checksum, so the load fails with code 6.
			Assert.Equal(0, Load(wav, hold: MZTape.BitHi));
			Assert.Equal(Tape.Header(1).Concat(body), Output(wav, ".mzt"));
			Assert.Equal(0, Load(wav, bitSave: true));
			Assert.Equal(6, Load(wav, hold: MZTape.BitLow));
			Assert.Equal("本体のチェックサムが一致しません", Message(6));
		}

		[Fact]
		public void DatFileWritesHeaderAndBodyApart()
		{
			string wav = Wav(Tape.Bits(Tape.Header(5), Tape.Body), MZTape.DefaultWait, false);
			Assert.Equal(0, Load(wav, datFile: true));
			Assert.Equal(Tape.Header(5), Output(wav, ".hdr"));
			Assert.Equal(Tape.Body, Output(wav, ".dat"));
			Assert.False(File.Exists(Path.ChangeExtension(wav, ".mzt")));
		}

		[Fact]
		public void BadInputsGiveTheirCodes()
		{
			string text = Path.Combine(Tape.TempFolder(), "notes.wav");
			File.WriteAllText(text, "not a recording");
			// A text file named .wav fails with code 2, even with auto on.
			Assert.Equal(2, Load(text, auto: true));
			Assert.Equal("22050Hz,8bit,モノラルのWAVファイルではありません", Message(2));
			// A tape that has a header but no file mark or body gives code 5.
			Assert.Equal(5, Load(Wav(Tape.Bits(Tape.Header(5), null), MZTape.DefaultWait, false), auto: true));
			Assert.Equal("本体が見つかりません", Message(5));
		}
	}
}
