using System.IO;
using System.Text.Json;
using RA3Map;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// The answer handed to the page as JSON. The front end reads it back with System.Text.Json,
    /// so the properties keep the constructor's parameter names.
    /// </summary>
    public class GenerateResult
    {
        public const int SUCCESS = 0;
        public const int ERROR = 1;
        /// <summary>
        /// The map was generated, but one of the user scripts failed.
        /// </summary>
        public const int SCRIPT_ERROR = 2;

        public int code { get; set; }
        public string msg { get; set; }
        public string path { get; set; }

        public GenerateResult(int code, string msg, string path)
        {
            this.code = code;
            this.msg = msg;
            this.path = path;
        }

        /// <summary>
        /// The generated map's preview is the path, as the page shows it: the one with objects when it was saved.
        /// </summary>
        public static GenerateResult success()
        {
            var folder = Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName);
            var objPath = Path.Combine(folder, MapConfig.mapName + "_withObj.tga");
            return new GenerateResult(SUCCESS, "", File.Exists(objPath) ? objPath : Path.Combine(folder, MapConfig.mapName + "_art.tga"));
        }

        public string toJson()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
