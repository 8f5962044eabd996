// Stand-in for the CaptainSkillTree plug-in, not that plug-in: its guild manager answers from the
// guild roster the host sets. It is present only while the host registers it with the loader.
using System.Collections.Generic;
using BepInEx;

namespace CaptainSkillTree
{
    [BepInPlugin("CaptainSkillTree.SkillTreeMod", "CaptainSkillTree", "1.0.0")]
    public class SkillTreeMod : BaseUnityPlugin
    {
    }
}

namespace CaptainSkillTree.MMO_System
{
    public static class GuildManager
    {
        /// <summary>Host: the local player's guild roster; empty when in no guild.</summary>
        public static readonly List<GuildMemberInfo> Roster = new List<GuildMemberInfo>();

        public static bool IsInGuild => Roster.Count > 0;
        public static List<GuildMemberInfo> GetRosterSnapshot() => new List<GuildMemberInfo>(Roster);
    }

    public class GuildMemberInfo
    {
        /// <summary>Platform id, '\u001D', then the name.</summary>
        public string AccountId = "";
    }
}
