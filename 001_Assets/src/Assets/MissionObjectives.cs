/*
 * Stores the map's mission objectives as a list. The chunk body is a count followed by each
 * objective, and each objective writes its fields in the same order it reads them.
 */
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    /// <summary>
    /// Three strings, a bonus flag and a type, with no chunk header of its own; it lives only
    /// inside MissionObjectives.
    /// </summary>
    public class MissionObjective
    {
        public enum ObjectiveType
        {
            Attack,
            Protect,
            Capture,
            Move,
            Build,
        }

        public string name;
        public string content;
        public string description;
        public ObjectiveType type;
        public bool bonus;

        public MissionObjective(string name, string content, string description, ObjectiveType type, bool bonus)
        {
            this.name = name;
            this.content = content;
            this.description = description;
            this.type = type;
            this.bonus = bonus;
        }

        /// <summary>
        /// Name, content and description, a bonus byte, then the int32 type.
        /// </summary>
        public MissionObjective(BinaryReader br)
        {
            name = IOUtility.ReadString(br);
            content = IOUtility.ReadString(br);
            description = IOUtility.ReadString(br);
            // The bonus byte comes before the type in the stream, although the other constructor
            // takes them in the opposite order.
            bonus = br.ReadBoolean();
            type = (ObjectiveType)br.ReadInt32();
        }

        public void Save(BinaryWriter bw)
        {
            IOUtility.WriteString(bw, name);
            IOUtility.WriteString(bw, content);
            IOUtility.WriteString(bw, description);
            // Write order must match the reading constructor (strings, bonus, type) or the chunk
            // will not read back.
            bw.Write(bonus);
            bw.Write((int)type);
        }
    }

    /// <summary>
    /// An int32 count followed by that many objectives.
    /// </summary>
    public class MissionObjectives : MajorAsset
    {
        /// <summary>
        /// A new chunk starts with this empty list, since Default adds nothing.
        /// </summary>
        public List<MissionObjective> objectives = new List<MissionObjective>();

        public MissionObjectives()
        {
            Default();
        }

        public MissionObjectives(BinaryReader br) : base(br)
        {
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                objectives.Add(new MissionObjective(br));
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(objectives.Count);
            foreach (var objective in objectives)
                objective.Save(bw);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
        }

        /// <summary>
        /// Objectives are appended and saved in the order added.
        /// </summary>
        public void addMissionObjective(string name, string content, string desc, MissionObjective.ObjectiveType type, bool bonus)
        {
            objectives.Add(new MissionObjective(name, content, desc, type, bonus));
        }
    }
}
