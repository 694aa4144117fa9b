/*
 * Locates and creates saved construct folders under the Server subfolder of the saved constructs
 * path. Each construct has a folder named after it, holding "<name> - Construct.txt" and a
 * Resource Sets subfolder with one text file per set. The construct name and each set name are
 * checked with IsInsideFolder before anything is written. Names that resolve outside the intended
 * folder are rejected with ArgumentException.
 */
using System;
using System.IO;
using MasterServer;

public static class ConstructServices {

	public static bool ConstructExists(string constructName) {
		return File.Exists(ResourceManager.GetSavedConstructResourcesPath(constructName, false));
	}
	
	public static string GetConstructExactName(string constructName) {
		string constructMainPath = ResourceManager.GetSavedConstructResourcesPath(constructName, false);
		FileInfo fileInfo = new FileInfo(constructMainPath);
		DirectoryInfo di = fileInfo.Directory;
		// Looks the file up by name and reads back the name stored on disk, which can differ in
		// letter case where the file system ignores case; with no matching file the [0] index
		// throws, so check ConstructExists first.
		string folderStr = di.GetFiles(fileInfo.Name)[0].Name;
		// Drops the fixed suffix, so "Alpha - Construct.txt" becomes "Alpha".
		folderStr = folderStr.Substring(0, folderStr.Length - " - Construct.txt".Length);

		return folderStr;
	}

	public static void CreateConstruct(string constructName, ResourceDefinition.ConstructResourceFile constructResourceFile, string[] resourceSetNames, string[] resourceSetContents) {
		// The arrays are parallel: resourceSetNames[i] is written with the text in
		// resourceSetContents[i].
		if(resourceSetNames.Length != resourceSetContents.Length) { throw new ArgumentException($"Resource Set names array length ({resourceSetNames.Length}) is not equal to Resource Set contents array length ({resourceSetContents.Length}). They must match."); }

		string constructRootPath = $"{Config.SavedConstructsPath}Server\\{constructName}\\";
		string resourceSetFolderPath = constructRootPath + Config.ResourceSetsFolder;
		string constructMainPath = $"{constructRootPath}{constructName} - Construct.txt";
		// All checks run before any folder or file is created. For example, a name of ..\Other
		// resolves to the Other folder beside Server\ and is rejected.
		if(!IsInsideFolder(constructRootPath, $"{Config.SavedConstructsPath}Server\\") || !IsInsideFolder(constructMainPath, constructRootPath)) { throw new ArgumentException($"Construct name \"{constructName}\" does not resolve to a path inside the constructs folder."); }
		for(int i = 0; i < resourceSetNames.Length; i++) {
			if(!IsInsideFolder(resourceSetFolderPath + resourceSetNames[i] + ".txt", resourceSetFolderPath)) { throw new ArgumentException($"Resource Set name \"{resourceSetNames[i]}\" does not resolve to a path inside the construct's Resource Sets folder."); }
		}
		// This also creates the construct folder and does nothing if it already exists; files
		// already present are overwritten.
		Directory.CreateDirectory(resourceSetFolderPath);
		if(!YamlUtils.TrySaveYAMLFile(constructMainPath, constructResourceFile)) { throw new ArgumentException($"Cannot save construct file at \"{constructMainPath}\"."); }

		for(int i = 0; i < resourceSetNames.Length; i++) {
			File.WriteAllText(resourceSetFolderPath + resourceSetNames[i] + ".txt", resourceSetContents[i]);
		}
	}

	private static bool IsInsideFolder(string path, string folder) {
		string fullFolder = Path.GetFullPath(folder);
		// The trailing separator stops a sibling with a longer name from passing the prefix test,
		// e.g. folder Server\Ab must not accept Server\Abc\x.txt; the comparison ignores case.
		if(!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) { fullFolder += Path.DirectorySeparatorChar; }
		return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
	}
}
