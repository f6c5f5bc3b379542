/*
 * Walks the map's objects and, for ore node and oil derrick types, checks whether the terrain
 * under them lies above the water height read from the first standing water area. assetContainer
 * must be set before randomBeautify runs, while the constructor reads the global Asset container
 * instead of this property.
 */
using Assets;
using RA3Map;
using System;
using static Assets.StandingWaterAreas;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// 美化地图
    /// </summary>
    public class BeautifyMap
    {
        public AssetContainer assetContainer { get; set; }
        readonly int waterHeight;
        public BeautifyMap()
        {
            waterHeight = (Asset.assetContainer.majorAssets["StandingWaterAreas"] as StandingWaterAreas).areas[0].waterHeight;
        }

        public void randomBeautify()
        {
            beautifyOre();
        }

        private void beautifyOre()
        {
            foreach (var item in assetContainer.objectList.objectList)
            {
                // Positions are divided by 10 and truncated to index the elevation grid, so x
                // 255.0 gives column 25.
                int x = (int)((item.position.x / 10f));
                int y = (int)((item.position.y / 10f));

                if (isOre(item))
                {
                    if (terrainAboveWater(x, y))
                    {

                    }
                }
            }
        }

        private bool terrainAboveWater(int positionX, int positionY)
        {
            // The comparison is strict: terrain exactly at water height does not count as above
            // it.
            return assetContainer.heightMap.elevations[positionX, positionY].CompareTo(waterHeight) > 0;
        }

        private static bool isOre(Assets.Object o)
        {
            return o.typeName.Equals("OreNode")|| o.typeName.Equals("OilDerrick");
        }
    }
}
