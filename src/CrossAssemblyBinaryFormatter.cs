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
		public override Type BindToType(string assemblyName, string typeName) {
			return Type.GetType(String.Format("{0}, {1}", typeName, Assembly.GetExecutingAssembly().FullName));
		}
	}
}
