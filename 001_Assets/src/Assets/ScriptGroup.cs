/*
 * Represents a named folder of scripts that can hold further folders, each level keyed by name.
 * The stream constructor reads the name and two flags. It then reads child Script and ScriptGroup
 * records until the data size is used up, choosing a type from each child's leading ID as looked
 * up in nameIDs. SaveData writes the header, then all subgroups, then all scripts.
 */
using System;
using System.Linq;
using RMGlib.Core.Utility;
using Utility;
using System.IO;
using System.Collections.Generic;


namespace Assets
{
    public class ScriptGroup : MajorAsset
    {
        public string scriptGroupName { get;set; }
        public bool isActive  { get; set; }
        public bool isSubroutine { get; set; }

        public Dictionary<string, Script> scripts = new Dictionary<string, Script>();
        public Dictionary<string, ScriptGroup> scriptGroups = new Dictionary<string, ScriptGroup>();
        
        public ScriptGroup() : base () {
            isActive = true;
            isSubroutine = false;
        }

        public ScriptGroup(BinaryReader br) : base(br) {
            scriptGroupName = IOUtility.ReadString(br);
            isActive = br.ReadBoolean();
            isSubroutine = br.ReadBoolean();

            // Reads children until the bytes read since dataPos reach the declared data size.
            while(br.BaseStream.Position - dataPos < dataSize) {
                uint assetIndex = br.ReadUInt32();
                var assetName = Asset.assetContainer.nameIDs.First(item => (item.Value == (int)assetIndex)).Key;
                switch (assetName) {
                    case "Script":
                            // Rewinds the ID so the child's base constructor reads its own header.
                            br.BaseStream.Position -= 4;
                            Script script = new Script(br);
                            // A child whose name is already in the dictionary is still parsed,
                            // which moves the stream past it, but it is dropped. The first one
                            // read under a name is kept.
                            if (scripts.ContainsKey(script.scriptName)) {
                                break;
                            }
                            scripts.Add(script.scriptName, script);
                            break;
                    case "ScriptGroup":
                            br.BaseStream.Position -= 4;
                            ScriptGroup scriptGroup = new ScriptGroup(br);
                            // The same first-wins rule applies to subgroups with the same name.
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

        public override void Register(AssetContainer assetContainer) {
        }

        protected override void SaveData(BinaryWriter bw) {
            bw.WriteAsciiString(scriptGroupName);
            bw.Write(isActive);
            bw.Write(isSubroutine);

            // Children are written in the order the dictionaries enumerate them.
            foreach(var scriptGroup in scriptGroups.Values) {
                scriptGroup.Save(bw);
            }
            foreach (var script in scripts.Values) {
                script.Save(bw);
            }
        }

        public override void Default()
        {
            
        }
    }
}
