/*
 * Loads an SVG file, keeps the groups whose IDs are "terrain" and "object", then renders the whole
 * document to a PNG in the working directory. parse is the only entry point; the two group fields
 * keep their previous value (null at first) when no group matches.
 */
using System.Drawing;
using System.Drawing.Imaging;
using RA3Map;
using Svg;

namespace RMGlib.Core
{
    public class SvgTerrain
    {
        public SvgGroup terrainGroup;
        public SvgGroup objectsGroup;
        public void parse(string path)
        {
            SvgDocument svgDocument = SvgDocument.Open(path);
            // Descendants walks the whole tree, so nested groups match too, and when several
            // groups share an ID the last one visited wins.
            foreach (var item in svgDocument.Descendants())
            {
                if (item is SvgGroup)
                {
                    var group = item as SvgGroup;
                    switch (item.ID)
                    {
                        case "terrain":
                            terrainGroup = group;
                            break;
                        case "object":
                            objectsGroup = group;
                            break;
                        default:
                            break;
                    }
                }
            }
            // The document's width and height are truncated to whole pixels using only their
            // numeric values, and the RGB565 format keeps fewer color bits than the source.
            using (var bitmap = new Bitmap((int)svgDocument.Width.Value, (int)svgDocument.Height.Value ,PixelFormat.Format16bppRgb565))
            {
                using var renderer = SvgRenderer.FromImage(bitmap);
                svgDocument.RenderElement(renderer);
                bitmap.Save("svgTest.png",ImageFormat.Png);
            }
        }

        private void drawSvgTerrain()
        {

        }
    }
}
