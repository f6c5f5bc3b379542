using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace mapCreatorFront.Tests
{
    /// <summary>The editor's file jobs and the preview, called as the page calls fileUtil.</summary>
    public class FileUtilTests
    {
        [Fact]
        public void getScriptDirFiles_listsBothFoldersRecursivelyWithSlashes()
        {
            using var workspace = new Workspace();
            workspace.write(Path.Combine("scripts", "sub", "a.js"), "");
            workspace.write(Path.Combine("plugins", "script", "b.js"), "");

            // The expected order puts scripts before plugins/script. Paths come back with forward
            // slashes even though the files were written with Path.Combine.
            Assert.Equal(new[] { "scripts/sub/a.js", "plugins/script/b.js" }, workspace.fileUtil.getScriptDirFiles());
        }

        [Fact]
        public void editorFileJobs_createSaveReadDelete()
        {
            using var workspace = new Workspace();
            var fileUtil = workspace.fileUtil;
            fileUtil.createDir("scripts/new");
            fileUtil.createFile("scripts/new/a.js");
            Assert.True(fileUtil.fileExist("scripts/new/a.js"));
            Assert.Equal("", fileUtil.readFile("scripts/new/a.js"));

            fileUtil.saveFile("scripts/new/a.js", "logger.log('地图');");
            // Calling createFile on a file that already exists must keep its saved text, which the
            // next assert checks.
            fileUtil.createFile("scripts/new/a.js");
            Assert.Equal("logger.log('地图');", fileUtil.readFile("scripts/new/a.js"));

            fileUtil.deleteFile("scripts/new/a.js");
            Assert.False(fileUtil.fileExist("scripts/new/a.js"));
            // Reading a deleted file gives empty text instead of throwing.
            Assert.Equal("", fileUtil.readFile("scripts/new/a.js"));
        }

        [Fact]
        public void getBase64_previewSavedAsPngBytes_givesPngDataUrl()
        {
            using var workspace = new Workspace();
            // The file has a .tga name but holds PNG bytes, and the preview is still expected as a
            // PNG data URL.
            var path = Path.Combine(workspace.root, "a_art.tga");
            using (var bitmap = new Bitmap(4, 3))
            {
                // A single red pixel in the far corner, (3, 2) of the 4 by 3 bitmap, lets the test
                // check that both size and pixel data survive the round trip.
                bitmap.SetPixel(3, 2, Color.Red);
                bitmap.Save(path, ImageFormat.Png);
            }

            var url = workspace.fileUtil.getBase64("file:///" + path);

            Assert.StartsWith("data:image/png;base64,", url);
            // Strips the data-URL prefix, decodes the base64 and loads the bytes back as a bitmap.
            using var preview = new Bitmap(new MemoryStream(Convert.FromBase64String(url.Substring("data:image/png;base64,".Length))));
            Assert.Equal(new Size(4, 3), preview.Size);
            Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(3, 2).ToArgb());
        }

        [Fact]
        public void getBase64_missingFile_givesEmptyText()
        {
            using var workspace = new Workspace();

            // A path to a file that does not exist gives empty text.
            Assert.Equal("", workspace.fileUtil.getBase64("file:///" + Path.Combine(workspace.root, "none.tga")));
        }
    }
}
