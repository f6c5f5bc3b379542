/*
 * Connects the web front end to a Jint JavaScript engine and the map library. init registers this
 * object with WebView2 and exposes one shared map, a script helper and a logger to scripts as
 * globals. executeCode runs a single script for a preview. genRandomMap, modifyMap and
 * accurateGenerate reset the map, give the library a callback that runs the checked plugin
 * scripts, and fold any script failure into the JSON they return. All runs share one engine, map
 * and log buffer, so init must come first. The other methods list plugin scripts, installed maps
 * and terrain pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;
using Microsoft.Web.WebView2.Wpf;
using Acornima;
using System.Linq.Expressions;
using Jint.Runtime;
using RA3Map;
using Utility;

namespace mapCreatorFront.Core
{
    [ClassInterface(ClassInterfaceType.AutoDual)] // 此句必须有，声明接口可以调用
    [System.Runtime.InteropServices.ComVisible(true)] // 此句必须有，同样声明接口可以调用
    public class MapBridge
    {
        /// <summary>
        /// Lets scripts reach CLR types from MapCreatorCoreLib.dll. The assembly is loaded by
        /// relative path while MapBridge is being constructed, so construction fails if the file
        /// cannot be loaded.
        /// </summary>
        private Engine engine = new Engine(config =>
        {
            config.AllowClr(Assembly.LoadFrom("MapCreatorCoreLib.dll"));
        });

        public RMGlib.Core.CustomMap customMap;

        private ScriptLogUtil scriptLogUtil = new ScriptLogUtil();

        private WebView2 webView;

        /// <summary>
        /// Must run after the WebView2 core is ready, because it uses webView.CoreWebView2. Until
        /// it runs, customMap is null and every map method throws. The CustomMap created here is
        /// shared by all later runs and is what scripts see as map.
        /// </summary>
        public void init(WebView2 webView)
        {
            this.webView = webView;
            webView.CoreWebView2.AddHostObjectToScript("mapBridge", this);

            customMap = new RMGlib.Core.CustomMap("randomMap");

            engine.SetValue("map", customMap);
            engine.SetValue("script", new RMGlib.Core.CustomScript2());
            engine.SetValue("logger", scriptLogUtil);
        }
        public void reset()
        {
            customMap.reset();
        }
        /// <summary>
        /// Runs one script file and returns GenerateResult JSON with the log and a preview image
        /// path. The file name without extension becomes MapConfig.mapName: scripts/demo.js gives
        /// demo. The preview is then tmpMapPath/demo/demo_withObj.tga if that exists, otherwise
        /// demo_art.tga. Unlike the generate methods, this does not call reset, so state left in
        /// customMap by earlier runs remains.
        /// </summary>
        public string executeCode(string path)
        {
            scriptLogUtil.reset();
            string code = File.ReadAllText(path);
            string name = Path.GetFileNameWithoutExtension(path);
            MapConfig.mapName = name;
            bool isSucc = true;
            try
            {
                // Wrapping the source in a function lets scripts use a top-level return and keeps
                // their declarations local to main. The script starts on the wrapper's first line,
                // so reported line numbers match the file, but columns on that first line include
                // the prefix.
                engine.Execute("function main() { " + code + "} \n main()");
            }
            catch (ParseErrorException e)
            {
                isSucc = false;
                scriptLogUtil.log($"{e.Error} (Line {e.LineNumber}, Column {e.Column}), -> {ReadLine(code, e.LineNumber)})");
            } catch (JavaScriptException e)
            {
                isSucc = false;
                scriptLogUtil.log($"{e.Error} (Line {e.Location.Start.Line}, Column {e.Location.Start.Column}), -> {ReadLine(code, e.Location.Start.Line)})");
            }
            catch (Exception e)
            {
                isSucc = false;
                // Any error that is neither a parse error nor a JavaScript error is logged with
                // its .NET stack trace.
                scriptLogUtil.log($"{e.Message}",$"{e.StackTrace}");
            }
            if (isSucc)
            {
                scriptLogUtil.log($"\nBuild Success!!!");
            }
            var objPath = Path.Combine(RMGlib.Core.GeneralConfig.tmpMapPath, MapConfig.mapName, MapConfig.mapName + "_withObj.tga");
            var artPath = Path.Combine(RMGlib.Core.GeneralConfig.tmpMapPath, MapConfig.mapName, MapConfig.mapName + "_art.tga");
            var res = new RMGlib.Core.Utility.GenerateResult(isSucc ? RMGlib.Core.Utility.GenerateResult.SUCCESS : RMGlib.Core.Utility.GenerateResult.ERROR, scriptLogUtil.get(), File.Exists(objPath) ? objPath : artPath);
            return res.toJson();
        }

        static string ReadLine(string text, int lineNumber)
        {
            using (var reader = new StringReader(text))
            {
                string line;
                var currentNumber = 0;
                do
                {
                    currentNumber++;
                    line = reader.ReadLine();
                } while (line != null && currentNumber < lineNumber);

                return currentNumber == lineNumber ? line : string.Empty;
            }
        }
        public static JsonSerializerOptions serializerOptions = new JsonSerializerOptions()
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };
        [ClassInterface(ClassInterfaceType.AutoDual)] // 此句必须有，声明接口可以调用
        [System.Runtime.InteropServices.ComVisible(true)] // 此句必须有，同样声明接口可以调用
        class MapDesc {
            public string path { get; set; }
            public string label { get; set; }
        }

        /// <summary>
        /// Describes a plugin script, and isChecked picks which scripts a generate run executes.
        /// The parameterless constructor lets JsonSerializer build instances from scriptConfig.
        /// With default options, JSON keys are matched case-sensitively, so they must equal these
        /// lowercase names.
        /// </summary>
        private class CustomScriptDesc 
        {
            public string name { get; set; }
            public string tips { get; set; }
            public string path { get; set; }
            public bool isChecked { get; set; }
            public CustomScriptDesc()
            {
                isChecked = false;
            }
            public CustomScriptDesc(string name, string tips, string path)
            {
                this.name = name;
                this.tips = tips;
                this.path = path;
                isChecked = false;
            }
        }
        List<CustomScriptDesc> customScriptDescs = null;
        string pluginScriptPath = "plugins/script";
        /// <summary>
        /// The list is built once and cached. Later calls serialize it with default options, which
        /// escape non-ASCII text even though the JSON value is the same. If the directory is
        /// missing, it is created and "" is returned. The cache is already an empty list at that
        /// point, so the next call returns [].
        /// </summary>
        public string getCustomScriptDescs() {
            if (customScriptDescs != null) {
                return JsonSerializer.Serialize(customScriptDescs);
            } else {
                customScriptDescs = new List<CustomScriptDesc>();
                if (Directory.Exists(pluginScriptPath))
                {
                    var files = Directory.GetFiles(pluginScriptPath);
                    foreach (var file in files)
                    {
                        try
                        {
                            // The first two lines give name and tips after their first two
                            // characters are dropped and the rest trimmed, so "// Forest" becomes
                            // "Forest". A file with fewer than two lines, or a line shorter than
                            // two characters, throws and that file is skipped.
                            var lines = File.ReadLines(file).Take(2).Select(line => line.Substring(2).Trim()).ToArray();
                            var desc = new CustomScriptDesc(lines[0], lines[1], file);
                            customScriptDescs.Add(desc);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                    return JsonSerializer.Serialize(customScriptDescs, serializerOptions);
                } else
                {
                    Directory.CreateDirectory(pluginScriptPath);
                    return "";
                } 
            }
        }
        string mapApiPath = "plugins/defines/map.d.ts";
        public string getMapApi()
        {
            if (File.Exists(mapApiPath))
            {
                return File.ReadAllText(mapApiPath);
            } else
            {
                return "";
            }
        }
        /// <summary>
        /// Clears the map, then hands generate the resConfig and a callback that runs each checked
        /// script in list order. tar holds the JSON that generate returns. res stays success unless
        /// a script fails (SCRIPT_ERROR with the log) or generate throws (ERROR with its message).
        /// The last line returns tar only while res still reads SUCCESS, so a script failure
        /// replaces the generator's own result.
        /// </summary>
        public string genRandomMap(string resConfig, string scriptConfig)
        {
            reset();
            var scriptActionConfigs = JsonSerializer.Deserialize<List<CustomScriptDesc>>(scriptConfig);
            var res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SUCCESS, "", "").toJson();
            var tar = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SUCCESS, "", "").toJson();
            try
            {
                tar = customMap.getRealMap().generate(resConfig, () =>
                {
                    //是否全部脚本执行成功
                    bool isSucc = true;
            //执行脚本
                    scriptLogUtil.reset();
            // All scripts share one engine, so anything a script puts on the global object is
            // still there for the next one. File.ReadAllText sits outside the inner try, so a
            // missing script file leaves the callback as an exception instead of a log entry.
            foreach (var scriptActionConfig in scriptActionConfigs)
                    {
                        if (scriptActionConfig.isChecked)
                        {
                            var path = scriptActionConfig.path;
                            var code = File.ReadAllText(path);
                            try
                            {
                                engine.Execute("function main() { " + code + "} \n main()");
                        }
                            catch (ParseErrorException e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Error} (Line {e.LineNumber}, Column {e.Column}), -> {ReadLine(code, e.LineNumber)})");
                            }
                            catch (JavaScriptException e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Error} (Line {e.Location.Start.Line}, Column {e.Location.Start.Column}), -> {ReadLine(code, e.Location.Start.Line)})");
                            }
                            catch (Exception e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Message}", $"{e.StackTrace}");
                            }
                        }
                    }
                    // Once any script fails, isSucc stays false, but the loop still runs the
                    // remaining scripts, so the log lists every failure.
                    if (!isSucc)
                    {
                        res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SCRIPT_ERROR, "地图生成成功，但是以下脚本执行失败\n" + scriptLogUtil.get(), "").toJson();
                    }
                });
            } catch(Exception e)
            {
                res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.ERROR, e.Message, "").toJson();
            }
            return JsonSerializer.Deserialize<RMGlib.Core.Utility.GenerateResult>(res).code == RMGlib.Core.Utility.GenerateResult.SUCCESS ? tar : res;
        }
        /// <summary>
        /// 修改现有地图
        /// </summary>
        public string modifyMap(string originalMapPath,string newMapName,string scriptConfig) {
            // Only the file name of originalMapPath reaches the library, so its directory part is
            // not used here. Unlike genRandomMap, this ignores what modifyMap returns. It returns
            // ERROR at once on an exception, and otherwise returns either a fresh success or the
            // SCRIPT_ERROR set by the callback.
            reset();
            var scriptActionConfigs = JsonSerializer.Deserialize<List<CustomScriptDesc>>(scriptConfig);
            string mapFileName = Path.GetFileName(originalMapPath);
            var res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SUCCESS, "", "").toJson();
            try
            {
                customMap.getRealMap().modifyMap(mapFileName, newMapName, () =>
                {
                    //是否全部脚本执行成功
                    bool isSucc = true;
                    //执行脚本
                    scriptLogUtil.reset();
                    foreach (var scriptActionConfig in scriptActionConfigs)
                    {
                        if (scriptActionConfig.isChecked)
                        {
                            var path = scriptActionConfig.path;
                            var code = File.ReadAllText(path);
                            try
                            {
                            engine.Execute("function main() { " + code + "} \n main()");
                        }
                            catch (ParseErrorException e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Error} (Line {e.LineNumber}, Column {e.Column}), -> {ReadLine(code, e.LineNumber)})");
                            }
                            catch (JavaScriptException e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Error} (Line {e.Location.Start.Line}, Column {e.Location.Start.Column}), -> {ReadLine(code, e.Location.Start.Line)})");
                            }
                            catch (Exception e)
                            {
                                isSucc = false;
                                scriptLogUtil.log($"{e.Message}", $"{e.StackTrace}");
                            }
                        }
                    }
                    if (!isSucc)
                    {
                        res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SCRIPT_ERROR, "地图生成成功，但是以下脚本执行失败\n" + scriptLogUtil.get(), "").toJson();
                    }
                });
            } catch (Exception e)
            {
                return new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.ERROR, e.Message, "").toJson();
            }
            return JsonSerializer.Deserialize<RMGlib.Core.Utility.GenerateResult>(res).code == RMGlib.Core.Utility.GenerateResult.SUCCESS ? RMGlib.Core.Utility.GenerateResult.success().toJson() : res;
        }
        public string accurateGenerate(string imagePath, string objectFilePath, string scriptConfig)
        {
            // Follows the same flow as genRandomMap, but the map is built by accurateGenerate from
            // imagePath and objectFilePath.
            reset();
            var scriptActionConfigs = JsonSerializer.Deserialize<List<CustomScriptDesc>>(scriptConfig);
            var res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SUCCESS, "", "").toJson();
            var tar = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SUCCESS,"","").toJson();
            try
            {
                tar = customMap.getRealMap().accurateGenerate(imagePath, objectFilePath, () =>
                 {
                     //是否全部脚本执行成功
                     bool isSucc = true;
                     //执行脚本
                     scriptLogUtil.reset();
                     foreach (var scriptActionConfig in scriptActionConfigs)
                     {
                         if (scriptActionConfig.isChecked)
                         {
                             var path = scriptActionConfig.path;
                             var code = File.ReadAllText(path);
                             try
                             {
                                 engine.Execute("function main() { " + code + "} \n main()");
                             }
                             catch (ParseErrorException e)
                             {
                                 isSucc = false;
                                 scriptLogUtil.log($"{e.Error} (Line {e.LineNumber}, Column {e.Column}), -> {ReadLine(code, e.LineNumber)})");
                             }
                             catch (JavaScriptException e)
                             {
                                 isSucc = false;
                                 scriptLogUtil.log($"{e.Error} (Line {e.Location.Start.Line}, Column {e.Location.Start.Column}), -> {ReadLine(code, e.Location.Start.Line)})");
                             }
                             catch (Exception e)
                             {
                                 isSucc = false;
                                 scriptLogUtil.log($"{e.Message}", $"{e.StackTrace}");
                             }
                         }
                     }
                     if (!isSucc)
                     {
                         res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.SCRIPT_ERROR, "地图生成成功，但是以下脚本执行失败\n" + scriptLogUtil.get(), "").toJson();
                     }
                 });
            } catch (Exception e)
            {
                res = new RMGlib.Core.Utility.GenerateResult(RMGlib.Core.Utility.GenerateResult.ERROR, e.Message, "").toJson();
            }
            return JsonSerializer.Deserialize<RMGlib.Core.Utility.GenerateResult>(res).code == RMGlib.Core.Utility.GenerateResult.SUCCESS ? tar : res;
        }
        public void saveMap()
        {
            // Saves whatever customMap currently holds, and exceptions are not caught here.
            customMap.getRealMap().SaveToRa3(true);
        }
        /// <summary>
        /// A subfolder counts as a map only if it holds a .map file named after itself, such as
        /// Foo/Foo.map, and the folder name becomes the label. Returns "" when the map folder is
        /// missing, and [] when it holds no maps.
        /// </summary>
        public string getAllMaps()
        {
            List<MapDesc> mapDescs = new List<MapDesc>();
            var ra3MapFolder = IOUtility.RA3MapFolder;
            if (Directory.Exists(ra3MapFolder))
            {
                var dirs = Directory.GetDirectories(ra3MapFolder);
                foreach (var dir in dirs)
                {
                   var name = Path.GetFileName(dir);
                   if (File.Exists(Path.Combine(dir,name+".map")))
                    {
                        mapDescs.Add(new MapDesc()
                        {
                            path = dir,
                            label = name
                        });
                    }
                }
                return JsonSerializer.Serialize(mapDescs, serializerOptions);
            } else
            {
                return "";
            }
        }
        public void openUrlInBrowser(string url) {
            System.Diagnostics.Process.Start("explorer", url);
        }

        string terrainPicPath = "data/terrain";
        List<TerrainInfo> terrainInfos = null;
        class TerrainInfo {
            public string name { get; set; }
            public string picPath { get; set; }
        }
        /// <summary>
        /// Maps each file name without its extension to the file's absolute path, so
        /// data/terrain/Sand.png gives the name Sand. The list is cached after the first success. A
        /// missing directory returns "" without caching anything, so later calls look again.
        /// </summary>
        public string getTextureNamePicMap() {
            if (terrainInfos != null)
            {
                return JsonSerializer.Serialize(terrainInfos, serializerOptions);
            }
            if (Directory.Exists(terrainPicPath))
            {
                terrainInfos = Directory.GetFiles(terrainPicPath).Select(file => new TerrainInfo()
                {
                    name = Path.GetFileNameWithoutExtension(file),
                    picPath = Path.GetFullPath(file),
                }).ToList();
                return JsonSerializer.Serialize(terrainInfos, serializerOptions);
            } else
            {
                return "";
            }
        }
    }
}
