using System;
using System.IO.Hashing;

/// <summary>
/// The standard 32-bit xxHash, seeded. The game client hashes its files the same way.
/// </summary>
public class XXHash : HashFunction {
	private uint seed;

	public XXHash(uint seed) {
		this.seed = seed;
	}

	public uint GetHash(byte[] buf) {
		return XxHash32.HashToUInt32(buf, unchecked((int)seed));
	}

	public override uint GetHash(params int[] data) {
		// Each int is hashed as its four little-endian bytes.
		byte[] bytes = new byte[data.Length * 4];
		for (int i = 0; i < bytes.Length; i++) {
			bytes[i] = (byte)(data[i / 4] >> (8 * (i % 4)));
		}
		return GetHash(bytes);
	}
}
