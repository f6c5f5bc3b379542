/*
 * Holds a top-level set of scripts and script groups with no header fields of its own. The stream
 * constructor reads child records until the data size is used up, choosing Script or ScriptGroup
 * by each child's ID name and keeping the first entry under each name. SaveData writes all
 * scripts, then all groups.
 */
using System;
using System.Linq;
using RMGlib.Core.Utility;
using Utility;
using System.IO;
using System.Collections.Generic;


namespace Assets
{
    public class ScriptList : MajorAsset
    {
        private int count = 0;
        public Dictionary<string, Script> scripts = new Dictionary<string, Script>();
        public Dictionary<string, ScriptGroup> scriptGroups = new Dictionary<string, ScriptGroup>();
        
        public ScriptList() : base () {
            Default();
        }

        public ScriptList(BinaryReader br) : base(br) {
            while(br.BaseStream.Position - dataPos < dataSize) {
                uint assetIndex = br.ReadUInt32();
                var assetName = Asset.assetContainer.nameIDs.First(item => (item.Value == (int)assetIndex)).Key;
                switch (assetName) {
                    case "Script":
                            br.BaseStream.Position -= 4;
                            Script script = new Script(br);
                            // A later script with a name already seen is read past and dropped.
                            if (scripts.ContainsKey(script.scriptName)) {
                                break;
                            }
                            scripts.Add(script.scriptName, script);
                            break;
                    case "ScriptGroup":
                            br.BaseStream.Position -= 4;
                            ScriptGroup scriptGroup = new ScriptGroup(br);
                            if (scriptGroups.ContainsKey(scriptGroup.scriptGroupName)) {
                                break;
                            }
                            scriptGroups.Add(scriptGroup.scriptGroupName, scriptGroup);
                            break;
                    default: 
                        throw new Exception("unknown asset " + assetName);
                }
            }
            CheckParsedSize(br);
        }

        /// <summary>
        /// Writes scripts before groups, the reverse of ScriptGroup's order. The reader accepts
        /// either order because it dispatches on each child's ID.
        /// </summary>
        protected override void SaveData(BinaryWriter bw) {
            foreach (var script in scripts.Values) {
                script.Save(bw);
            }
            foreach(var scriptGroup in scriptGroups.Values) {
                scriptGroup.Save(bw);
            }
        }

        /// <summary>
        /// Registers itself and each direct script. Scripts inside groups are not reached from
        /// here.
        /// </summary>
        public override void Register(AssetContainer assetContainer) {
            RegisterSelf(assetContainer);

            foreach (var item in scripts.Values) {
                item.Register(assetContainer);
            }
        }

        public override int CalculateDataSize()
        {
            return 4;
        }

        /// <summary>
        /// Resets only the private counter.
        /// </summary>
        public override void Default()
        {
            count = 0;
        }
    }
}
