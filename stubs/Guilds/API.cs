// Stand-in for the Guilds plug-in, not that plug-in: its API answers from the guild the host sets,
// and it counts as loaded only while the host has registered the stand-in plug-in with the loader.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace Guilds
{
    [BepInPlugin(GUID, "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        public const string GUID = "org.bepinex.plugins.guilds";
    }

    public static class API
    {
        /// <summary>Host: the local player's guild, or null for none.</summary>
        public static Guild OwnGuild;

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(GuildsPlugin.GUID);
        public static Guild GetOwnGuild() => OwnGuild;
    }

    public class Guild
    {
        public string Name = "";
        public Dictionary<PlayerReference, GuildMember> Members = new Dictionary<PlayerReference, GuildMember>();
    }

    public struct PlayerReference
    {
        public string id;
        public string name;
    }

    public class GuildMember
    {
    }
}
