/*
 * Packs and unpacks data for storage or transfer: run-length and delta coding of ushort arrays,
 * unit-float quantising, deflate and LZ4 byte compression, seven-bit variable-length integers, and
 * protobuf serialisation. Each encoder has a matching decoder, and they share no state beyond the
 * empty array. Callers chain them as needed: SerializeAndZipProtoBufObject runs protobuf then
 * deflate, and its partner undoes the two in reverse order.
 */
using System;
using System.IO;

using System.Collections.Generic;

using Ionic.Zlib;

using Lz4Net;

public static class Compression {
	
	#region RLE Compression
	// One must save the index each time a new chunk starts within a Chunk
	// The index is the index of the last element of the previous chunk
	public static ushort[] RleEncodeUshorts(ushort[] input) {
		// Each run becomes its value plus, when the run is longer than one, a count word with the
		// top bit set, so [5,5,5,7] becomes [5, 0x8003, 7]. Values must stay below 0x8000, since
		// the decoder reads any word with that bit as a count.
		if (input == null || input.Length == 0) return emptyUshorts;
		if (input.Length == 1) return new ushort[]{input[0]};
		
		List<ushort> values = new List<ushort>();
		int repeatingCount = 1;
		ushort curValue = input[0];
		
		for (int i = 1; i < input.Length; i++) {
			if (input[i] != curValue) {
				values.Add(curValue);
				if (repeatingCount > 1) {
					// Runs over 32766 emit 0xFFFF words worth 32766 each before the final count,
					// so a run of 32767 gives 0xFFFF, 0x8001.
					while (repeatingCount > 32766) {
						values.Add(65535); // 0xFFFF
						repeatingCount -= 32766;
					}
					values.Add((ushort)(0x8000 | repeatingCount));
				}
				repeatingCount = 1;
				curValue = input[i];
			}
			else {
				repeatingCount++;
			}
		}
		values.Add(curValue);
		if (repeatingCount > 1) {
			while (repeatingCount > 32766) {
				values.Add(65535);
				repeatingCount -= 32766;
			}
			values.Add((ushort)(0x8000 | repeatingCount));
		}
		
		return values.ToArray();
	}
	
	public static ushort[] RleDecodeUshorts(ushort[] input) {
		if (input == null || input.Length == 0) return emptyUshorts;
		List<ushort> values = new List<ushort>();
		
		ushort curValue, repeatingCount;
		// The loop looks one word ahead, so it stops before the last word, which is handled after
		// it. For [5, 0x8003, 7] it adds three 5s, skips the count, and the 7 is appended below.
		for (int i = 0; i < input.Length - 1; i++) {
			curValue = input[i];
			repeatingCount = input[i + 1];
			if ((repeatingCount & 0x8000) == 0x8000) {
				// Special indicator. Might have multiple of them in a row
				int count = 0;
				while (repeatingCount == 65535) {
					count += 32766;
					i++;
					repeatingCount = input[i + 1];
				}
				count += (ushort)(repeatingCount & (~0x8000));
				
				for (int v = 0; v < count; v++) {
					values.Add(curValue);
				}
				i++; // We don't want to handle repeatingCount later.
			}
			else {
				values.Add(curValue);
			}
		}
		if ((input[input.Length - 1] & 0x8000) != 0x8000) {
			values.Add(input[input.Length - 1]);
		}
		
		
		return values.ToArray();
	}
	
	// Delta encodes a ushort array, with several starting indecies.
	public static ushort[] DeltaEncodeUshorts(ushort[] ushorts, int[] startIndecies) {
		// startIndecies must start at 0 and ascend. Each segment keeps its first value and stores
		// later ones as wrapping differences, so [10,12,15,3,4] with starts {0,3} gives
		// [10,2,3,3,1].
		if (ushorts == null || ushorts.Length == 0 || startIndecies == null || startIndecies.Length == 0 || startIndecies[0] != 0) return emptyUshorts;
		
		ushort[] encodedUshorts = new ushort[ushorts.Length];
		
		for (int i = 0; i < startIndecies.Length; i++) {
			int j = startIndecies[i];
			int endingIndex = i == startIndecies.Length - 1 ? ushorts.Length : startIndecies[i + 1];
			
			encodedUshorts[j] = ushorts[j];
			j++;
			while (j < endingIndex) {
				encodedUshorts[j] = (ushort)(ushorts[j] - ushorts[j - 1]);
				j++;
			}
		}
		return encodedUshorts;
	}
	
	public static ushort[] DeltaDecodeUshorts(ushort[] encodedUshorts, int[] startIndecies) {
		// Unlike the encoder, bad input gives null rather than an empty array.
		if (encodedUshorts == null || encodedUshorts.Length == 0 || startIndecies == null || startIndecies.Length == 0 || startIndecies[0] != 0) return null;
		
		ushort[] ushorts = new ushort[encodedUshorts.Length];
		
		for (int i = 0; i < startIndecies.Length; i++) {
			int j = startIndecies[i];
			int endingIndex = i == startIndecies.Length - 1 ? encodedUshorts.Length : startIndecies[i + 1];
			
			ushorts[j] = encodedUshorts[j];
			j++;
			while (j < endingIndex) {
				ushorts[j] = (ushort)(ushorts[j - 1] + encodedUshorts[j]);
				j++;
			}
		}
		return ushorts;
	}
	#endregion

