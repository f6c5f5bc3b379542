/*
 * Holds script lists that are parsed until the chunk's data size is used up and are saved in the
 * same order. Register reserves name IDs for four kinds of script asset before it registers each
 * list. Assets registered after it can then look those IDs up.
 */
using System.Collections.Generic;
using System.IO;
using RMGlib.Core.Utility;

namespace Assets
{
    public class PlayerScriptsList : MajorAsset
    {
        public List<ScriptList> scriptList = new List<ScriptList>();
        public PlayerScriptsList()
        {
            Default();
        }
        public PlayerScriptsList(BinaryReader br) : base(br)
        {
            while ((br.BaseStream.Position - dataPos) < dataSize)
                scriptList.Add(new ScriptList(br));
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            for (int i = 0; i < scriptList.Count; i++)
            {
                scriptList[i].Save(bw);
            }
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            // Each ID is Count + 1 at the moment of its own call. With 10 names present, these
            // four get 11, 12, 13 and 14. A name that is already present keeps its ID.
            assetContainer.nameIDs.addIfAbsent("Condition", assetContainer.nameIDs.Count + 1);
            assetContainer.nameIDs.addIfAbsent("OrCondition", assetContainer.nameIDs.Count + 1);
            assetContainer.nameIDs.addIfAbsent("ScriptAction", assetContainer.nameIDs.Count + 1);
            assetContainer.nameIDs.addIfAbsent("ScriptActionFalse", assetContainer.nameIDs.Count + 1);
            for (int i = 0; i < scriptList.Count; i++)
            {
                scriptList[i].Register(assetContainer);
            }
        }
        public override void Default()
        {
            // create 15 default scriptlist, one per side of SidesList.Default
            for (int i = 0; i < 15; i++)
                scriptList.Add(new ScriptList());
        }

        /// <summary>
        /// Only the sum of the lists' sizes, matching SaveData, which writes nothing else.
        /// </summary>
        public override int CalculateDataSize()
        {
            int dataSize = 0;
            for (int i = 0; i < scriptList.Count; i++)
            {
                dataSize += scriptList[i].CalculateDataSize();
            }
            return dataSize;
        }
    }
}
