using System.Collections.Generic;
using Assets;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// Every condition and action name met while reading scripts, with its command number.
    /// </summary>
    public static class ScriptCollection
    {
        public static Dictionary<string, int> conditions = new Dictionary<string, int>();
        public static Dictionary<string, int> actions = new Dictionary<string, int>();

        public static void addConditions(ScriptContent content)
        {
            conditions[content.contentName] = content.contentType;
        }

        public static void addActions(ScriptContent content)
        {
            actions[content.contentName] = content.contentType;
        }
    }
}
