/*
 * Models one script as a set of flags, OR-linked condition groups, and lists of actions for when
 * the conditions hold and when they fail, and moves it to and from a binary stream. The stream
 * constructor reads the fixed header fields in order. It then reads child records until the
 * asset's data size is used up, and sorts each child into a list by the registered name of its
 * leading ID. Fluent builder methods set flags and add conditions and actions through ScriptSpec,
 * and ed files the script into a player's script tree in the shared asset container. SaveData
 * first stamps and registers the children, then writes the fields in the same order the
 * constructor reads them.
 */
using System;
using System.Linq;
using RMGlib.Core.Utility;
using Utility;
using System.IO;
using System.Collections.Generic;


namespace Assets
{
    public class Script : MajorAsset
    {
        public static int count = 0;

        /// <summary>
        /// Serves as the dictionary key when the script is filed into a group. The default is a
        /// fresh GUID string, so unnamed scripts get distinct keys.
        /// </summary>
        public string scriptName { get;set; }
        public string scriptConmment { get;set; }
        public string scriptCondiComment { get;set; }
        public string scriptActComment { get; set; }

        //条件是否为现在生效状态
        public bool isActive { get;set; }

        /// <summary>
        /// Defaults to true, and setRepeat clears it.
        /// </summary>
        public bool DeactivateUponSuccess { get;set; }

        public bool ActiveInEasy { get;set; }
        
        public bool ActiveInMedium { get;set; }
        
        public bool ActiveInHard { get;set; }

        public bool IsSubroutine { get;set; }

        /// <summary>
        /// Defaults to 0 and is changed only through interval.
        /// </summary>
        public int EvaluationInterval { get; set; }

        public bool ActionsFireSequentially { get; set; }

        public bool LoopActions { get; set; }

        /// <summary>
        /// Set only when sequentialOnUnit or sequentialOnTeam gets a loopCount of 0 or more.
        /// </summary>
        public int LoopCount { get; set; }

        //0: team 1: UnitName
        public byte SequentialTargetType { get; set; }

        public string SequentialTargetName { get; set; }

        /// <summary>
        /// Read and written back exactly as it is, with "X" as the default for new scripts.
        /// </summary>
        public string Unknown { get; set; }

        //和RA大多数形式一样，条件都是以或语句链接
        public List<OrCondition> scriptOrConditions = new List<OrCondition>();

        //动作也有两种，但是是以Sequential还是其他方式衔接
        public List<ScriptContent> scriptActionTrues = new List<ScriptContent>();

        /// <summary>
        /// On save these are stamped with the ScriptActionFalse ID, and scriptActionTrues with the
        /// ScriptAction ID. That ID is what sends each one back into the right list on load.
        /// </summary>
        public List<ScriptContent> scriptActionFalses = new List<ScriptContent>();

        public Script() : base() {
            scriptName = Guid.NewGuid().ToString();
            scriptConmment = "";
            scriptCondiComment = "";
            scriptActComment = "";
            isActive = true;
            DeactivateUponSuccess = true;
            ActiveInEasy = true;
            ActiveInMedium = true;
            ActiveInHard = true;
            IsSubroutine = false;
            EvaluationInterval = 0;
            ActionsFireSequentially = false;
            LoopActions = false;
            LoopCount = 0;
            SequentialTargetType = 1;
            SequentialTargetName = "";
            Unknown = "X";
        }
        