	public static byte UnitFloatToByte(float f) {
		// Expects f in 0..1: 1.0 gives 255, and 0.5 gives 127.5, which Math.Round's default
		// half-to-even rounding makes 128.
		return (byte)(ushort)Math.Round(f * 0xFF);
	}
	public static float ByteToUnitFloat(byte b) {
		return (float)b / 0xFF;
	}
	
	private static ushort[] emptyUshorts = new ushort[0];

	public static byte[] ZipEncodeByteArray(byte[] bytes, CompressionLevel compressionLevel = CompressionLevel.Default) {
		using (MemoryStream output = new MemoryStream()) {
			// The deflate stream must be disposed first so its last block reaches output; ToArray
			// still works on a closed MemoryStream.
			using (DeflateStream gzip = new DeflateStream(output, CompressionMode.Compress, compressionLevel)) {
				gzip.Write(bytes, 0, bytes.Length);
			}
			return output.ToArray();
		}
	}
	
	public static byte[] ZipDecodeByteArray(byte[] zip, CompressionLevel compressionLevel = CompressionLevel.Default) {
		if (zip == null) return null;
		using (DeflateStream gzip = new DeflateStream(new MemoryStream(zip), CompressionMode.Decompress, compressionLevel)) {
			const int size = 4096;
			byte[] buffer = new byte[size];
			using (MemoryStream output = new MemoryStream()) {
				int count = 0;
				do {
					count = gzip.Read(buffer, 0, size);
					if (count > 0) {
						output.Write(buffer, 0, count);
					}
				}
				while (count > 0);
				return output.ToArray();
			}
		}
	}

	public static byte[] Lz4EncodeByteArray(byte[] bytes, Lz4Mode compressionLevel,
		byte[] compressionBuffer = null, int len = -1) {
		// A len of -1 means the whole array. compressionBuffer is passed by ref so it may be
		// replaced, and only its first compressedBytesCount bytes are copied out, so one buffer
		// can be reused across calls.
		int compressedBytesCount = 
			Lz4.Compress(bytes, 0, len == -1 ? bytes.Length:len, ref compressionBuffer, compressionLevel);
		byte[] retBytes = new byte[compressedBytesCount];
		System.Buffer.BlockCopy(compressionBuffer, 0, retBytes, 0, compressedBytesCount);
		return retBytes;
	}
	
	public static byte[] Lz4DecodeByteArray(byte[] lz4CompressedByte) {
		return Lz4.DecompressBytes(lz4CompressedByte);
	}
	
	/// <summary>
	/// Returns the count from Lz4.Decompress; if the library replaces the buffer, the caller's
	/// reference still points at the old one.
	/// </summary>
	public static int Lz4DecodeByteArray(byte[] lz4CompressedByte, byte[] decompressedBuffer) {
		return Lz4.Decompress(lz4CompressedByte, 0, ref decompressedBuffer);
	}

	public static byte[] SevenBitEncodeInteger(int value) {
		List<byte> byteList = new List<byte>();
		// Seven bits go in each byte, lowest first, with the top bit set on all but the last, so
		// 300 becomes [0xAC, 0x02]. Only non-negative values round-trip, since a negative one
		// skips the loop.
		while (value > 127) { //Lower seven bits are full
			byteList.Add((byte)((value & 0x7F) | 0x80));// & 01111111 | 10000000
			value >>= 7;
		}
		byteList.Add((byte)(value & 0x7F)); // & with 0111111

		return byteList.ToArray();
	}
	
	public static int SevenBitDecodeInteger(byte[] bytes, int startingIndex, out int length) {
		int retInt = 0;
		int shift = 0;
		// Starts one early because the loop increments first. [0xAC, 0x02] read from index 0 gives
		// 0x2C | 2 << 7 = 300 and a length of 2.
		int curIndex = startingIndex - 1;
		do {
			curIndex++;
			// The encoder writes the lowest seven bits first.
			retInt |= (bytes[curIndex] & 0x7F) << shift;
			shift += 7;
		} while ((bytes[curIndex] & 0x80) == 0x80);

		length = curIndex - startingIndex + 1;
		return retInt;
	}

	public static byte[] SerializeProtoBufObject<T>(T obj) {
		using (var ms = new MemoryStream()) {
			ProtoBuf.Serializer.Serialize(ms, obj);
			return ms.ToArray();
		}
	}
	public static T DeserializeProtoBufObject<T>(byte[] bytes) {
		using (var ms = new MemoryStream(bytes)) {
			return ProtoBuf.Serializer.Deserialize<T>(ms);
		}
	}

	public static byte[] SerializeAndZipProtoBufObject<T>(T obj) {
		byte[] tempBytes = SerializeProtoBufObject(obj);
		return ZipEncodeByteArray(tempBytes);
	}
	public static T UnzipAndDeserializeProtoBufObject<T>(byte[] bytes) {
		byte[] tempBytes = ZipDecodeByteArray(bytes);
		return DeserializeProtoBufObject<T>(tempBytes);
	}

}
