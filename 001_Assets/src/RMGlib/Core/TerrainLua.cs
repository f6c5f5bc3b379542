/*
 * Paints a terrain height map into an in-memory 24-bit bitmap, storing each height as an RGB
 * color, then copies every pixel's height into a CustomMap. setup must run first to create the
 * bitmap, graphics and shared brush, and setCustomMap must run before save. The fill methods draw
 * into the bitmap; save reads the pixels back and disposes the bitmap and graphics, so more
 * drawing needs another setup.
 */
using System;
using System.Linq;
using RA3Map;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace RMGlib.Core
{
    public class TerrainLua
    {
        private CustomMap customMap;
        private Bitmap bitmap;
        private Graphics graphics;
        private SolidBrush brush;
        public void setup(int width, int height)
        {
            //设置地图大小
            bitmap = new Bitmap(width, height,PixelFormat.Format24bppRgb);
            //创建地图对象
            graphics = Graphics.FromImage(bitmap);
            //设为基础地形
            graphics.Clear(colorGuard(120));
            //创建颜料
            brush = new SolidBrush(Color.FromArgb(255,0,0,0));
        }

        public void setCustomMap(CustomMap customMap)
        {
            this.customMap = customMap;
        }

        /// <summary>
        /// Encodes a height with red as bits 16 to 23, green as bits 8 to 15 and blue as bits 0 to
        /// 7; for example 300 gives red 0, green 1, blue 44, and since heights above 20000 throw,
        /// red is 0 for every accepted value.
        /// </summary>
        private Color colorGuard(int height)
        {
            if (height > 20000)
            {
                throw new Exception("地形高度不能超过20000");
            }
            return Color.FromArgb(255,((height/65536)%256),((height/256)%256),height%256);
        }

        public void fillCircle(float x, float y, float r,int terrainHeight,string texture)
        {

            using SolidBrush fill = new SolidBrush(colorGuard(terrainHeight));
            graphics.FillEllipse(fill,x-r,y-r,r*2,r*2);
        }

        public void fillEllipse(float x,float y,float width,float height, float r, int terrainHeight, string texture)
        {
            // Color.FromArgb(int) reads the height's low 24 bits as RGB in the same byte order as
            // colorGuard and alpha is forced to 255, but the 20000 limit is not checked on this
            // path.
            brush.Color = Color.FromArgb(255, Color.FromArgb(terrainHeight));
            //  设置笔刷颜料为对应地形高度的颜料
            graphics.FillEllipse(brush, x, y, width, height);
        }

        public void fillPolygon(int terrainHeight, string texture, params CustomMap.Pair[] pairs)
        {
            brush.Color = Color.FromArgb(255, Color.FromArgb(terrainHeight));
            // Each pair's first becomes the point's x and second its y, converted with
            // Convert.ToInt32.
            graphics.FillPolygon(brush,pairs.Select(pair=>new Point(Convert.ToInt32(pair.first),Convert.ToInt32(pair.second))).ToArray());
        }

        /// <summary>
        /// 保存编辑完成的地图
        /// </summary>
        public void save()
        {
            //保存图片，做测试使用
            bitmap.Save("test.tga", ImageFormat.Png);
            byte[] buffer;
            using (MemoryStream ms=new MemoryStream() )
            {
                //把图像写到流当中
                bitmap.Save(ms, ImageFormat.Bmp);
                //从流中截取数据
                buffer = ms.GetBuffer().Skip(54).Take((int)ms.Length - 54).ToArray();
            }

            //存储随后的像素值
            // Each BMP row is padded to a multiple of four bytes, and the rows are stored bottom-up.
            int stride = (bitmap.Width * 3 + 3) / 4 * 4;
            for (int i=0;i<bitmap.Width*bitmap.Height*3;i+=3)
            {
                // For example, width 5 gives stride (15+3)/4*4 = 16; pixel number 7 is column 2 of
                // row 1, so with height 4 its bytes start at (4-1-1)*16 + 2*3 = 38.
                int offset = (bitmap.Height-1-i/3/bitmap.Width)*stride + i/3%bitmap.Width*3;
                // BMP keeps each pixel as blue, green, red, so these three bytes rebuild the
                // height exactly as colorGuard encoded it.
                customMap.setHeight(i/3%bitmap.Width,i/3/bitmap.Width,buffer[offset]+(buffer[offset+1]<<8)+(buffer[offset+2]<<16));
            }

            //回收资源
            graphics.Dispose();
            bitmap.Dispose();
        }
    }
}
