using System.Collections.Generic;
using System.IO;

namespace Assets
{
    /// <summary>
    /// A side: its property list, then an int32 count and that many build lists.
    /// </summary>
    public class Player
    {
        public Dictionary<string, SubAsset> namedSubAssets = new Dictionary<string, SubAsset>();
        public SubAsset<string> playerName;
        private List<BuildList> buildLists = new List<BuildList>();

        public Player() : this("")
        {
        }

        /// <summary>
        /// Player_1 to Player_6 are human seats; the display name is the name itself.
        /// </summary>
        public Player(string name)
        {
            playerName = new SubAsset<string>("playerName", name, namedSubAssets);
            new SubAsset<bool>("playerIsHuman", name.StartsWith("Player_"), namedSubAssets);
            new SubAsset<string>("playerDisplayName", name, namedSubAssets).type = SubAsset.SubAssetType.unicodeStringType;
        }

        public Player(BinaryReader br)
        {
            SubAsset.ReadList(br, namedSubAssets);
            playerName = namedSubAssets["playerName"] as SubAsset<string>;
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                buildLists.Add(new BuildList(br));
        }

        public void Save(BinaryWriter bw)
        {
            SubAsset.SaveList(bw, namedSubAssets);
            bw.Write(buildLists.Count);
            foreach (var buildList in buildLists)
                buildList.Save(bw);
        }

        public void Register(AssetContainer assetContainer)
        {
            SubAsset.RegisterList(assetContainer, namedSubAssets);
        }
    }
}
