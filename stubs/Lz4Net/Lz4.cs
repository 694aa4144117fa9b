// Stand-in for the Lz4Net library that Compression.cs was written against; no registry serves it.
// The work is handed on to K4os.Compression.LZ4, whose pickled form carries the original length.
using System;
using K4os.Compression.LZ4;

namespace Lz4Net
{
	public enum Lz4Mode
	{
		Fast,
		HighCompression
	}

	public static class Lz4
	{
		/// <summary>
		/// Compresses length bytes from offset into buffer, which is made or grown as needed, and
		/// returns the compressed length.
		/// </summary>
		public static int Compress(byte[] bytes, int offset, int length, ref byte[] buffer, Lz4Mode mode)
		{
			byte[] packed = LZ4Pickler.Pickle(bytes, offset, length, mode == Lz4Mode.Fast ? LZ4Level.L00_FAST : LZ4Level.L09_HC);
			return CopyInto(packed, ref buffer);
		}

		public static byte[] DecompressBytes(byte[] bytes)
		{
			return LZ4Pickler.Unpickle(bytes);
		}

		/// <summary>
		/// Decompresses the bytes from offset into buffer, which is grown as needed, and returns
		/// the decompressed length.
		/// </summary>
		public static int Decompress(byte[] bytes, int offset, ref byte[] buffer)
		{
			return CopyInto(LZ4Pickler.Unpickle(bytes, offset, bytes.Length - offset), ref buffer);
		}

		private static int CopyInto(byte[] data, ref byte[] buffer)
		{
			if (buffer == null || buffer.Length < data.Length)
				buffer = new byte[data.Length];
			Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
			return data.Length;
		}
	}
}
