/*
 * Builds a BinaryFormatter whose binder resolves every serialised type name against the running
 * assembly, ignoring the assembly name stored in the stream, so data written by another build of
 * the same code still binds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

// This class allows the application to deserialize objects
// that have the same fields, but from different versions of the same dll.

// For example, changing something trivial such as the order of enums
// causes it to break because the order of the enums will be different
// between versions.

public class CrossAssemblyBinaryFormatter {
	public static BinaryFormatter Get() {
		var formatter = new BinaryFormatter();
		formatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();

		return formatter;
	}

	public sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder {
		// Plain values that can stand alone in a message, such as its type number.
		static readonly Type[] PlainTypes = { typeof(bool), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string) };

		// Only this program's own types and plain values are read back. Any other type is refused
		// before it is made, since the bytes come from another program.
		public override Type BindToType(string assemblyName, string typeName) {
			// The recorded assemblyName is never consulted, which is what lets another build's
			// data bind. The executing assembly's name is substituted, and PlainTypes is tried
			// only when that lookup returns null.
			Type type = Type.GetType(String.Format("{0}, {1}", typeName, Assembly.GetExecutingAssembly().FullName))
				?? PlainTypes.FirstOrDefault(t => t.FullName == typeName);
			if (type == null)
				throw new SerializationException($"Type \"{typeName}\" is not allowed in a message.");
			return type;
		}
	}
}
