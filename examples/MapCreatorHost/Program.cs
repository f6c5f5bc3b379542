// Plays the part of the page h5/index.html without WPF or WebView2: creates MapBridge and FileUtil
// as MainWindow hands them to the page, calls the bridge jobs the command line names, one after
// another, and prints what each returns. Runs in a folder laid out like MapCreator.exe's own
// (MapCreatorCoreLib.dll, h5/, plugins/, scripts/), which `dotnet run` takes as working directory.
using System;
using System.IO;
using System.Reflection;
using Jint;
using mapCreatorFront.Core;

namespace MapCreatorHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: MapCreatorHost (run <file.js> | random <config.json> <scriptConfig.json> | modify <mapName> <newName> <scriptConfig.json>");
                Console.WriteLine("                      | accurate <image> <objects> | save | maps | plugins | api | textures | files | preview <file.tga>) ...");
                return 1;
            }
            var mapBridge = createBridge();
            var fileUtil = new FileUtil();
            int i = 0;
            while (i < args.Length)
            {
                switch (args[i])
                {
                    case "run":
                        mapBridge.reset();
                        Console.WriteLine(mapBridge.executeCode(args[i + 1]));
                        i += 2;
                        break;
                    case "random":
                        Console.WriteLine(mapBridge.genRandomMap(File.ReadAllText(args[i + 1]), File.ReadAllText(args[i + 2])));
                        i += 3;
                        break;
                    case "modify":
                        Console.WriteLine(mapBridge.modifyMap(args[i + 1], args[i + 2], File.ReadAllText(args[i + 3])));
                        i += 4;
                        break;
                    case "accurate":
                        Console.WriteLine(mapBridge.accurateGenerate(args[i + 1], args[i + 2], "[]"));
                        i += 3;
                        break;
                    case "save":
                        mapBridge.saveMap();
                        Console.WriteLine("saved into " + Utility.IOUtility.RA3MapFolder);
                        i += 1;
                        break;
                    case "maps":
                        Console.WriteLine(mapBridge.getAllMaps());
                        i += 1;
                        break;
                    case "plugins":
                        Console.WriteLine(mapBridge.getCustomScriptDescs());
                        i += 1;
                        break;
                    case "api":
                        Console.WriteLine(mapBridge.getMapApi());
                        i += 1;
                        break;
                    case "textures":
                        Console.WriteLine(mapBridge.getTextureNamePicMap());
                        i += 1;
                        break;
                    case "files":
                        Console.WriteLine(string.Join(Environment.NewLine, fileUtil.getScriptDirFiles()));
                        i += 1;
                        break;
                    case "preview":
                        Console.WriteLine(fileUtil.getBase64("file:///" + Path.GetFullPath(args[i + 1])));
                        i += 2;
                        break;
                    default:
                        Console.WriteLine("unknown job " + args[i]);
                        return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// What MapBridge.init does, less the WebView2 registration: binds the globals map, script
        /// and logger of the bridge's script engine.
        /// </summary>
        private static MapBridge createBridge()
        {
            var mapBridge = new MapBridge();
            mapBridge.customMap = new RMGlib.Core.CustomMap("randomMap");
            var fields = BindingFlags.NonPublic | BindingFlags.Instance;
            var engine = (Engine)typeof(MapBridge).GetField("engine", fields).GetValue(mapBridge);
            engine.SetValue("map", mapBridge.customMap);
            engine.SetValue("script", new RMGlib.Core.CustomScript2());
            engine.SetValue("logger", typeof(MapBridge).GetField("scriptLogUtil", fields).GetValue(mapBridge));
            return mapBridge;
        }
    }
}
