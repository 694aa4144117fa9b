/*
 * Builds the server's folder layout from a root folder and loads two YAML files from it: the
 * master server configuration and a case-insensitive set of listed server construct names.
 * Initialise must run first, because every path, including the computed
 * ListedServerConstructsPath, is built by appending to RootPath. The loaded values sit in static
 * properties that other code reads. Load and save failures are reported through Logger and a false
 * return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

public class Config {
	/// <summary>
	/// Computed on each read, so it only gives a usable path once SetupPaths has set RootPath.
	/// </summary>
	public static string ListedServerConstructsPath => RootPath + "ListedServerConstructs.txt";
	public static string RootPath { get; private set; }
	public static string ResourceSetsFolder { get; private set; }
	public static string SavedConstructsPath { get; private set; }
	public static string SavedConstructsPathRelative { get; private set; }
	public static string ConstructTemplatesPath { get; private set; }
	public static string ConstructTemplatesPathRelative { get; private set; }
	public static string ResourcesPath { get; private set; }
	public static string ResourcesPathRelative { get; private set; }
	public static string ResourceSetsPath { get; private set; }
	public static string ResourceSetsPathRelative { get; private set; }


	public static ResourceDefinition.ConfigMasterServer ConfigFile { get; private set; }
	public static ResourceDefinition.ListedServerConstructs ListedServerConstructs { get; private set; }


	public static void Initialise() {
		SetupPaths();
	}

	private static void SetupPaths() {
		// CodeBase is a file URI, so it goes through Uri.LocalPath to get a plain local folder.
		// The trailing separator lets the other paths be appended directly.
		RootPath = MasterServer.Server.RootPath != null ? MasterServer.Server.RootPath : Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + Path.DirectorySeparatorChar;
		ResourceSetsFolder = "Resource Sets\\";
		SavedConstructsPathRelative = "Content\\Constructs\\";
		ConstructTemplatesPathRelative = "Content\\Construct Templates\\";
		ResourcesPathRelative = "Content\\Resources\\";
		// Nests the resource sets under the resources folder, giving Content\Resources\Resource
		// Sets\ relative to the root.
		ResourceSetsPathRelative = ResourcesPathRelative + ResourceSetsFolder;
		SavedConstructsPath = RootPath + SavedConstructsPathRelative;
		ConstructTemplatesPath = RootPath + ConstructTemplatesPathRelative;
		ResourcesPath = RootPath + ResourcesPathRelative;
		ResourceSetsPath = RootPath + ResourceSetsPathRelative;
		// Only the saved constructs and resources folders are created here; the templates and
		// resource sets folders are not.
		if (!Directory.Exists(SavedConstructsPath)) { Directory.CreateDirectory(SavedConstructsPath); }
		if (!Directory.Exists(ResourcesPath)) { Directory.CreateDirectory(ResourcesPath); }
	}
	
	public static bool LoadConfigMasterServer() {
		string configPath = RootPath + "ConfigMasterServer.txt";

		// A missing file is replaced by the default text, so a first run always has something to
		// parse.
		if (!File.Exists(configPath)) {
			File.WriteAllText(configPath, ResourceDefinition.ConfigMasterServer.DefaultConfig());
		}

		
		if (!YamlUtils.TryLoadYAMLFileFromPath(configPath, out ResourceDefinition.ConfigMasterServer result)) {
			Logger.LogError(string.Format("Was unable to load Master Server configuration file at \"{0}\".", configPath));
			return false;
		}

		ConfigFile = result;
		// A version other than 0.1 moves the old file aside under a name holding its version and a
		// timestamp, then writes and reloads the defaults. A second mismatch means the default
		// text itself carries the wrong version, and loading fails.
		if (ConfigFile.ConfigVersion != "0.1") {
			File.Move(configPath, string.Format("{0}ConfigMasterServer Backup (v{1}) {2}.txt", RootPath, ConfigFile.ConfigVersion, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")));
			File.WriteAllText(configPath, ResourceDefinition.ConfigMasterServer.DefaultConfig());
			YamlUtils.TryLoadYAMLFileFromPath(configPath, out result);
			ConfigFile = result;

			if (ConfigFile.ConfigVersion != "0.1") {
				Logger.LogError(string.Format("Critical! Game is producing config file with incorrect version! Manually change ConfigMasterServer version to {0} and wait for an update. Sorry! :(", "0.1"));
				return false;
			}
		}

        // Derived fields are filled only after the version check, so they come from the file that
        // was finally kept.
        ConfigFile.SetupCalculatedFields();

		return true;
	}

	public static bool LoadListedServerConstructs() {
		string path = ListedServerConstructsPath;
		if(!File.Exists(path)) {
			// A missing file is not an error: an empty set is created and written out, so the file
			// exists on the next load.
			ListedServerConstructs = new ResourceDefinition.ListedServerConstructs() { Servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
			SaveListedServerConstructs();
			return true;
		}

		if(!YamlUtils.TryLoadYAMLFileFromPath(path, out ResourceDefinition.ListedServerConstructs result)) {
			Logger.LogError(string.Format("Error! Was unable to load ListedServerConstructs file at \"{0}\".", path));
			return false;
		}

		// A file without a Servers entry deserialises to null, so an empty set is put in before
		// the rebuild.
		if(result.Servers == null) { result.Servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
		result.Servers = new HashSet<string>(result.Servers, StringComparer.OrdinalIgnoreCase);		// Rebuilt so that the set uses the case-insensitive comparer
		ListedServerConstructs = result;
		return true;
	}

	public static bool SaveListedServerConstructs() {
		string path = ListedServerConstructsPath;
		// Writes whatever set is currently held, so ListedServerConstructs must already be
		// assigned, as both paths of LoadListedServerConstructs do.
		if(!YamlUtils.TrySaveYAMLFile(path, ListedServerConstructs)) {
			Logger.LogError(string.Format("Error! Was unable to save ListedServerConstructs file at \"{0}\".", path));
			return false;
		}
		return true;
	}
}
