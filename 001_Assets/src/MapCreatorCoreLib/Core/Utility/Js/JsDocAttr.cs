/*
 * Two attributes each carry one read-only text value: JsDoc goes on methods and is read by
 * TypeScriptSpecGenerator, and JsParam goes on parameters, as CustomMap uses them.
 */
using System;

namespace MapCreatorCoreLib.Core.Utility.Js
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JsDocAttribute:Attribute
    {
        public string value { get; }
        public JsDocAttribute(string value)
        {
            this.value = value;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class JsParamAttribute : Attribute
    {
        public string value { get; }
        public JsParamAttribute(string value)
        {
            this.value = value;
        }
    }
}
