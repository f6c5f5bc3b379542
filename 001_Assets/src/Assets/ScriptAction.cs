/*
 * Defines ScriptAction as a ScriptContent that adds nothing to the base type.
 */
using RMGlib.Core.Utility;
using static Utility.IOUtility;

namespace Assets
{
    public class ScriptAction : ScriptContent {
        public ScriptAction() : base() {

        }
    }
}
