/*
 * Uses reflection on T to print the name and attribute text of each public method tagged with
 * JsDocAttribute to the console. Untagged methods are skipped, and the returned string is always
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MapCreatorCoreLib.Core.Utility.Js
{
    public static class TypeScriptSpecGenerator
    {

        class JsMethodInfo
        {
            public string desc  { get; set; }
            public string methodName { get; set; }
            public string returnType { get; set; }
            public List<JsMethodParamInfo> param { get; set; }
        }

        class JsMethodParamInfo
        {
            public string desc { get; set; }

            public string type { get; set; }
        }

        public static string generate<T>()
        {
            List<JsMethodInfo> methodInfoList = new List<JsMethodInfo>();

            // GetMethods() with no flags returns public instance and static methods, including
            // inherited ones; for CustomMap, the tagged ones are setup and setHeight.
            MethodInfo[] methodInfos = typeof(T).GetMethods();

            foreach(var methodInfo in methodInfos)
            {
                Attribute methodAttr = Attribute.GetCustomAttribute(methodInfo, typeof(JsDocAttribute));

                JsDocAttribute jsDocAttribute = methodAttr as JsDocAttribute;

                if (jsDocAttribute != null)
                {
                    Console.WriteLine(methodInfo.Name + ",  " + jsDocAttribute.value);
                }

               
            }

            return "";
        }
    }
}
