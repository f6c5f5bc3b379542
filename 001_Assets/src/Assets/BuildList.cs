/*
 * Reads and writes a faction string followed by an integer count, in that order, and formats both
 * for display.
 */
using System.IO;
using Utility;

namespace Assets
{
    class BuildList
    {
        string faction;
        int count;

        public BuildList(string faction, int count)
        {
            this.faction = faction;
            this.count = count;
        }

        public BuildList(BinaryReader br)
        {
            faction = IOUtility.ReadString(br);
            count = br.ReadInt32();

            // A non-zero count is logged but still kept, so Save writes it back unchanged.
            if (count != 0)
                LogUtil.WriteLine("!\t Asset: BuildList expected 0");
        }

        public void Save(BinaryWriter bw)
        {
            IOUtility.WriteString(bw, faction);
            bw.Write(count);
        }

        public override string ToString()
        {
            return $"{faction} count = {count}";
        }
    }
}
