/*
 * Holds a map's teams in a dictionary keyed by strings, reads them from and writes them to the
 * binary asset stream, and seeds a fixed default set. The parameterless constructor fills the
 * defaults, while the stream constructor adds only what it reads. AddTeam and getTeam both build
 * the key as owner, a slash, then team name, and AddTeam first checks the owner against a fixed
 * set. SaveData writes the count followed by each team in dictionary enumeration order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    public class Teams : MajorAsset
    {
        /// <summary>
        /// 三个参数分别为：TeamName, OwnerName,singleton. 
        /// 不允许任何方式修改在这里写的队伍，所有更新都只能新增队伍。
        /// </summary>
        public Dictionary<string, Team> teams = new Dictionary<string, Team>();
        /// <summary>
        /// Owners that AddTeam accepts: six player slots and three neutral owners. The skirmish
        /// owners and the empty owner used in Default are not in this set, so AddTeam rejects them.
        /// </summary>
        private static HashSet<string> legalOwnerName = new HashSet<string>{ "Player_1", "Player_2", "Player_3", "Player_4", "Player_5","Player_6",
            /*中立玩家*/ "PlyrCivilian","PlyrCreeps","PlyrNeutral"};
        public Teams()
        {
            Default();
        }
        public Teams(BinaryReader br) : base(br)
        {
            // Team count, followed by that many serialized teams.
            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Team team = new Team(br);
                // Loaded teams are keyed by TeamName alone. When two share a name, only the first
                // is kept; the later one is still read, so the stream stays aligned.
                if (!teams.ContainsKey(team.TeamName))
                {
                    teams.Add(team.TeamName, team);
                }

            }
            // Jumps to dataPos plus dataSize, so any bytes of this asset that the loop left unread
            // are skipped before CheckParsedSize runs.
            br.BaseStream.Position = dataSize + dataPos;
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {            
            bw.Write(teams.Count);
            foreach (var item in teams.Values)
            {
                item.Save(bw);
            }
            
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public void AddTeam(string teamName, string ownerName)
        {
            if (!legalOwnerName.Contains(ownerName))
            {
                throw new Exception("归属名字 " + ownerName + " 非法! ");
            }
            // Key example: owner Player_2 and team attack give Player_2/attack. Dictionary.Add
            // throws ArgumentException if that key already exists, so each owner/team pair can be
            // added only once.
            teams.Add(ownerName+"/"+teamName, new Team(teamName, ownerName, true));
        }

        /// <summary>
        /// Looks up the same owner/team key that AddTeam writes; a missing key raises an Exception
        /// rather than returning null.
        /// </summary>
        public Team getTeam(string teamName, string ownerName)
        {
            if (teams.ContainsKey(ownerName + "/" + teamName))
            {
                return teams[ownerName + "/" + teamName];
            }
            else
                throw new Exception("不存在属于" + ownerName + "的名字为" + teamName + "的队伍");
        }

        public override void Default()
        {
            // Each default key follows the owner/team pattern, with the team name being "team"
            // plus the owner, e.g. Player_1/teamPlayer_1. This first entry has an empty owner,
            // which gives the key /team. Running Default again on a filled dictionary would throw
            // from Add.
            teams.Add("/team", new Team("team", "", singleton: true));
            teams.Add("PlyrCivilian/teamPlyrCivilian", new Team("teamPlyrCivilian", "PlyrCivilian", singleton: true));
            teams.Add("PlyrCreeps/teamPlyrCreeps", new Team("teamPlyrCreeps", "PlyrCreeps", singleton: true));
            teams.Add("PlyrNeutral/teamPlyrNeutral", new Team("teamPlyrNeutral", "PlyrNeutral", singleton: true));
            teams.Add("Player_1/teamPlayer_1", new Team("teamPlayer_1", "Player_1", singleton: true));
            teams.Add("Player_2/teamPlayer_2", new Team("teamPlayer_2", "Player_2", singleton: true));
            teams.Add("Player_3/teamPlayer_3", new Team("teamPlayer_3", "Player_3", singleton: true));
            teams.Add("Player_4/teamPlayer_4", new Team("teamPlayer_4", "Player_4", singleton: true));
            teams.Add("Player_5/teamPlayer_5", new Team("teamPlayer_5", "Player_5", singleton: true));
            teams.Add("Player_6/teamPlayer_6", new Team("teamPlayer_6", "Player_6", singleton: true));
            teams.Add("SkirmishCivilian/teamSkirmishCivilian", new Team("teamSkirmishCivilian", "SkirmishCivilian", singleton: true));
            teams.Add("SkirmishRandom/teamSkirmishRandom", new Team("teamSkirmishRandom", "SkirmishRandom", singleton: true));
            teams.Add("SkirmishSoviet/teamSkirmishSoviet", new Team("teamSkirmishSoviet", "SkirmishSoviet", singleton: true));
            teams.Add("SkirmishAllies/teamSkirmishAllies", new Team("teamSkirmishAllies", "SkirmishAllies", singleton: true));
            teams.Add("SkirmishJapan/teamSkirmishJapan", new Team("teamSkirmishJapan", "SkirmishJapan", singleton: true));
        }
    }
}