        /// <summary>
        /// The header fields carry no tags, so this read order must match SaveData exactly.
        /// </summary>
        public Script (BinaryReader br) : base(br) {
            scriptName = IOUtility.ReadString(br);
            scriptConmment = IOUtility.ReadString(br);
            scriptCondiComment = IOUtility.ReadString(br);
            scriptActComment = IOUtility.ReadString(br);
            isActive = br.ReadBoolean();
            DeactivateUponSuccess = br.ReadBoolean();
            ActiveInEasy = br.ReadBoolean();
            ActiveInMedium = br.ReadBoolean();
            ActiveInHard = br.ReadBoolean();
            IsSubroutine = br.ReadBoolean();
            EvaluationInterval = br.ReadInt32();
            ActionsFireSequentially = br.ReadBoolean();
            LoopActions = br.ReadBoolean();
            LoopCount = br.ReadInt32();
            SequentialTargetType = br.ReadByte();
            SequentialTargetName = IOUtility.ReadString(br);
            Unknown = IOUtility.ReadString(br);

            //求int对应在这里的Asset名字；获取这些asset到正确的list中
            while(br.BaseStream.Position - dataPos < dataSize) {
                // Each child starts with its asset ID, which is turned back into a name through
                // nameIDs. First throws if no registered name has that ID.
                int assetIndex = br.ReadInt32();
                string assetName = Asset.assetContainer.nameIDs.First(item => ( item.Value == assetIndex)).Key;
                switch(assetName) {
                    case "OrCondition":
                        // Rewinds the four ID bytes so the child's own base constructor reads its
                        // full header. For example, an ID read at position P leaves the stream at
                        // P+4, and this returns it to P.
                        br.BaseStream.Position -= 4;
                        OrCondition orCondition = new OrCondition(br);
                        scriptOrConditions.Add(orCondition);
                        break;
                    case "ScriptAction":
                        br.BaseStream.Position -= 4;
                        ScriptContent scriptAction = new ScriptContent(br);
                        // Action children are passed to ScriptCollection as well as being kept in
                        // this script's own list.
                        ScriptCollection.addActions(scriptAction);
                        scriptActionTrues.Add(scriptAction);
                        break;
                    case "ScriptActionFalse":
                        br.BaseStream.Position -= 4;
                        ScriptContent scriptActionFalse = new ScriptContent(br);
                        ScriptCollection.addActions(scriptActionFalse);
                        scriptActionFalses.Add(scriptActionFalse);
                        break;
                    // A child with any other name stops the whole parse.
                    default: throw new Exception("unknown asset " + assetName);
                }
            }

            // Runs once the loop has consumed the declared data size.
            CheckParsedSize(br);
        }

        /// <summary>
        /// Registers only the script itself; SaveData registers the conditions and actions through
        /// RegisterIDs.
        /// </summary>
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        /// <summary>
        /// Registers every condition and action so their name indices are up to date before
        /// writing. Each action also gets the ID of its list so the reader can sort it back on
        /// load.
        /// </summary>
        private void RegisterIDs() {
            foreach (OrCondition orCondition in scriptOrConditions) {
                orCondition.Register(assetContainer);
            }

            // The indexer throws KeyNotFoundException if the name is not in nameIDs.
            int actionID = Asset.assetContainer.nameIDs["ScriptAction"];
            foreach (ScriptContent action in scriptActionTrues) {
                action.ID = actionID;
                action.Register(assetContainer);
            }

            actionID = Asset.assetContainer.nameIDs["ScriptActionFalse"] ;
            foreach (ScriptContent action in scriptActionFalses) {
                action.ID = actionID;
                action.Register(assetContainer);
            }
        }
        /// <summary>
        /// RegisterIDs must run before the children are saved, so each one writes its current ID
        /// and name index.
        /// </summary>
        protected override void SaveData(BinaryWriter bw)
        {
            RegisterIDs();
            bw.WriteAsciiString(scriptName);
            bw.WriteAsciiString(scriptConmment);
            bw.WriteAsciiString(scriptCondiComment);
            bw.WriteAsciiString(scriptActComment);
            bw.Write(isActive);
            bw.Write(DeactivateUponSuccess);
            bw.Write(ActiveInEasy);
            bw.Write(ActiveInMedium);
            bw.Write(ActiveInHard);
            bw.Write(IsSubroutine);
            bw.Write(EvaluationInterval);
            bw.Write(ActionsFireSequentially);
            bw.Write(LoopActions);
            bw.Write(LoopCount);
            bw.Write(SequentialTargetType);
            bw.WriteAsciiString(SequentialTargetName);
            bw.WriteAsciiString(Unknown);

            // Writes true actions, then conditions, then false actions. The reader dispatches on
            // each child's ID, so this order need not match the load order, and order within each
            // list is kept.
            foreach(ScriptContent action in scriptActionTrues) {
                action.Save(bw);
            }
            foreach(OrCondition condition in scriptOrConditions) {
                condition.Save(bw);
            }
            foreach(ScriptContent actionFalse in scriptActionFalses) {
                actionFalse.Save(bw);
            }
        }

        public override void Default()
        {
            
        }

        /// <summary>
        /// Keeps the script live after it succeeds. Like the other builder methods, it returns this
        /// for chaining.
        /// </summary>
        public Script setRepeat() {
            DeactivateUponSuccess = false;
            return this;
        }

        public Script interval(int value) {
            EvaluationInterval = value;
            return this;
        }
        
        public Script setActive(bool value) {
            isActive = value;
            return this;
        }

        public Script setSubroutine(bool value) {
            IsSubroutine = value;
            return this;
        }

        public Script setName(string name) {
            scriptName = name;
            return this;
        }

        /// <summary>
        /// If ScriptSpec rejects the command word and arguments, nothing is added and the chain
        /// goes on with the script unchanged.
        /// </summary>
        public Script condition(string commandWord, params object[] args) {
            if (ScriptSpec.checkScriptCondition(commandWord, args) == false) {
                return this;
            }
            ScriptSpec.addCondition(this, commandWord, args);
            return this;
        }

