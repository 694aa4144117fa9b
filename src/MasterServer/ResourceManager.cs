/*
 * Decides which resource files a client must download before joining a construct, and packs those
 * files for sending. ServerTryGetResourcesRequiredMsg compares the paths and hashes the client
 * reports against the server's saved construct file, that file's resource sets, and the local
 * asset files those sets reference, and builds a download-required message of missing and
 * mismatched entries. ServerGetZippedResourcePack then reads the listed files into a ResourcePack,
 * which is binary-serialised and compressed; decoding uses a binder limited to the pack's own
 * types. Definition files are named by codes such as "R:C:name" and "R:RS:name" that map to
 * per-construct paths, while other entries are paths relative to the root. The class also fills in
 * the IRC server config template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Ionic.Zlib;
using CompressionLevel = Ionic.Zlib.CompressionLevel;

namespace MasterServer
{
    using SD = System.Diagnostics;

    public class ResourceManager
    {
        /// <summary>
        /// Codes are built as ResourceFileCode + kind + ":" + name. For example, "R:" + "C" + ":" +
        /// "Arena" gives "R:C:Arena". The first constant already carries its colon, so splitting on
        /// ':' yields the three parts "R", "C" and "Arena".
        /// </summary>
        public const string ResourceFileCode = "R:";
        public const string ConstructFileCode = "C";
        public const string ResourceSetCode = "RS";

        /// <summary>
        /// Reads the IRC template, substitutes each placeholder token with its config value, and
        /// writes the result to the target path. If either the read or the write throws, it logs
        /// and returns false. Each Replace swaps every occurrence of a token, and leaves the text
        /// unchanged when the token is absent.
        /// </summary>
        public static bool CreateIRCConfigFile()
        {
            string sourcePath = Config.RootPath + Config.ConfigFile.IRCServerConfigPlxsysSource;
            string targetPath = Config.RootPath + Config.ConfigFile.IRCServerTargetConfig;

            string config;
            try
            {
                config = File.ReadAllText(sourcePath);
            }
            catch (Exception _)
            {
                Logger.LogError($"Unable to find IRC config template at \"{sourcePath}\"");
                return false;
            }


            config = config.Replace("Calmerio:ServerName", Config.ConfigFile.ServerName);
            config = config.Replace("Calmerio:ServerDescription", Config.ConfigFile.ServerDescription);
            config = config.Replace("Calmerio:IRCChatServerPort", Config.ConfigFile.IRCChatServerPort.ToString());
            config = config.Replace("Calmerio:AdminName", Config.ConfigFile.IRCAdminName);
            config = config.Replace("Calmerio:AdminNick", Config.ConfigFile.IRCAdminNickName);
            config = config.Replace("Calmerio:AdminEmail", Config.ConfigFile.IRCAdminEmail);

            try
            {
                File.WriteAllText(targetPath, config);
            }
            catch (Exception _)
            {
                Logger.LogError($"Unable to write IRC config at \"{targetPath}\"");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load saved construct file from server. If construct is new, then load template on server and
        /// send this instead (the save path will be empty).
        /// </summary>
        /// <param name="targetConstruct"></param>
        /// <returns></returns>
        public static ResourceDefinition.ConstructResourceFile LoadConstructResourcesFile(string targetConstruct, bool loadTemplate)
        {
            string path;
            if (loadTemplate)
            {
                path = GetConstructTemplateResourcesPath(targetConstruct, false);
            }
            else
            {
                path = GetSavedConstructResourcesPath(targetConstruct, false);
            }
            
            ResourceDefinition.ConstructResourceFile constFile;
            // A failed YAML load logs a warning and yields null instead of throwing, so every
            // caller must handle null.
            if (!YamlUtils.TryLoadYAMLFileFromPath<ResourceDefinition.ConstructResourceFile>(path, out constFile))
            {
                Logger.LogWarning($"Could not load construct resources file: \"{path}\".");
                return null;
            }
            return constFile;
        }
        
        /// <summary>
        /// Returns true when the client must download something, or when the check cannot continue
        /// (resourcesRequiredMsg is then null). It returns false only when every required server
        /// file is on the client with a matching hash. The check runs in two stages: first the
        /// construct and resource set definition files, then the assets those definitions
        /// reference. hashSeed seeds the comparison hasher, while each outgoing message carries a
        /// fresh seed from Network.GetHashSeed.
        /// </summary>
        public static bool ServerTryGetResourcesRequiredMsg(string constructName, uint hashSeed, NetBase.ServerResourceRequirementsReplyMsg replyMsg, out NetBase.ServerResourcesDownloadRequiredMsg resourcesRequiredMsg)
        {
            // Expected codes are the construct code first, then one RS code per resource set named
            // in the saved construct file.
            var constructAndResourceSetPathCodes = GetConstructAndResourceDefinitionFilePathCodes(constructName, true);
            // If the client reported no paths, or lacks any definition file, every definition code
            // is sent as a new file with no updated paths.
            if (replyMsg.ResourceFilePaths == null || !constructAndResourceSetPathCodes.All(p => replyMsg.ResourceFilePaths.Contains(p)))
            {
                resourcesRequiredMsg = new NetBase.ServerResourcesDownloadRequiredMsg(constructAndResourceSetPathCodes, null, Network.GetHashSeed());
                Logger.LogVerbose("Client needs construct resource file or resource set files. Sending file pack.");
                return true;
            }

            // Each path pairs with the hash at the same index. Unequal array lengths end the check
            // with true and a null message.
            if (replyMsg.ResourceFilePaths.Length != replyMsg.ResourceHashes.Length || replyMsg.AssetFilePaths.Length != replyMsg.AssetHashes.Length)
            {
                resourcesRequiredMsg = null;
                return true;
            }

            XXHash hasher = null;
            List<string> hashMismatches = null;
            // Only definition codes are hashed at this stage; the client's asset entries are
            // skipped. For example, for [R:C:Arena, some/texture.png] only R:C:Arena is hashed.
            for (int i = 0; i < replyMsg.ResourceFilePaths.Count(); i++)
            {
                string filePath = replyMsg.ResourceFilePaths[i];

                // Only check hashes of resource files belonging to the construct. We don't care
                // about (or even have) the others for this client.
                if (!constructAndResourceSetPathCodes.Contains(filePath))
                {
                    continue;
                }

                // Create the hasher here in case we're checking from a pack of construct
                // resource files only.
                if (hasher == null)
                {
                    hasher = new XXHash(hashSeed);
                }

                // A code resolves to a per-construct saved path; anything else is taken as
                // relative to the root path.
                string fullFilePath = filePath.StartsWith(ResourceFileCode) ?
                    ConvertResourceCodeToFullPath(filePath, constructName)
                    : Config.RootPath + filePath;

                uint serverHash = GetFileHash(fullFilePath, hasher);
                uint clientHash = replyMsg.ResourceHashes[i];
                if (serverHash != clientHash)
                {
                    if (hashMismatches == null)
                    {
                        hashMismatches = new List<string>();
                    }
                    hashMismatches.Add(filePath);
                }
            }

            // Any definition mismatch returns now, listing only those codes as new files. Assets
            // are checked only once the client holds current definitions, because the required
            // asset list is derived from them.
            if (hashMismatches != null)
            {
                resourcesRequiredMsg = new NetBase.ServerResourcesDownloadRequiredMsg(hashMismatches.ToArray(), null, Network.GetHashSeed());
                Logger.LogVerbose($"Client hash mismatch on {hashMismatches.Count}/{constructAndResourceSetPathCodes.Length - 1} resource set file. Sending resource file pack.");
                return true;
            }

            // The client has up to date construct and resource set file(s), so check
            // all other files referenced by the resource file(s).

            var clientFilePaths = new Dictionary<string, uint>();
            // Builds one map from client path to hash, covering both definition and asset entries.
            // A duplicate path keeps its first hash.
            for (int i = 0; i < replyMsg.ResourceFilePaths.Length; i++)
            {
                if (!clientFilePaths.ContainsKey(replyMsg.ResourceFilePaths[i]))
                {
                    clientFilePaths.Add(replyMsg.ResourceFilePaths[i], replyMsg.ResourceHashes[i]);
                }
            }
            for (int i = 0; i < replyMsg.AssetFilePaths.Length; i++)
            {
                if (!clientFilePaths.ContainsKey(replyMsg.AssetFilePaths[i]))
                {
                    clientFilePaths.Add(replyMsg.AssetFilePaths[i], replyMsg.AssetHashes[i]);
                }
            }

            // Holds everything the client must hold: the construct code, each resource set code,
            // and every local asset path. The set collapses duplicates across resource sets.
            var serverFilePaths = new HashSet<string>();
            // There will be exactly one construct resource file path in this project.
            serverFilePaths.Add(ResourceFileCode + ConstructFileCode + ":" + constructName);

            // From here on, any failure (no construct file, or a missing or unloadable resource
            // set) logs and returns true with a null message.
            var constructResFile = LoadConstructResourcesFile(constructName, false);
            if (constructResFile == null)
            {
                Logger.LogError($"Cannot find construct resources file for construct \"{constructName}\".");
                resourcesRequiredMsg = null;
                return true;
            }
            if (constructResFile.ResourceSetNames != null)
            {
                foreach (var resSetPath in constructResFile.ResourceSetNames)
                {
                    // The code is built from the set name, while the file itself is read from the
                    // construct's own resource set folder.
                    var locResSetPath = ResourceFileCode + ResourceSetCode + ":" + resSetPath;
                    var resSetFilePath = GetConstructResourceSetPath(resSetPath, constructName, false);
                    serverFilePaths.Add(locResSetPath);

                    // Get path to each referenced asset from the resource set.
                    if (!File.Exists(resSetFilePath))
                    {
                        Logger.LogError($"Cannot find resource set \"{resSetPath}\" in construct \"{constructName}\".");
                        resourcesRequiredMsg = null;
                        return true;
                    }
                    
                    var resSet = YamlUtils.LoadResourceSet(resSetFilePath);

                    if (resSet == null)
                    {
                        Logger.LogError($"Cannot load resource set \"{resSetPath}\".");
                        resourcesRequiredMsg = null;
                        return true;
                    }

                    // Asset paths are matched against the client's map by exact string, so they
                    // must be in the same relative form the client reports.
                    var resourceFiles = GetServerFilePathsFromResourceSet(resSet);
                    for (int i = 0; i < resourceFiles.Length; i++)
                    {
                        serverFilePaths.Add(resourceFiles[i]);
                    }
                }
            }

            // Iterate over file paths on the server and see which ones are new to the client. Create a list
            // of these files for the client.
            var missingFiles = new List<string>();
            var mismatchedHashes = new List<string>();
            // Each required path is sorted into one of two lists. A path absent from the client
            // map is missing; a present one is hashed here and, if different, counted as
            // mismatched. For example, if the server needs {R:C:Arena, a.png, b.png} and the
            // client reports R:C:Arena plus a.png with a wrong hash, the result is missing [b.png]
            // and mismatched [a.png].
            foreach (var p in serverFilePaths)
            {
                var path = p;
                // The original code p stays the key for map lookups and for both lists; only the
                // resolved path is used for file access.
                path = path.StartsWith(ResourceFileCode) ? ConvertResourceCodeToFullPath(path, constructName) : Config.RootPath + path;
                if (!clientFilePaths.ContainsKey(p))
                {
                    missingFiles.Add(p);
                }
                else
                {
                    // The hasher is created on first use and may already exist from the definition
                    // stage, which used the same seed.
                    if (hasher == null)
                    {
                        hasher = new XXHash(hashSeed);
                    }

                    if (!File.Exists(path))
                    {
                        Logger.LogWarning($"Missing file on server: \"{path}\". Cosntruct cannot start!");
                        resourcesRequiredMsg = null;
                        return true;
                    }

                    uint fileHash = GetFileHash(path, hasher);

                    // NOTE: a client could send a (potentially) malicious hash list that differs from the actual
                    // file hash. This wouldn't be possible using Calmerio in vanilla form, but needs to be
                    // considered.
                    if (clientFilePaths[p] != fileHash)
                    {
                        mismatchedHashes.Add(p);
                    }
                }
            }

            // False is the only "nothing to download" outcome. Otherwise missing paths go out as
            // new files and mismatches as updated files.
            if (missingFiles.Count == 0 && mismatchedHashes.Count == 0)
            {
                resourcesRequiredMsg = null;
                return false;
            }
            else
            {
                Logger.LogVerbose($"Client does not meet resource requirements. {missingFiles.Count} missing files. {mismatchedHashes.Count} hash mismatches.");
                resourcesRequiredMsg = new NetBase.ServerResourcesDownloadRequiredMsg(missingFiles.ToArray(), mismatchedHashes.ToArray(), Network.GetHashSeed());
                return true;
            }
        }

        /// <summary>
        /// Gets the files indicated by the specified requirements message and zips them into a pack ready
        /// for sending to the client.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="constructName"></param>
        /// <param name="zippedPack">Zipped pack of requested files</param>
        /// <returns></returns>
        public static bool ServerGetZippedResourcePack(
            NetBase.ServerResourcesDownloadRequiredMsg msg, string constructName, out byte[] zippedPack)
        {
            var paths = new List<string>();
            var bytes = new List<byte[]>();
            ResourcePack pack;

            // Send the whole required load if new files are null.
            if (msg.NewFilePaths == null)
            {
                // Send the construct resources file.
                paths.Add(GetSavedConstructResourcesPath(constructName, true));
                // The entry is named by the relative saved path, while its bytes are read from the
                // absolute one.
                bytes.Add(File.ReadAllBytes(GetSavedConstructResourcesPath(constructName, false)));
            }
            else
            {
                // Construct a new pack containing both new and updated files.
                foreach (var p in msg.NewFilePaths)
                {
                    // Entries keep the requested code or relative path as their name, so paths[i]
                    // and bytes[i] stay paired by index. Any new file that cannot be found aborts
                    // the whole pack with false and a null result.
                    paths.Add(p);
                    try
                    {
                        string fullFilePath = p.StartsWith(ResourceFileCode) ?
                            ConvertResourceCodeToFullPath(p, constructName)
                            : Config.RootPath + p;
                        if (!File.Exists(fullFilePath))
                        {
                            zippedPack = null;
                            Logger.LogWarning($"Could not find file at \"{Config.RootPath + p}\" while creating zipped resource pack for client for construct \"{constructName}\".");
                            return false;
                        }
                        bytes.Add(File.ReadAllBytes(fullFilePath));
                    }
                    catch (FileNotFoundException)
                    {
                        Logger.LogWarning($"File \"{Config.RootPath + p}\" not found! Cannot start construct \"{constructName}\"");
                        zippedPack = null;
                        return false;
                    }
                }
                // Updated files are appended after the new ones, keeping the same index pairing.
                if (msg.UpdatedFilePaths != null)
                {
                    foreach (var p in msg.UpdatedFilePaths)
                    {
                        paths.Add(p);
                        try
                        {
                            string fullFilePath = p.StartsWith(ResourceFileCode) ?
                                ConvertResourceCodeToFullPath(p, constructName)
                                : Config.RootPath + p;
                            bytes.Add(File.ReadAllBytes(fullFilePath));
                        }
                        catch (FileNotFoundException)
                        {
                            Logger.LogWarning($"File \"{Config.RootPath + p}\" not found! Cannot start construct \"{constructName}\"");
                            zippedPack = null;
                            return false;
                        }
                    }
                }
            }
            // Both arrays have the same length here, since each path is followed either by its
            // bytes or by an early return.
            pack = new ResourcePack(paths.ToArray(), bytes.ToArray());
            zippedPack = pack.EncodeToZippedBytes();
            return true;
        }

        public static string GetCommonResourceSetPath(string resourceSetName, bool relativePath)
        {
            return $"{(relativePath ? Config.ResourceSetsPathRelative : Config.ResourceSetsPath)}{resourceSetName}.txt";
        }

        /// <summary>
        /// A construct's resource set lives in that construct's folder: &lt;saved
        /// base&gt;Server\&lt;construct&gt;\&lt;resource sets folder&gt;&lt;set&gt;.txt.
        /// relativePath only chooses which Config base is used.
        /// </summary>
        public static string GetConstructResourceSetPath(string resourceSetName, string constructName, bool relativePath)
        {
            return $"{(relativePath ? Config.SavedConstructsPathRelative : Config.SavedConstructsPath)}Server\\{constructName}\\{Config.ResourceSetsFolder}{resourceSetName}.txt";
        }

        /// <summary>
        /// For example, construct "Arena" gives &lt;saved base&gt;Server\Arena\Arena -
        /// Construct.txt.
        /// </summary>
        public static string GetSavedConstructResourcesPath(string constructName, bool relativePath)
        {
            return $"{(relativePath ? Config.SavedConstructsPathRelative : Config.SavedConstructsPath)}Server\\{constructName}\\{constructName} - Construct.txt";
        }

        public static string GetConstructTemplateResourcesPath(string constructName, bool relativePath)
        {
            // Templates are looked up by construct name directly under the template base, joined
            // with a backslash.
            return $"{(relativePath ? Config.ConstructTemplatesPathRelative : Config.ConstructTemplatesPath)}\\{constructName}.txt";
        }

        /// <summary>
        /// Maps a path code to an absolute file. A C code resolves to the construct's saved file,
        /// whatever name follows it; an RS code uses the third part as the set name. Strings that
        /// are not codes come back unchanged, while fewer than three parts or an unknown kind
        /// throws ArgumentException. For example, "R:RS:Forest" splits into ["R","RS","Forest"] and
        /// resolves through GetConstructResourceSetPath("Forest", constructName, false).
        /// </summary>
        private static string ConvertResourceCodeToFullPath(string code, string constructName)
        {
            if (!code.StartsWith(ResourceFileCode))
            {
                return code;
            }

            var codes = code.Split(':');
            if (codes.Length < 3)
            {
                throw new System.ArgumentException($"Resource file code \"{code}\" not correct.");
            }
            
            if (codes[1] == ConstructFileCode)
            {
                return GetSavedConstructResourcesPath(constructName, false);
            }
            else if (codes[1] == ResourceSetCode)
            {
                return GetConstructResourceSetPath(codes[2], constructName, false);
            }
            else
            {
                throw new System.ArgumentException($"Resource file code \"{code}\" not correct.");
            }
        }

        /// <summary>
        /// Reads the whole file into memory, then hashes it with the given seeded hasher.
        /// </summary>
        private static uint GetFileHash(string filePath, XXHash hasher)
        {
            var bytes = System.IO.File.ReadAllBytes(filePath);
            return hasher.GetHash(bytes);
        }

        /// <summary>
        /// Lists the construct code, then one RS code per set in the saved construct file. If that
        /// file fails to load, the list holds only the construct code.
        /// </summary>
        private static string[] GetConstructAndResourceDefinitionFilePathCodes(string constructName, bool relativePath)
        {
            string construct = ResourceFileCode + ConstructFileCode + ":" + constructName;
            var constFile = LoadConstructResourcesFile(constructName, false);
            var paths = new List<string>();
            paths.Add(construct);
            if (constFile != null && constFile.ResourceSetNames != null)
            {
                foreach (string resourceSetName in constFile.ResourceSetNames)
                {
                    paths.Add(ResourceFileCode + ResourceSetCode + ":" + resourceSetName);
                }
            }
            return paths.ToArray();
        }

        /// <summary>
        /// Collects local-file asset paths from a resource set: both textures of every block face,
        /// each audio file, and the six cube-face textures of each background. Empty entries and
        /// paths rejected by PathIsLocalFilePath are skipped, null collections are tolerated at
        /// every level, and each kept path gets the relative resources prefix. Duplicates are kept
        /// here; the caller's HashSet collapses them.
        /// </summary>
        private static string[] GetServerFilePathsFromResourceSet(ResourceDefinition.ResourceSet resourceSet)
        {
            var pathList = new List<string>();

            var blockSet = resourceSet.BlockSet;
            if (blockSet != null)
            {
                if (blockSet.Blocks != null)
                {
                    foreach (var b in blockSet.Blocks)
                    {
                        if (b.Faces != null)
                        {
                            foreach (var f in b.Faces)
                            {
                                if (!string.IsNullOrEmpty(f.Tex1))
                                {
                                    if (ResourceDefinition.ResourceUtil.PathIsLocalFilePath(f.Tex1))
                                    {
                                        pathList.Add(Config.ResourcesPathRelative + f.Tex1);
                                    }
                                }

                                if (!string.IsNullOrEmpty(f.Tex2))
                                {
                                    if (ResourceDefinition.ResourceUtil.PathIsLocalFilePath(f.Tex2))
                                    {
                                        pathList.Add(Config.ResourcesPathRelative + f.Tex2);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            var audioSet = resourceSet.AudioSet;
            if (audioSet != null)
            {
                if (audioSet.AudioFiles != null)
                {
                    foreach (var a in audioSet.AudioFiles)
                    {
                        if (!string.IsNullOrEmpty(a.File))
                        {
                            if (ResourceDefinition.ResourceUtil.PathIsLocalFilePath(a.File))
                            {
                                pathList.Add(Config.ResourcesPathRelative + a.File);
                            }
                        }
                    }
                }
            }

            var bgSet = resourceSet.BackgroundSet;
            if (bgSet != null)
            {
                if (bgSet.Backgrounds != null)
                {
                    foreach (var b in bgSet.Backgrounds)
                    {
                        var paths = new string[] { b.RightTex, b.LeftTex, b.TopTex, b.BottomTex, b.FrontTex, b.BackTex };
                        foreach (var p in paths)
                        {
                            if (!string.IsNullOrEmpty(p))
                            {
                                if (ResourceDefinition.ResourceUtil.PathIsLocalFilePath(p))
                                {
                                    pathList.Add(Config.ResourcesPathRelative + p);
                                }
                            }
                        }
                    }
                }
            }

            return pathList.ToArray();
        }

        #region Zipped Packs

        /// <summary>
        /// Marked serializable so BinaryFormatter can write it; FilePath[i] names the file whose
        /// contents are FileBytes[i].
        /// </summary>
        [Serializable]
        public class ResourcePack
        {
            /// <summary>
            /// Server paths of each file, excluding the root directory.
            /// </summary>
            public string[] FilePath;

            /// <summary>
            /// Bytes of each file.
            /// </summary>
            public byte[][] FileBytes;

            public ResourcePack(string[] filePath, byte[][] fileBytes)
            {
                this.FilePath = filePath;
                this.FileBytes = fileBytes;
            }

            /// <summary>
            /// Serialises the whole object, then compresses it at level 7. DecodeFromZippedBytes
            /// undoes these two steps in reverse order.
            /// </summary>
            public byte[] EncodeToZippedBytes()
            {
                byte[] uncompressedBytes;

                var bf = new BinaryFormatter();
                using (var ms = new MemoryStream())
                {
                    bf.Serialize(ms, this);
                    uncompressedBytes = ms.ToArray();
                }

                return Compression.ZipEncodeByteArray(uncompressedBytes, CompressionLevel.Level7);
            }

            public static ResourcePack DecodeFromZippedBytes(byte[] zippedBytes)
            {
                // Decompression is given the same level that encoding used.
                var uncompressedBytes = Compression.ZipDecodeByteArray(zippedBytes, CompressionLevel.Level7);

                using (var ms = new MemoryStream())
                {
                    var bf = new BinaryFormatter();
                    bf.Binder = new ResourcePackBinder();
                    // The stream is rewound after writing; otherwise Deserialize would start
                    // reading at its end.
                    ms.Write(uncompressedBytes, 0, uncompressedBytes.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    var data = (ResourcePack)bf.Deserialize(ms);
                    return data;
                }
            }

            /// <summary>
            /// Only allows the types a resource pack is made of to be deserialised.
            /// </summary>
            private sealed class ResourcePackBinder : SerializationBinder
            {
                /// <summary>
                /// Matching is by type full name only, ignoring the assembly name. Any other type
                /// anywhere in the serialised graph fails the whole decode with
                /// SerializationException.
                /// </summary>
                private static readonly Type[] AllowedTypes = { typeof(ResourcePack), typeof(string[]), typeof(byte[][]), typeof(byte[]) };

                public override Type BindToType(string assemblyName, string typeName)
                {
                    foreach (var type in AllowedTypes)
                    {
                        if (type.FullName == typeName)
                        {
                            return type;
                        }
                    }
                    throw new SerializationException($"Type \"{typeName}\" is not allowed in a resource pack.");
                }
            }
        }

        #endregion
    }
}
