/*
 * Defines the YAML shapes of a construct's resource list and of resource sets, plus the step that
 * completes a set once it is loaded. ResourceSet.CompleteCalculatedFields walks each sub-set that
 * is present. Each block gets its Id prefixed with the set's Id and its faces expanded to six.
 * Texture, audio and sky box names that match an entry in the set's Files are replaced by that
 * entry's Url. The step changes objects in place and a second call prefixes block Ids again, so it
 * must run only once per loaded set.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using YamlDotNet.Serialization;

namespace ResourceDefinition
{
    #region Serializable

    /// <summary>
    /// Native file for a construct's ConstructResources.yaml. Defines the construct's various resources.
    /// </summary>
    [Serializable]
    public class ConstructResourceFile
    {
        /// <summary>
        /// Whether or not to order the ResourceSets for audio|background resources as listed in the compiled resources file, or start somewhere random.
        /// </summary>
        public bool BackgroundMusicShuffle { get; set; }

        /// <summary>
        /// File name of the resource set that contains the files referenced in BackgroundRingOrder.
        /// </summary>
        public string DefaultBackground { get; set; }

        /// <summary>
        /// The ResourceSets that make up the resources used by the client. These .yaml file are located in "<serveraddress>/Resources/ResourceSets/<resourceName>.yaml".
        /// These ResourceSets are combined by the client into a single set, which is then saved to "<client>/Resources/ResourcesCompiled.yaml".
        /// Used by the client to compile the resources for a construct.
        /// </summary>
        public string[] ResourceSetNames { get; set; }
    }

    #endregion //Serializable

    /// <summary>
    /// A set of resources. Combined to create ResourcesConstruct.
    /// </summary>
    public class ResourceSet
    {
        /// <summary>
        /// Becomes the prefix of every block Id in this set.
        /// </summary>
        public string Id { get; set; }
        public string FileMetaUrl { get; set; }

        /// <summary>
        /// The table used to look up file names. All lookups query it, so it must not be null
        /// whenever the set holds blocks, audio files or backgrounds.
        /// </summary>
        public FileVariable[] Files { get; set; }

        public BlockSet BlockSet { get; set; }
        public AudioSet AudioSet { get; set; }
        public BackgroundSet BackgroundSet { get; set; }

        /// <summary>
        /// Sub-sets left out of the file stay null and are skipped; the three sub-sets do not
        /// depend on each other's results.
        /// </summary>
        public void CompleteCalculatedFields()
        {
            if (BlockSet != null)
                BlockSet.CompleteCalculatedFields(this);
            if (AudioSet != null)
                AudioSet.CompleteCalculatedFields(this);
            if (BackgroundSet != null)
                BackgroundSet.CompleteCalculatedFields(this);
        }
    }

    public class FileVariable
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class BlockSet
    {
        #region File Properties

        public Block[] Blocks { get; set; }

        #endregion //File Properties

        public void CompleteCalculatedFields(ResourceSet resourceSet)
        {
            if (Blocks == null)
                return;

            for (int i = 0; i < Blocks.Length; i++)
            {
                // Each block gets this set and its own block set, so its prefix and lookups come
                // from the set it was loaded with.
                Blocks[i].CompleteCalculatedFields(resourceSet, this);
            }
        }
    }

    public class Block
    {
        #region File Properties

        public string Id { get; set; }
        public string Name { get; set; }
        public bool NoCollision { get; set; }
        public bool IsNotSelectable { get; set; }
        public bool HasTransparency { get; set; }

        public BlockFace[] Faces { get; set; }

        #endregion //File Properties

        /// <summary>
        /// For example, a set with Id base and a block with Id stone gives base:stone, so blocks
        /// with the same Id in different sets no longer collide.
        /// </summary>
        public void CompleteCalculatedFields(ResourceSet resourceSet, BlockSet blockSet)
        {
            // Add the resourceSet's ID to it's own key id to prevent resourceSet key overlap duplication.
            Id = resourceSet.Id + ":" + Id;

            // --------------------------------------------

            ProcessMultiFaces();

            // Runs after ProcessMultiFaces, so all six entries are present. When a face object is
            // shared, it is resolved more than once; after the first pass its textures hold Urls
            // that normally match no file name, so they are left as they are.
            for (int i = 0; i < Faces.Length; i++)
            {
                Faces[i].CompleteCalculatedFields(resourceSet, blockSet, this);
            }
        }

        // Checks the faces for multiple defined faces. Fills up the array so
        // each face is represented by one array face.
        private void ProcessMultiFaces()
        {
            // If the block is not using the standard single block definition.
            if (Faces.Length != 6)
            {
                // The new array holds references to the declared faces, not copies, so one face
                // object may fill several slots and a change to it shows in all of them.
                BlockFace[] newFaces = new BlockFace[6];

                // If there is only one face, each block face is set to that declared face.
                if (Faces.Length == 1)
                {
                    newFaces[0] = Faces[0];
                    newFaces[1] = Faces[0];
                    newFaces[2] = Faces[0];
                    newFaces[3] = Faces[0];
                    newFaces[4] = Faces[0];
                    newFaces[5] = Faces[0];
                }
                // If there are two blocks defined, the first block is set to the first block
                // definition for the front, back, and sides, and the remaining
                // top and bottom faces are set to the second block definition.
                else if (Faces.Length == 2)
                {
                    // For example, declared faces [side, cap] become [side, side, cap, cap, side,
                    // side].
                    newFaces[0] = Faces[0];
                    newFaces[1] = Faces[0];
                    newFaces[2] = Faces[1];
                    newFaces[3] = Faces[1];
                    newFaces[4] = Faces[0];
                    newFaces[5] = Faces[0];
                }
                // If there are three blocks defined, the first block is set to the first block
                // definition for the front, back, and sides, the top face is set to the second
                // block definition, and the bottom face is set to the third block definition.
                else if (Faces.Length == 3)
                {
                    // For example, declared faces [side, top, bottom] become [side, side, top,
                    // bottom, side, side].
                    newFaces[0] = Faces[0];
                    newFaces[1] = Faces[0];
                    newFaces[2] = Faces[1];
                    newFaces[3] = Faces[2];
                    newFaces[4] = Faces[0];
                    newFaces[5] = Faces[0];
                }
                // If there is some other amount, which shouldn't be possible, set all faces to the
                // first declared face.
                else
                {
                    // Reached with four, five, or seven or more declared faces. Every face after
                    // the first is dropped.
                    newFaces[0] = Faces[0];
                    newFaces[1] = Faces[0];
                    newFaces[2] = Faces[0];
                    newFaces[3] = Faces[0];
                    newFaces[4] = Faces[0];
                    newFaces[5] = Faces[0];

                    Logger.LogWarning($"Unsupported number of faces ({Faces.Length}) detected for block \"{Name}\". Setting all faces to the first defined face.", true);
                }

                // Set the faces to the new faces array.
                Faces = newFaces;
            }
        }
    }

    public class BlockFace
    {
        #region File Properties

        public string Tex1 { get; set; }
        public string Tex2 { get; set; }
        public string Shader { get; set; }
        public bool HighRes { get; set; }

        #endregion //File Properties


        /// <summary>
        /// Copies all four fields into a new object; because they are strings and a bool, the copy
        /// shares nothing mutable with the original.
        /// </summary>
        public static BlockFace Clone(BlockFace original)
        {
            BlockFace bFace = new BlockFace();
            bFace.Tex1 = original.Tex1;
            bFace.Tex2 = original.Tex2;
            bFace.Shader = original.Shader;
            bFace.HighRes = original.HighRes;
            return bFace;
        }

        /// <summary>
        /// Tex1 and Tex2 are each matched by exact name against the set's Files, and the first
        /// match wins. A name with no match, such as a Url already resolved, is kept unchanged.
        /// </summary>
        public void CompleteCalculatedFields(ResourceSet resourceSet, BlockSet blockSet, Block block)
        {
            // If is URL
            var fileRef = resourceSet.Files.Where(f => f.Name == Tex1).FirstOrDefault();
            fileRef = resourceSet.Files.Where(f => f.Name == Tex1).FirstOrDefault();
            if (fileRef != null)
            {
                Tex1 = fileRef.Url;
            }

            fileRef = resourceSet.Files.Where(f => f.Name == Tex2).FirstOrDefault();
            if (fileRef != null)
            {
                Tex2 = fileRef.Url;
            }
        }
    }

    public class AudioSet
    {
        #region File Properties

        public AudioFile[] AudioFiles { get; set; }

        #endregion //File Properties

        public void CompleteCalculatedFields(ResourceSet resourceSet)
        {
            if (AudioFiles == null)
                return;

            for (int i = 0; i < AudioFiles.Length; i++)
            {
                AudioFiles[i].CompleteCalculatedFields(resourceSet, this);
            }
        }
    }

    public class AudioFile
    {
        #region File Properties

        public string File { get; set; }

        #endregion //File Properties

        public void CompleteCalculatedFields(ResourceSet resourceSet, AudioSet audioSet)
        {
            // A name with no match in the set's Files is kept as it is.
            File = ResourceUtil.ResolveFileVariable(resourceSet, File);
        }
    }

    public class BackgroundSet
    {
        #region File Properties

        public Background[] Backgrounds { get; set; }

        #endregion //File Properties

        public void CompleteCalculatedFields(ResourceSet resourceSet)
        {
            if (Backgrounds == null)
                return;

            for (int i = 0; i < Backgrounds.Length; i++)
            {
                Backgrounds[i].CompleteCalculatedFields(resourceSet, this);
            }
        }
    }

    /// <summary>
    /// A sky box: one texture for each side.
    /// </summary>
    public class Background
    {
        #region File Properties

        public string RightTex { get; set; }
        public string LeftTex { get; set; }
        public string TopTex { get; set; }
        public string BottomTex { get; set; }
        public string FrontTex { get; set; }
        public string BackTex { get; set; }

        #endregion //File Properties

        /// <summary>
        /// Each of the six sides is looked up on its own, so a sky box can mix resolved Urls and
        /// plain names.
        /// </summary>
        public void CompleteCalculatedFields(ResourceSet resourceSet, BackgroundSet backgroundSet)
        {
            RightTex = ResourceUtil.ResolveFileVariable(resourceSet, RightTex);
            LeftTex = ResourceUtil.ResolveFileVariable(resourceSet, LeftTex);
            TopTex = ResourceUtil.ResolveFileVariable(resourceSet, TopTex);
            BottomTex = ResourceUtil.ResolveFileVariable(resourceSet, BottomTex);
            FrontTex = ResourceUtil.ResolveFileVariable(resourceSet, FrontTex);
            BackTex = ResourceUtil.ResolveFileVariable(resourceSet, BackTex);
        }
    }

    public static class ResourceUtil
    {
        /// <summary>
        /// A path relative to the resources folder is local. A web URL, such as a resolved file
        /// variable, is not.
        /// </summary>
        public static bool PathIsLocalFilePath(string path)
        {
            Uri uri;
            // A relative path such as Textures/a.png fails to parse as absolute and counts as
            // local. A rooted path such as C:\x parses as a file URI and also counts as local,
            // while an http or https URL does not. A null path fails to parse and counts as local.
            return !Uri.TryCreate(path, UriKind.Absolute, out uri) || uri.IsFile;
        }

        /// <summary>
        /// Returns the Url of the file variable with this name, as BlockFace does for its
        /// textures, or the name itself when the set lists no such file.
        /// </summary>
        public static string ResolveFileVariable(ResourceSet resourceSet, string name)
        {
            // Only the first file with a matching name is used. A null name matches only a file
            // whose Name is null and otherwise comes back null.
            var fileRef = resourceSet.Files.Where(f => f.Name == name).FirstOrDefault();
            return fileRef != null ? fileRef.Url : name;
        }
    }
}
