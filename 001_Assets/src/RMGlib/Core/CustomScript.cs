/*
 * Fluent extension methods for building a Script. begin creates a script with one OrCondition
 * group, the setters return the same script so calls can chain, and addTo stores it in the script
 * list at index 0 under its scriptName. Conditions and actions go through ScriptSpec, which checks
 * the command word and arguments first. If that check fails, the call returns the script
 * unchanged, so the entry is dropped without an error. CustomScript2 offers the same begin on a
 * COM-visible class.
 */
using Assets;
using RA3Map;
using RMGlib.Core.Utility;
using System.Runtime.InteropServices;

namespace RMGlib.Core
{
    public static class CustomScript
    {
       

        public static Script begin()
        {
            Script script = new Script();

            script.scriptOrConditions.Add(new OrCondition());

            return script;
        }

        /// <summary>
        /// Clears DeactivateUponSuccess and leaves every other script setting as it was.
        /// </summary>
        public static Script setRepeat(this Script script)
        {
            script.DeactivateUponSuccess = false;

            return script;
        }

        public static Script interval(this Script script, int value)
        {
            script.EvaluationInterval = value;

            return script;
        }

        public static Script setActive(this Script script, bool value)
        {
            script.isActive = value;

            return script;
        }

        public static Script setSubroutine(this Script script, bool value)
        {
            script.IsSubroutine = value;

            return script;
        }


        public static Script name(this Script script, string name)
        {
            script.scriptName = name;
            return script;
        }

        public static Script condition(this Script script, string commandWord, params object[] args)
        {
            if (!ScriptSpec.checkScriptCondition(commandWord, args))
            {
                return script;
            }
            ScriptSpec.addCondition(script, commandWord, args);
            return script;
        }

        /// <summary>
        /// Appends a new OrCondition group to scriptOrConditions; begin has already supplied the
        /// first one.
        /// </summary>
        public static Script or(this Script script)
        {
            script.scriptOrConditions.Add(new OrCondition());
            return script;
        }

        public static Script onTrue(this Script script, string commandWord, params object[] args)
        {
            if (!ScriptSpec.checkScriptAction(commandWord, args))
            {
                return script;
            }
            ScriptSpec.addActionTrue(script, commandWord, args);
            return script;
        }


        public static Script onFalse(this Script script, string commandWord, params object[] args)
        {
            if (!ScriptSpec.checkScriptAction(commandWord, args))
            {
                return script;
            }
            ScriptSpec.addActionFalse(script, commandWord, args);
            return script;
        }


        /// <summary>
        /// scriptName is used as the key, so call name before addTo.
        /// </summary>
        public static void addTo(this Script script, CustomMap map)
        {
            map.getRealMap().assetContainer.playerScriptsList.scriptList[0].scripts.Add(script.scriptName, script);
        
        }


        public static void addTo(this Script script, AssetContainer assetContainer)
        {
            assetContainer.playerScriptsList.scriptList[0].scripts.Add(script.scriptName, script);
        }


       
    }


    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CustomScript2
    {


        public static Script begin()
        {
            Script script = new Script();

            script.scriptOrConditions.Add(new OrCondition());

            return script;
        }

        
    }

    public class CustomScriptHelper
    {
       
    }
}
