/*
 * Reads a block of script conditions, adds each one's content to ScriptCollection as it is parsed,
 * and writes them back in order. Register gives every condition the ID that the container holds
 * for the name Condition. So that name must already be in nameIDs, which
 * PlayerScriptsList.Register adds.
 */
using System.Collections.Generic;
using System.IO;
using RMGlib.Core.Utility;

namespace Assets
{
    public class OrCondition : MajorAsset
    {
        public List<ScriptCondition> conditions = new List<ScriptCondition>();
        public OrCondition()
        {
        }
        public OrCondition(BinaryReader br) : base(br)
        {
            while ((br.BaseStream.Position - dataPos) < dataSize)
            {
                ScriptCondition c = new ScriptCondition(br);
                ScriptCollection.addConditions(c.scriptContent);
                conditions.Add(c);
            }
            CheckParsedSize(br);
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            int conditionID = assetContainer.nameIDs["Condition"];
            foreach (ScriptCondition c in conditions)
            {
                // Every condition gets the same ID, and it is set before that condition registers.
                c.scriptContent.ID = conditionID;
                c.Register(assetContainer);
            }
        }
        protected override void SaveData(BinaryWriter bw)
        {
            foreach (ScriptCondition c in conditions)
                c.Save(bw);
        }
        public override void Default()
        {
        }
    }
}
