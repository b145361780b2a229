/*
 * Loads a REX2 sample file into a JSample by checking the leading CAT, REX2 and HEAD tags,
 * skipping to the chunk list after HEAD, and reading tagged chunks until SDAT. A SINF chunk sets
 * the sample format and the SDAT payload is copied out whole. After the file is closed, that
 * payload goes to ReadDWVW, which decodes it into float samples. DecodeData pulls its bits through
 * DecodeLoadBits, which refills a 256-byte window from the payload. The decoder keeps its state in
 * static fields, and each ReadDWVW call resets them before decoding.
 */
using JungleTools.Audio;
using Avalonia.Controls.Documents;
using Avalonia.Rendering;
using System.Buffers;
using System;
using System.IO;
using System.Text;

namespace JungleTools.Audio
{
    public static class Rex2Loader
	{
		private const string MARKER_CAT = "CAT ";
		private const string MARKER_REX2 = "REX2";
		private const string MARKER_HEAD = "HEAD";
		private const string MARKER_GLOB = "GLOB";
		private const string MARKER_RECY = "RECY";
		private const string MARKER_SLCL = "SLCL";
		private const string MARKER_SLCE = "SLCE";
		private const string MARKER_DEVL = "DEVL";
		private const string MARKER_TRSH = "TRSH";
		private const string MARKER_EQ = "EQ  ";
		private const string MARKER_COMP = "COMP";
		private const string MARKER_SINF = "SINF";
		private const string MARKER_SDAT = "SDAT";
		public static void Load(JSample sample)
		{
			int chunkOffset = 0;
			int sampleLength = 0;
			int sliceCount = 0;
			int soundDataSize = 0;
			byte[] rawSoundData = null;
			using (FileStream input = new FileStream(sample.FilePath, FileMode.Open, FileAccess.Read))
			{
				using (BinaryReader binaryReader = new BinaryReader(input))
				{
					string marker = Encoding.UTF8.GetString(binaryReader.ReadBytes(4));
					if (marker != "CAT ")
					{
						sample.ThrowError("Missing CAT marker.");
						return;
					}
					Utility.ReadInt32BigEndian(binaryReader);
					marker = Encoding.UTF8.GetString(binaryReader.ReadBytes(4));
					if (marker != "REX2")
					{
						sample.ThrowError("Missing REX2 marker.");
						return;
					}
					marker = Encoding.UTF8.GetString(binaryReader.ReadBytes(4));
					if (marker != "HEAD")
					{
						sample.ThrowError("Missing HEAD marker.");
						return;
					}
					// The HEAD body size plus the position just after that size field gives the
					// offset of the first chunk after HEAD; for example, position 16 and size 200
					// give 216.
					chunkOffset = Utility.ReadInt32BigEndian(binaryReader) + (int)input.Position;
					// Jumps to a fixed position inside HEAD to read a length-prefixed name, which
					// is read and discarded.
					input.Position = 48L;
					byte nameLength = binaryReader.ReadByte();
					if (nameLength > 0)
					{
						Encoding.UTF8.GetString(binaryReader.ReadBytes((int)nameLength));
					}
					// Chunk starts are kept even, so an odd offset such as 217 becomes 218.
					if ((chunkOffset & 1) != 0)
					{
						chunkOffset++;
					}
					input.Position = chunkOffset;
					int chunkSize = 0;
					do
					{
						// Fewer than four bytes left means the file ended before an SDAT tag was
						// found.
						if (input.Length - input.Position < 4)
						{
							sample.ThrowError("Missing SDAT marker.");
							return;
						}
						marker = Encoding.UTF8.GetString(binaryReader.ReadBytes(4));
						if (marker != "SLCE" && sliceCount > 0)
						{
							sliceCount = 0;
						}
						switch (marker)
						{
							case "GLOB":
								chunkSize = Utility.ReadInt32BigEndian(binaryReader);
								Utility.ReadBytesToEven(binaryReader, chunkSize);
								break;
							case "RECY":
								chunkSize = Utility.ReadInt32BigEndian(binaryReader);
								Utility.ReadBytesToEven(binaryReader, chunkSize);
								break;
							// SLCL reads no size field, so the next four bytes are read as the tag
							// of the chunk nested inside it.
							case "SLCL":
								sliceCount = 0;
								break;
							case "SLCE":
								{
									chunkSize = Utility.ReadInt32BigEndian(binaryReader);
									Utility.ReadBytesToEven(binaryReader, chunkSize);
								}
								break;
							case "SINF":
								chunkSize = Utility.ReadInt32BigEndian(binaryReader);
								// The channel count is the high byte of a 16-bit field, so 0x0200
								// gives 2.
								int channels = Utility.ReadInt16BigEndian(binaryReader) >> 8;
								int samplerate = Utility.ReadInt32BigEndian(binaryReader);
								int sampleCount = Utility.ReadInt32BigEndian(binaryReader);
								sample.Format = new JSampleFormat(channels, 16, samplerate, sampleCount);
								Utility.ReadInt32BigEndian(binaryReader);
								Utility.ReadInt32BigEndian(binaryReader);
								break;
							case "SDAT":
								int _SDAT_Size = Utility.ReadInt32BigEndian(binaryReader);
								// Checking the size first keeps ReadBytes from being given a
								// negative length or one running past the end of the file.
								if (_SDAT_Size < 0 || _SDAT_Size > input.Length - input.Position)
								{
									sample.ThrowError("Invalid SDAT chunk size.");
									return;
								}
								soundDataSize = _SDAT_Size;
								rawSoundData = binaryReader.ReadBytes(_SDAT_Size);
								break;
							default:
								chunkSize = Utility.ReadInt32BigEndian(binaryReader);
								Utility.ReadBytesToEven(binaryReader, chunkSize);
								break;
						}
						
					}
					while (marker != "SDAT");
				}
			}
			if (sliceCount == 0 && sampleLength < 2)
			{
				sampleLength = sample.Format.SampleCount;
			}
			_ = 2.0 * (double)sampleLength * (double)sample.Format.Channels / (double)soundDataSize; //lengthInSeconds
			// rawSoundData is set here because the loop exits normally only after an SDAT chunk
			// has been read.
			if (rawSoundData.Length < 1)
			{
				sample.ThrowError("Sound Data empty!");
				return;
			}

			ReadDWVW(sample, rawSoundData);

		}
		/// <summary>
		/// State for a 16-bit decoder: dwm_maxsize is 8, max_delta is 32768 and span is 65536. bits
		/// gathers the input bytes, and bit_count is how many of its low bits are still unread.
		/// </summary>
		private struct DWVW_PRIVATE
		{
			public int bit_width;
			public int dwm_maxsize;
			public int max_delta;
			public int span;
			public int samplecount;
			public int bit_count;
			public int bits;
			public int last_delta_width;
			public int last_sample;
			public DataStruct inputBuffer;
			public DWVW_PRIVATE(int bitWidth)
			{
				bit_width = bitWidth;
				dwm_maxsize = bitWidth / 2;
				max_delta = 1 << (bitWidth - 1);
				span = 1 << bitWidth;

				samplecount = 0;
				bit_count = 0;
				bits = 0;
				last_delta_width = 0;
				last_sample = 0;

				inputBuffer = new DataStruct();
			}
		}
		/// <summary>
		/// A window of up to 256 payload bytes, where index is the next byte to read and end is the
		/// number of valid bytes.
		/// </summary>
		private struct DataStruct
		{
			public int index;
			public int end;
			public byte[] buffer;

