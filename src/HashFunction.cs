/*
 * Derives pseudo-random values from integer inputs. Subclasses supply GetHash over an int array,
 * and every Value and Range overload scales that 32-bit hash, so equal inputs give equal outputs
 * for one subclass. The fixed-arity GetHash overloads wrap their arguments in an array and are
 * virtual, so a subclass can avoid that allocation.
 */
using System;

public abstract class HashFunction {
	/// <summary>
	/// Returns a hash of int inputs
	/// </summary>
	public abstract uint GetHash(params int[] data);
	public virtual uint GetHash(int data) {
		return GetHash(new int[] {data});
	}
	public virtual uint GetHash(int x, int y) {
		return GetHash(new int[] {x, y});
	}
	public virtual uint GetHash(int x, int y, int z) {
		return GetHash(new int[] {x, y, z});
	}
	
	/// <summary>
	/// Returns a unit float of int inputs
	/// </summary>
	public float Value(params int[] data) {
		// Dividing by 2^32 puts the result roughly in [0, 1); a hash of 2^31 gives 0.5.
		return (float)GetHash(data) / (float)(1UL << 32);
	}
	public float Value(int data) {
		return (float)GetHash(data) / (float)(1UL << 32);
	}
	public float Value(int x, int y) {
		return (float)GetHash(x, y) / (float)(1UL << 32);
	}
	public float Value(int x, int y, int z) {
		return (float)GetHash(x, y, z) / (float)(1UL << 32);
	}
	
	/// <summary>
	/// Takes a range of int values for the min and max and a
	/// data input and returns the output in that range
	/// </summary>
	public int Range(int min, int max, params int[] data) {
		// max is exclusive and must exceed min, because max - min is the modulus. For example,
		// hash 10 with min 3 and max 7 gives 3 + 10 % 4 = 5.
		return min + (int)(GetHash(data) % (max - min));
	}
	public int Range(int min, int max, int data) {
		return min + (int)(GetHash(data) % (max - min));
	}
	public int Range(int min, int max, int x, int y) {
		return min + (int)(GetHash(x, y) % (max - min));
	}
	public int Range(int min, int max, int x, int y, int z) {
		return min + (int)(GetHash(x, y, z) % (max - min));
	}
	
	/// <summary>
	/// Takes a range of float values for the min and max and a
	/// data input and returns the output in that range
	/// </summary>
	public float Range(float min, float max, params int[] data) {
		// Scales the hash fraction into [min, max); a hash of 2^31 with min 2 and max 4 gives 3.
		return min + (float)GetHash(data) * (float)(max - min) / (float)(1UL << 32);
	}
	public float Range(float min, float max, int data) {
		return min + (float)GetHash(data) * (float)(max - min) / (float)(1UL << 32);
	}
	public float Range(float min, float max, int x, int y) {
		return min + (float)GetHash(x, y) * (float)(max - min) / (float)(1UL << 32);
	}
	public float Range(float min, float max, int x, int y, int z) {
		return min + (float)GetHash(x, y, z) * (float)(max - min) / (float)(1UL << 32);
	}
}
