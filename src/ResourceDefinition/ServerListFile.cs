/*
 * Declares YAML shapes for a list of server entries and for a set of construct names; the HashSet
 * drops repeated names.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;
using System.Net.Sockets;

namespace ResourceDefinition
{
    public class ServerList
    {
        public List<ServerSettings> Servers { get; set; }
        
    }

    /// <summary>
    /// One entry of a ServerList.
    /// </summary>
    public class ServerSettings
    {
    }

    public class ListedServerConstructs
    {
        public HashSet<string> Servers { get; set; }
    }
}
