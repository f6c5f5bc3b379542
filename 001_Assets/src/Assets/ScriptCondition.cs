/*
 * Wraps one ScriptContent with an inversion flag, stored as the content followed by a four-byte
 * int.
 */
using System.IO;
using RMGlib.Core.Utility;

namespace Assets
{
    public class ScriptCondition
    {
        public ScriptContent scriptContent = new ScriptContent();
        public bool IsInverted = false;
        public ScriptCondition() {
            Default();
        }
        public ScriptCondition(BinaryReader br) {
            scriptContent = new ScriptContent(br);
            // Only the value 1 counts as inverted; any other int reads as false.
            IsInverted = (br.ReadInt32() == 1);
        }
        public void Save(BinaryWriter bw) {
            scriptContent.Save(bw);
            bw.Write(IsInverted.toInt());
        }

        public void Default()
        {
            scriptContent.Default();
        }

        /// <summary>
        /// Forwards to the content so its name index is refreshed.
        /// </summary>
        public void Register(AssetContainer assetContainer) {
            scriptContent.Register(assetContainer);
        }
    }
}
