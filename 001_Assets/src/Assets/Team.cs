using System.Collections.Generic;
using System.IO;

namespace Assets
{
    /// <summary>
    /// A team: one property list. Its "teamName" property is the full name "owner/team".
    /// </summary>
    public class Team
    {
        public Dictionary<string, SubAsset> namedSubAssets = new Dictionary<string, SubAsset>();

        public Team(string teamName, string ownerName, bool singleton)
        {
            new SubAsset<string>("teamName", ownerName + "/" + teamName, namedSubAssets);
            new SubAsset<string>("teamOwner", ownerName, namedSubAssets);
            new SubAsset<bool>("teamIsSingleton", singleton, namedSubAssets);
        }

        public Team(BinaryReader br)
        {
            SubAsset.ReadList(br, namedSubAssets);
        }

        public string TeamName => (namedSubAssets["teamName"] as SubAsset<string>).data;

        public void Save(BinaryWriter bw)
        {
            SubAsset.SaveList(bw, namedSubAssets);
        }

        /// <summary>
        /// Adds a unit type in the next free slot n: teamUnitMinCount n, teamUnitMaxCount n and
        /// teamUnitType n.
        /// </summary>
        public void _addType(int min, int max, string type)
        {
            int slot = 1;
            while (namedSubAssets.ContainsKey("teamUnitType" + slot))
                slot++;
            new SubAsset<int>("teamUnitMinCount" + slot, min, namedSubAssets);
            new SubAsset<int>("teamUnitMaxCount" + slot, max, namedSubAssets);
            new SubAsset<string>("teamUnitType" + slot, type, namedSubAssets);
        }

        /// <summary>
        /// The script run when the team is created.
        /// </summary>
        public void addInitAction(string scriptName)
        {
            new SubAsset<string>("teamOnCreateScript", scriptName, namedSubAssets);
        }

        public void setMicroManager(string name)
        {
            new SubAsset<string>("teamMicroManager", name, namedSubAssets);
        }
    }
}