        /// <summary>
        /// Same check as condition, but the entry is added through addConditionNot.
        /// </summary>
        public Script conditionNot(string commandWord, params object[] args) {
            if (ScriptSpec.checkScriptCondition(commandWord, args) == false) {
                return this;
            }
            ScriptSpec.addConditionNot(this, commandWord, args);
            return this;
        }

        /// <summary>
        /// Appends a new empty OrCondition, opening another alternative group.
        /// </summary>
        public Script OR() {
            scriptOrConditions.Add(new OrCondition());
            return this;
        }


        /// <summary>
        /// With the default loopCount of -1, or any negative value, LoopActions and LoopCount are
        /// left as they are. For example, sequentialOnUnit("u", 3) sets type 1, name u, LoopActions
        /// true and LoopCount 3.
        /// </summary>
        public Script sequentialOnUnit(string unitName, int loopCount = -1) {
            ActionsFireSequentially = true;
            SequentialTargetType = 1;
            SequentialTargetName = unitName;

            if (loopCount >= 0) {
                LoopActions = true;
                LoopCount = loopCount;
            }
            return this;
        }

        /// <summary>
        /// Same as sequentialOnUnit, but targets a team, type 0.
        /// </summary>
        public Script sequentialOnTeam(string teamName, int loopCount = -1) {
            ActionsFireSequentially = true;
            SequentialTargetType = 0;
            SequentialTargetName = teamName;

            if (loopCount >= 0) {
                LoopActions = true;
                LoopCount = loopCount;
            }
            return this;
        }



        /// <summary>
        /// An action that fails the ScriptSpec check is not added.
        /// </summary>
        public Script onTrue(string commandWord, params object[] args) {
            if (ScriptSpec.checkScriptAction(commandWord, args) == false) {
                return this;
            }
            ScriptSpec.addActionTrue(this, commandWord, args);
            return this;
        }

        /// <summary>
        /// An action that fails the ScriptSpec check is not added to the false list.
        /// </summary>
        public Script onFalse(string commandWord, params object[] args) {
            if (ScriptSpec.checkScriptAction(commandWord, args) == false) {
                return this;
            }
            ScriptSpec.addActionFalse(this, commandWord, args);
            return this;
        }

        /// <summary>
        /// An empty dir files the script at player 0's top level. Otherwise the first '/' part
        /// names a player and the rest name nested groups. For example, "P1/a/b" finds player P1
        /// and files into group a, then its subgroup b.
        /// </summary>
        public void ed(string dir = "", bool overrideExist = false) {
            if (dir == "") {
                doAddScript(overrideExist, 0);
                return;
            }

            var names = dir.Split("/");
            var playerName = names[0];
            int index = -1;
            // The loop does not stop at a match, so if several players share the name, the last
            // index wins.
            for(int i = 0; i < Asset.assetContainer.sidesList.players.Count; i++) {
                if (Asset.assetContainer.sidesList.players[i].playerName.data.Equals(playerName)){
                    index = i;
                }
            }

            if (index == -1) {
                throw new Exception("地图中没有这个玩家 " + playerName + "，无法添加脚本");
            }
            doAddScript(overrideExist, index, names.Skip(1).ToArray());
        }

        /// <summary>
        /// Walks down one level for each dir part, starting from the player's top-level scripts and
        /// groups and creating missing groups, so scriptGroup ends at the deepest group's scripts.
        /// </summary>
        private void doAddScript(bool overrideExist, int playerIndex, string[] dirs = null) {
            var scriptGroup = Asset.assetContainer.playerScriptsList.scriptList[playerIndex].scripts;
            var subGroups = Asset.assetContainer.playerScriptsList.scriptList[playerIndex].scriptGroups;
            if (dirs != null) {
                foreach (var dir in dirs) {
                    // Empty parts, as from "P1//a" or a trailing slash, throw.
                    if (string.IsNullOrEmpty(dir)) {
                        throw new Exception("文件夹路径包含空字符");
                    }
                    if (!subGroups.ContainsKey(dir)) {
                        subGroups.Add(dir, new ScriptGroup() {
                            scriptGroupName = dir,
                        });
                    }
                    var group = subGroups[dir];
                    scriptGroup = group.scripts;
                    subGroups = group.scriptGroups;
                }
            }
            
            if (overrideExist) {
                if (scriptGroup.ContainsKey(scriptName)) {
                    scriptGroup[scriptName] = this;
                } else {
                    scriptGroup.Add(scriptName, this);
                }
            } else {
                // Dictionary.Add throws ArgumentException if the name is already present.
                scriptGroup.Add(scriptName, this);
            }
        }
    }
}
