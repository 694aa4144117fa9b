/*
 * Wraps YamlDotNet to read and write the program's text files. Loading reads the whole file,
 * replaces tabs and deserialises with PascalCase key names. YAML errors are reported through a
 * bool result and Logger. Saving serialises to memory first and then writes the file.
 */
using YamlDotNet.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Text;

public class YamlUtils {

	static INamingConvention pascalNamingConvention = new YamlDotNet.Serialization.NamingConventions.PascalCaseNamingConvention();


	public static ResourceDefinition.ResourceSet LoadResourceSet(string path) {
		// Returns null on failure, so callers must check it; calculated fields are filled only for
		// a set that loaded.
		if(!TryLoadYAMLFileFromPath<ResourceDefinition.ResourceSet>(path, out ResourceDefinition.ResourceSet result)) {
			Logger.LogWarning("Could not load resource set file: \"" + path + "\".");
			return null;
		} else {
			result.CompleteCalculatedFields();
			return result;
		}
	}

	public static bool TryDeserializeYAML<T>(string text, out T result, out string errorMsg) {
		// YAML does not allow tabs for indentation, so each tab becomes four spaces before
		// parsing.
		text = text.Replace("\t", "    ");

		StringReader stringReader = new StringReader(text);

		var deserializerBuilder = new DeserializerBuilder();
		var deserializer = deserializerBuilder.WithNamingConvention(pascalNamingConvention).Build();

		try {
			result = deserializer.Deserialize<T>(stringReader);
		} catch(YamlDotNet.Core.SyntaxErrorException e) {
			result = default(T);
			errorMsg = "YAML Deserialisation failed due to incorrect syntax. Error Message: " + e.Message;
			return false;
		} catch(System.Runtime.Serialization.SerializationException e) {
			result = default(T);
			errorMsg = "YAML Deserialisation failed due to serialization error. Error Message: " + e.Message;
			return false;
		} catch (YamlDotNet.Core.YamlException e) {
			result = default(T);
			errorMsg = "YAML Deserialisation failed due to serialization error. Error Message: " + e.Message;
			Logger.LogError(e.Message + (e.InnerException == null ? "" : " --> " + e.InnerException.Message));
			return false;
		}
		
		errorMsg = null;
		return true;
	}

	public static bool TryLoadYAMLFileFromPath<T>(string path, out T result) {
		// ReadAllText sits outside any try, so a missing or unreadable file throws instead of
		// returning false.
		string fileInput = System.IO.File.ReadAllText(path);
		if(!TryLoadYAMLFileFromText<T>(fileInput, out result)) {
			Logger.LogError(String.Format("Error loading YAML file from path: {0}", path));
			return false;
		}
		return true;
	}

	public static bool TryLoadYAMLFileFromText<T>(string fileText, out T result) {
		bool success = TryDeserializeYAML(fileText, out result, out var errorMsg);
        if (!success) {
            Logger.LogError(string.Format("Could not load YAML from text input: {0}", errorMsg));
        }
		return success;
	}

	public static bool TrySaveYAMLFile<T>(string path, T input) {
		try {
			Serializer serializer = new Serializer();
			StringBuilder sb = new StringBuilder();
			StringWriter stringWriter = new StringWriter(sb);
			// Serialising into a StringBuilder first means a serialisation error returns false
			// before the file is touched.
			serializer.Serialize(stringWriter, input);
			File.WriteAllText(path, sb.ToString());
		} catch (Exception) {
			return false;
		}
		return true;
	}
}
