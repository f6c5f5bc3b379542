/*
 * Exposes file-system helpers and native file dialogs to the web front end as a COM-visible host
 * object, and resolves relative paths against the process's current directory. Directory listings
 * come back as arrays of forward-slash paths. The dialogs return JSON from the nested Result type,
 * whose msg holds either the chosen path or an error text. The read helpers turn a missing or
 * unreadable file into an empty string, while listing and saving let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Web;
using System.Text.Json;

namespace mapCreatorFront.Core
{
    // 绑定到JS里面供前端调用的方法
    [ClassInterface(ClassInterfaceType.AutoDual)] // 此句必须有，声明接口可以调用
    [System.Runtime.InteropServices.ComVisible(true)] // 此句必须有，同样声明接口可以调用
    public class FileUtil
    {
        /// <summary>
        /// Entries from scripts come before those from plugins/script. If either directory is
        /// missing, Directory.GetFiles throws and nothing is returned. Backslashes become slashes,
        /// so scripts\maps\a.js becomes scripts/maps/a.js.
        /// </summary>
        public string[] getScriptDirFiles() {
            List<string> paths = new List<string>();
            recursiveGetFiles("scripts",paths);
            recursiveGetFiles("plugins/script", paths);
            return paths.Select(path => path.Replace("\\", "/")).ToArray();
        }
        /// <summary>
        /// Walks depth-first: a directory's own files go into the shared list before any of its
        /// subdirectories are visited.
        /// </summary>
        private void recursiveGetFiles(string rootPath,List<string> paths) {
            paths.AddRange(Directory.GetFiles(rootPath));
            foreach(var subDir in Directory.GetDirectories(rootPath))
            {
                recursiveGetFiles(subDir,paths);
            }
        }
        public void deleteFile(string path)
        {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }
        public void createFile(string path)
        {
            //文件不存在则创建
            if (!File.Exists(path))
            {
                FileStream fs = File.Create(path);
                // File.Create leaves the stream open, and closing it here releases the handle so
                // later writes to the path can open the file.
                fs.Close();
            }
        }
        public void createDir(string path)
        {
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
        }
        public void openInExplorer(string path)
        {
            // Explorer opens with the item selected. The full path is quoted so that spaces
            // survive, and a failed launch is only written to the console.
            if (!File.Exists(path) && !Directory.Exists(path)) return;
            try
            {
                string fullPath = Path.GetFullPath(path);
                Process.Start("explorer.exe", string.Format("/select,\"{0}\"", fullPath));
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// A missing file and an unreadable file both give an empty string, which the caller cannot
        /// tell apart from an empty file.
        /// </summary>
        public string readFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            } catch (System.Exception e)
            {
                return "";
            }
            return "";
        }
        public void saveFile(string path, string content)
        {
            File.WriteAllText(path, content);
        }
        public bool fileExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// code is SUCCESS (0) or ERROR (1). toJson uses MapBridge.serializerOptions, so Chinese
        /// messages are written unescaped.
        /// </summary>
        public class Result
        {
            public int code { get; }
            public string msg { get; }
            public Result(int code, string msg = "")
            {
                this.code = code;
                this.msg = msg;
            }
            public static int SUCCESS = 0;
            public static int ERROR = 1;
            public static Result success(string msg = "") {
                return new Result(SUCCESS, msg);
            }
            public static Result error(string msg)
            {
                return new Result(ERROR, msg);
            }
            public string toJson()
            {
                return JsonSerializer.Serialize(this,MapBridge.serializerOptions);
            }
        }
        /// <summary>
        /// Returns success only for 24-bit RGB or 32-bit ARGB images. Any other pixel format, or a
        /// file that cannot be decoded, ends in the catch and returns an error. A cancelled dialog
        /// also returns success, but with an empty msg.
        /// </summary>
        public string selectImage()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.FileName = "Document";
            dialog.Filter = "(*.png,*.jpg)|*.png;*.jpg";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    System.Drawing.Imaging.PixelFormat format;
                    // Only the pixel format is kept, and the image is disposed at once so the file
                    // does not stay locked.
                    using (var image = System.Drawing.Image.FromFile(dialog.FileName)) format = image.PixelFormat;
                    if (format == System.Drawing.Imaging.PixelFormat.Format24bppRgb || format == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                    {
                        return Result.success(dialog.FileName).toJson();
                    } else
                    {
                        throw new Exception();
                    }
                } catch (System.Exception e)
                {
                    return Result.error("必须选择后缀为jpg或png的彩色图").toJson();
                }
            }
            else
                return Result.success("").toJson();
            
        }

        public string getBase64(string path) {
            try
            {
                // The first eight characters of the URL-decoded argument are dropped. A decoded
                // string shorter than that throws, and the catch returns "".
                string sub = HttpUtility.UrlDecode(path).Substring(8);
                
                if (File.Exists(sub))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        TGASharpLib.TGA file = TGASharpLib.TGA.FromFile(sub);
                        using (var bitmap = file.ToBitmap(true)) bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // GetBuffer can be longer than the data written, so only the first Length
                        // bytes are encoded.
                        byte[] arr = ms.GetBuffer().Take((int)ms.Length).ToArray();
                        return "data:image/png;base64," + Convert.ToBase64String(arr);
                    }
                }
                else
                {
                    return "";
                }
            }
            catch (System.Exception e)
            {
                return "";
            }
        }

        public string selectTextFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.FileName = "Document";
            dialog.DefaultExt = ".txt";
            dialog.Filter = "TXT file (.txt)|*.txt";
            if (dialog.ShowDialog() == true)
            {
                return Result.success(dialog.FileName).toJson();
            }
            else
                return Result.success("").toJson();
        }
    }
}
