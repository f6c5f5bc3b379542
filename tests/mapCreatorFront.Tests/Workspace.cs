using System;
using System.IO;
using System.Reflection;
using Jint;
using mapCreatorFront.Core;
using Xunit;

// The bridge keeps process-wide state (MapConfig, the working directory): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mapCreatorFront.Tests
{
    /// <summary>
    /// A temporary folder laid out like the program's working directory (plugins/script, scripts),
    /// with the temporary map folder and the game's maps folder under it, and a MapBridge set up as
    /// MapBridge.init does, less the WebView2 registration. The bridge is created in the test output
    /// folder (it loads MapCreatorCoreLib.dll from there), then the temporary folder becomes the
    /// working directory until Dispose.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public readonly string root = Directory.CreateTempSubdirectory("mapCreatorFront").FullName;
        public readonly MapBridge mapBridge;
        public readonly FileUtil fileUtil = new FileUtil();
        private readonly string tmpMapPath = RMGlib.Core.GeneralConfig.tmpMapPath;
        private readonly string ra3MapFolder = Utility.IOUtility.RA3MapFolder;

        public Workspace()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            mapBridge = new MapBridge();
            mapBridge.customMap = new RMGlib.Core.CustomMap("randomMap");
            var fields = BindingFlags.NonPublic | BindingFlags.Instance;
            var engine = (Engine)typeof(MapBridge).GetField("engine", fields).GetValue(mapBridge);
            engine.SetValue("map", mapBridge.customMap);
            engine.SetValue("script", new RMGlib.Core.CustomScript2());
            engine.SetValue("logger", typeof(MapBridge).GetField("scriptLogUtil", fields).GetValue(mapBridge));

            Directory.CreateDirectory(Path.Combine(root, "plugins", "script"));
            Directory.CreateDirectory(Path.Combine(root, "scripts"));
            RMGlib.Core.GeneralConfig.tmpMapPath = Path.Combine(root, "tmpmap");
            Utility.IOUtility.RA3MapFolder = Path.Combine(root, "maps");
            Directory.SetCurrentDirectory(root);
        }

        /// <summary>Writes a file under the workspace and returns its path relative to it.</summary>
        public string write(string relativePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relativePath)));
            File.WriteAllText(Path.Combine(root, relativePath), content);
            return relativePath;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            RMGlib.Core.GeneralConfig.tmpMapPath = tmpMapPath;
            Utility.IOUtility.RA3MapFolder = ra3MapFolder;
            Directory.Delete(root, true);
        }
    }
}