			public DataStruct() 
			{
				index = 0;
				end = 0;
				buffer = new byte[256];
			}
		}
		static DWVW_PRIVATE pdwvw;
		static int readIndex;
		static byte[] encodedData;

		
		/// <summary>
		/// The output array is sized from the format's sample count, and the return value can be
		/// smaller if the input runs out first.
		/// </summary>
		public static int ReadDWVW(JSample sample, byte[] rawSoundData)
		{
			pdwvw = new DWVW_PRIVATE(16); //16bit
			encodedData = rawSoundData;
			readIndex = 0;
			int[] decoded = new int[sample.Format.SampleCount];
			int totalSamples = DecodeData(decoded, decoded.Length);

			// DecodeData leaves each 16-bit value in the top bits of an int.
			sample.Samples = decoded.Select(value => value / 2147483648f).ToArray();
			return totalSamples;
		}
		
		private static int DecodeData(int[] outputSamples, int len) 
		{
			int index = 0;
			int deltaWidthModifier = 0;
			int deltaWidth = 0;
			int delta = 0;
			int last_sample = 0;
			deltaWidth = pdwvw.last_delta_width;
			last_sample = pdwvw.last_sample;
			for (index = 0; index < len; index++)
			{
				// A count of zero bits, up to 8, gives the change to the delta width, and a
				// nonzero change is followed by a sign bit.
				deltaWidthModifier = DecodeLoadBits(-1);
				// Stops when no bits could be read, or when the first refill found no bytes.
				if (deltaWidthModifier < 0 || (pdwvw.inputBuffer.end == 0 && index == 0))
				{
					break;
				}
				if (deltaWidthModifier != 0)
				{
					if (DecodeLoadBits(1) != 0)
					{
						deltaWidthModifier = -deltaWidthModifier;
					}
				}
				// The width wraps modulo 16, so width 3 with a change of -5 gives (3 - 5 + 16) %
				// 16 = 14.
				deltaWidth = (deltaWidth + deltaWidthModifier + pdwvw.bit_width) % pdwvw.bit_width;
				delta = 0;
				if (deltaWidth != 0)
				{
					// The top bit of the delta is implied and only the lower width-1 bits are
					// stored, so width 3 with stored bits 01 gives 0b101 = 5.
					delta = (DecodeLoadBits(deltaWidth - 1) | (1 << deltaWidth - 1));
					int deltaNegative = DecodeLoadBits(1);
					// A delta of 32767 is followed by one extra bit that can raise it to 32768.
					if (delta == pdwvw.max_delta - 1)
					{
						delta += DecodeLoadBits(1);
					}
					if (deltaNegative != 0)
					{
						delta = -delta;
					}
				}
				last_sample += delta;
				// The sample wraps into [-32768, 32767], so 32760 + 20 = 32780 becomes -32756.
				if (last_sample >= pdwvw.max_delta)
				{
					last_sample -= pdwvw.span;
				}
				else if (last_sample < -pdwvw.max_delta)
				{
					last_sample += pdwvw.span;
				}
				outputSamples[index] = arith_shift_left(last_sample, 32 - pdwvw.bit_width);
				// Stops once the window is empty and no buffered bits remain.
				if (pdwvw.inputBuffer.end == 0 && pdwvw.bit_count == 0)
				{
					break;
				}
			}
			// The width and sample are saved back so that a later call continues from the same
			// point.
			pdwvw.last_delta_width = deltaWidth;
			pdwvw.last_sample = last_sample;
			pdwvw.samplecount += index;
			return index;
		}
		private static int DecodeLoadBits(int bit_count)
		{
			int result = 0;
			bool countZeros = false;
			// In zero-counting mode the call asks for 8 bits, so the -1 return below, which
			// applies only to requests under 8 bits, never stops it; once the payload is exhausted
			// it shifts in zero bytes.
			if (bit_count < 0)
			{
				countZeros = true;
				bit_count = pdwvw.dwm_maxsize;
			}
			while (pdwvw.bit_count < bit_count)
			{
				if (pdwvw.inputBuffer.index >= pdwvw.inputBuffer.end)
				{
					int remaining = encodedData.Length - readIndex;
					
					var bufferLen = (remaining < pdwvw.inputBuffer.buffer.Length) ? remaining : pdwvw.inputBuffer.buffer.Length;
					Array.Copy(encodedData, readIndex, pdwvw.inputBuffer.buffer, 0, bufferLen);
					readIndex += bufferLen;
					pdwvw.inputBuffer.end = bufferLen;
					pdwvw.inputBuffer.index = 0;
				}
				if (bit_count < 8 && pdwvw.inputBuffer.end == 0)
				{
					return -1;
				}
				// Older bits fall off the top of the int, but only the low bit_count bits are ever
				// read.
				pdwvw.bits = arith_shift_left(pdwvw.bits, 8);
				if (pdwvw.inputBuffer.index < pdwvw.inputBuffer.end)
				{
					pdwvw.bits |= pdwvw.inputBuffer.buffer[pdwvw.inputBuffer.index];
					pdwvw.inputBuffer.index++;
				}
				pdwvw.bit_count += 8;
			}
			if (countZeros)
			{
				while (result < pdwvw.dwm_maxsize)
				{
					// The 1 bit that ends the run is consumed too, but a run that reaches 8 zeros
					// consumes no ending bit.
					pdwvw.bit_count--;
					if ((pdwvw.bits & (1 << pdwvw.bit_count)) != 0)
					{
						break;
					}
					result++;
				}
			}
			else
			{
				// Takes the requested bits just below the unread top; with bit_count 10 and a
				// request for 3, this reads bits 9 to 7.
				result = (pdwvw.bits >> (pdwvw.bit_count - bit_count)) & ((1 << bit_count) - 1);
				pdwvw.bit_count -= bit_count;
			}
			return result;
		}
		private static int arith_shift_left(int x, int shift) 
		{
			return x << shift;
		}	
	}
}
