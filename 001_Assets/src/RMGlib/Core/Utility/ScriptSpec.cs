using System;
using System.Collections.Generic;
using System.Linq;
using Assets;
using MapCreatorCoreLib.Core;
using Utility;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// The script command catalogue and the building of conditions and actions from it.
    ///
    /// The catalogue is the strings "scriptconditions" and "scriptactions" of MapResouces
    /// (src/MapCreatorCoreLib/Core/MapResouces.resx). One entry per command:
    ///
    ///     ;action6 - SET_TIMER                 (";action" or ";condition", then the command number)
    ///     scriptActions.SET_TIMER              ("Conditions." in scriptconditions; the command word)
    ///         params = 2
    ///             param1 = TYPE:counter
    ///             param2 = TYPE:value
    ///     end
    ///
    /// The command word is what scripts pass to condition/onTrue/onFalse and the name written to
    /// the map; the number is written as the content type. Other lines (include=..., UI_NAME,
    /// blank lines) are ignored. Each TYPE word must be in argumentTypes below, which gives the
    /// argument type written to the map and the value a script must pass:
    /// "int" a whole number, "float" a number, "string" a string, "bool" a boolean,
    /// "position" a Vec3D or Vec2D (written as argument type 16).
    /// </summary>
    public static class ScriptSpec
    {
        private static readonly Dictionary<string, ArgumentModel> argumentTypes = new Dictionary<string, ArgumentModel>
        {
            { "value", new ArgumentModel(0, "int", "0") },
            { "cash_value", new ArgumentModel(0, "int", "10000") },
            { "team", new ArgumentModel(3, "string", "\"Player_1/teamPlayer_1\"") },
            { "counter", new ArgumentModel(4, "string", "\"counter\"") },
            { "flag", new ArgumentModel(5, "string", "\"flag\"") },
            { "comparison", new ArgumentModel(6, "int", "0") },
            { "boolean", new ArgumentModel(8, "bool", "true") },
            { "text", new ArgumentModel(10, "string", "\"text\"") },
            { "player", new ArgumentModel(11, "string", "\"Player_1\"") },
            { "object_type", new ArgumentModel(15, "string", "\"OreNode\"") },
            { "position", new ArgumentModel(16, "position", "map.Vec3D(0, 0, 0)") },
            { "angle", new ArgumentModel(17, "float", "0.0") },
        };

        private static Dictionary<string, ScriptModel> conditions;
        private static Dictionary<string, ScriptModel> actions;

        /// <summary>
        /// Reads the catalogue; the check methods call it on first use.
        /// </summary>
        public static void initScriptSpec()
        {
            conditions = parseCatalogue(MapResouces.scriptconditions);
            actions = parseCatalogue(MapResouces.scriptactions);
        }

        private static Dictionary<string, ScriptModel> parseCatalogue(string text)
        {
            var catalogue = new Dictionary<string, ScriptModel>();
            int editorNumber = 0;
            ScriptModel model = null;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith(";"))
                {
                    // ";action12 - ..." or ";condition12 - ..."
                    string digits = new string(line.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
                    if (digits.Length > 0)
                        editorNumber = int.Parse(digits);
                }
                else if (line.StartsWith("scriptActions.") || line.StartsWith("Conditions."))
                {
                    model = new ScriptModel(line.Substring(line.IndexOf('.') + 1), editorNumber, new List<ArgumentModel>());
                }
                else if (model != null && line.StartsWith("param") && line.Contains("TYPE:"))
                {
                    string typeWord = line.Substring(line.IndexOf("TYPE:") + 5).Trim();
                    if (!argumentTypes.TryGetValue(typeWord, out var argument))
                        throw new Exception("script catalogue: unknown TYPE " + typeWord + " in " + model.commandWord);
                    model.argumentModel.Add(argument);
                }
                else if (model != null && line == "end")
                {
                    catalogue[model.commandWord] = model;
                    model = null;
                }
            }
            return catalogue;
        }

        public static bool checkScriptCondition(string commandWord, object[] args)
        {
            if (conditions == null)
                initScriptSpec();
            return check(conditions, commandWord, args);
        }

        public static bool checkScriptAction(string commandWord, object[] args)
        {
            if (actions == null)
                initScriptSpec();
            return check(actions, commandWord, args);
        }

        /// <summary>
        /// Known command word, as many arguments as it has parameters, and each argument of its
        /// parameter's kind.
        /// </summary>
        private static bool check(Dictionary<string, ScriptModel> catalogue, string commandWord, object[] args)
        {
            args = args ?? new object[0];
            if (commandWord == null || !catalogue.TryGetValue(commandWord, out var model) || args.Length != model.argumentModel.Count)
                return false;
            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                bool fits;
                switch (model.argumentModel[i].realType)
                {
                    case "int":
                        fits = isNumber(arg) && Convert.ToDouble(arg) == Math.Floor(Convert.ToDouble(arg));
                        break;
                    case "float":
                        fits = isNumber(arg);
                        break;
                    case "bool":
                        fits = arg is bool;
                        break;
                    case "position":
                        fits = arg is Vec3D || arg is Vec2D;
                        break;
                    default:
                        fits = arg is string;
                        break;
                }
                if (!fits)
                    return false;
            }
            return true;
        }

        private static bool isNumber(object arg)
        {
            return arg is IConvertible convertible && convertible.GetTypeCode() >= TypeCode.SByte && convertible.GetTypeCode() <= TypeCode.Decimal;
        }

        /// <summary>
        /// Adds the condition to the script's last OR group, creating one if there is none.
        /// </summary>
        public static void addCondition(Script script, string commandWord, object[] args)
        {
            addCondition(script, commandWord, args, false);
        }

        public static void addConditionNot(Script script, string commandWord, object[] args)
        {
            addCondition(script, commandWord, args, true);
        }

        private static void addCondition(Script script, string commandWord, object[] args, bool inverted)
        {
            if (script.scriptOrConditions.Count == 0)
                script.scriptOrConditions.Add(new OrCondition());
            var condition = new ScriptCondition()
            {
                scriptContent = buildContent(conditions[commandWord], args),
                IsInverted = inverted,
            };
            script.scriptOrConditions[script.scriptOrConditions.Count - 1].conditions.Add(condition);
        }

        public static void addActionTrue(Script script, string commandWord, object[] args)
        {
            script.scriptActionTrues.Add(buildContent(actions[commandWord], args));
        }

        public static void addActionFalse(Script script, string commandWord, object[] args)
        {
            script.scriptActionFalses.Add(buildContent(actions[commandWord], args));
        }

        /// <summary>
        /// The content's name is registered at once, as the name table is written before scripts.
        /// </summary>
        private static ScriptContent buildContent(ScriptModel model, object[] args)
        {
            args = args ?? new object[0];
            var content = new ScriptContent()
            {
                contentType = model.editorNumber,
                contentName = model.commandWord,
            };
            content.Register(Asset.assetContainer);
            for (int i = 0; i < args.Length; i++)
            {
                var argumentModel = model.argumentModel[i];
                var argument = new ScriptArgument() { argumentType = argumentModel.typeNumber };
                switch (argumentModel.realType)
                {
                    case "int":
                        argument.intValue = Convert.ToInt32(args[i]);
                        break;
                    case "float":
                        argument.floatValue = Convert.ToSingle(args[i]);
                        break;
                    case "bool":
                        argument.intValue = ((bool)args[i]).toInt();
                        break;
                    case "position":
                        argument.position = args[i] is Vec2D v ? (Vec3D)v : (Vec3D)args[i];
                        break;
                    default:
                        argument.stringValue = (string)args[i];
                        break;
                }
                content.arguments.Add(argument);
            }
            return content;
        }
    }
}
