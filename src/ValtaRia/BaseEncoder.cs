using System;

namespace ValtaRia
{
	/// <summary>
	/// Convert to different Base
	/// This encoder is \0 safe. 
	/// </summary>
	public class BaseEncoder
	{
		private readonly byte[] byteIndexMap;

		public readonly char[] CharacterSet;
		public readonly bool PaddingEnabled;

		/// <summary>
		/// Build with base n
		/// </summary>
		/// <param name="characterSet">Array of n chars</param>
		/// <param name="paddingEnabled">Enable '=' padding</param>
		public BaseEncoder(char[] characterSet, bool paddingEnabled)
		{
			this.PaddingEnabled = paddingEnabled;
			this.CharacterSet = characterSet;
			this.byteIndexMap = BuildCharacterIndexTable(this.CharacterSet);
		}

		public unsafe string ToBase(byte[] data)
		{
			int tInput;
			if (data == null || (tInput = data.Length) == 0)
			{
				return string.Empty;
			}

			fixed (byte* pInput = data)
			fixed (char* pChars = this.CharacterSet)
			{
				byte* tPivoted = pInput;

				// Bytes short of a full last group. For 4 bytes, 4 % 3 = 1, so this becomes 2.
				int tMulOf3Diff = tInput % 3;
				if (tMulOf3Diff > 0)
					tMulOf3Diff = 3 - tMulOf3Diff;
				// Rounds up: 4 bytes give 2 groups and 8 chars, or 6 chars without padding.
				int numGroups = (tInput - 1) / 3 + 1;
				int tResultLength = numGroups * 4;
				char[] tResultChars = new char[tResultLength];

				fixed (char* tResultPtr = tResultChars)
				{
					char* tResult = tResultPtr;

					// Starts at 1 so the last group is left for the code below, which may pad it.
					for (int x = 1; x < numGroups; x++)
					{
						byte bData1 = *tPivoted++;
						byte bData2 = *tPivoted++;
						byte bData3 = *tPivoted++;

						*tResult++ = pChars[(bData1 & 0xfc) >> 2];
						*tResult++ = pChars[((bData2 & 0xf0) >> 4) | ((bData1 & 0x03) << 4)];
						*tResult++ = pChars[((bData3 & 0xc0) >> 6) | ((bData2 & 0x0f) << 2)];
						*tResult++ = pChars[bData3 & 0x3f];
					}

					// Two bytes are missing: the last group holds one input byte and ends in two
					// '='.
					bool tPadBytes2 = tMulOf3Diff == 2;
					bool tPadBytes3 = tMulOf3Diff > 0;
					byte bData1Final = *tPivoted++;
					byte bData2Final = tPadBytes2 ? (byte)0x00 : *tPivoted++;
					byte bData3Final = tPadBytes3 ? (byte)0x00 : *tPivoted++;

					*tResult++ = pChars[(bData1Final & 0xfc) >> 2];
					*tResult++ = pChars[((bData2Final & 0xf0) >> 4) | ((bData1Final & 0x03) << 4)];
					*tResult++ = tPadBytes2 ? '=' : pChars[((bData3Final & 0xc0) >> 6) | ((bData2Final & 0x0f) << 2)];
					*tResult++ = tPadBytes3 ? '=' : pChars[bData3Final & 0x3f];
					// Without padding, the length is cut so the '=' chars are not returned.
					if (!this.PaddingEnabled)
					{
						if (tPadBytes2)
						{
							tResultLength--;
						}
						if (tPadBytes3)
						{
							tResultLength--;
						}
					}
				}

				return new string(tResultChars, 0, tResultLength);
			}
		}

		public unsafe byte[] FromBase(string data)
		{
			int tInput = data == null ? 0 : data.Length;
			if (tInput == 0)
			{
				return new byte[0];
			}

			fixed (char* tInput64Chars = data.ToCharArray())
			{
				char* tPivoted = tInput64Chars;

				// Unpadded input has missing chars, not '='. Six chars give 2 groups, 2 missing,
				// and 4 output bytes.
				int numGroups = (tInput - 1) / 4 + 1;
				int tOutputLength = numGroups * 3;

				int tPaddingChars = numGroups * 4 - tInput;
				// A trailing "==" or "=" overrides the count, so "QQ==" yields 1 byte.
				if (tInput > 2 && tInput64Chars[tInput - 2] == '=')
				{
					tPaddingChars = 2;
				}
				else if (tInput > 1 && tInput64Chars[tInput - 1] == '=')
				{
					tPaddingChars = 1;
				}
				byte[] tResult = new byte[tOutputLength - tPaddingChars];

				fixed (byte* tOutput = tResult)
				{
					byte* tTraverse = tOutput;
					byte b0, b1;

					for (int x = 1; x < numGroups; x++)
					{
						b0 = this.byteIndexMap[(int)*tPivoted++];
						b1 = this.byteIndexMap[(int)*tPivoted++];
						*tTraverse++ = (byte)((b0 << 2) | ((b1 & 0x30) >> 4));

						b0 = this.byteIndexMap[(int)*tPivoted++];
						*tTraverse++ = (byte)(((b0 & 0x3c) >> 2) | ((b1 & 0x0f) << 4));

						b1 = this.byteIndexMap[(int)*tPivoted++];
						*tTraverse++ = (byte)(((b0 & 0x03) << 6) | (b1));
					}

					b0 = this.byteIndexMap[(int)*tPivoted++];
					b1 = this.byteIndexMap[(int)*tPivoted++];
					*tTraverse++ = (byte)((b0 << 2) | ((b1 & 0x30) >> 4));

					if (tPaddingChars != 2)
					{
						b0 = this.byteIndexMap[(int)*tPivoted++];
						*tTraverse++ = (byte)(((b0 & 0x3c) >> 2) | ((b1 & 0x0f) << 4));
					}

					if (tPaddingChars == 0)
					{
						b1 = this.byteIndexMap[(int)*tPivoted++];
						*tTraverse++ = (byte)(((b0 & 0x03) << 6) | (b1));
					}
				}

				return tResult;
			}
		}

		private static byte[] BuildCharacterIndexTable(char[] pCharSet)
		{
			// 123 entries cover codes 0 to 122 ('z'), so every char in the set must be below 123.
			// Chars outside the set map to 0.
			byte[] tTable = new byte[123];
			for (byte index = 0; index < pCharSet.Length; index++)
				tTable[(byte)pCharSet[index]] = index;
			return tTable;
		}
	}
}
