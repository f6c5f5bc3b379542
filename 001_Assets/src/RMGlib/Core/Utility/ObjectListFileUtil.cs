using System;
using System.Globalization;
using System.IO;
using Assets;
using RA3Map;
using Utility;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// Object list text: one object per line, fields split by commas, as CustomMap.addObject takes
    /// them: typeName,owner,teamName,x,y,angle[,objectName]. x and y are cells (10 world units
    /// each) and angle is in degrees; blank lines are skipped. For example
    /// "OreNode,PlyrNeutral,teamPlyrNeutral,50,60,45" puts an ore node at world (500, 600).
    /// </summary>
    public static class ObjectListFileUtil
    {
        /// <summary>
        /// Reads the file named by MapConfig.objectListFile.
        /// </summary>
        public static void addObjectFromFile(AssetContainer assetContainer)
        {
            addObjectFromFile(assetContainer, File.ReadAllText(MapConfig.objectListFile));
        }

        public static void addObjectFromFile(AssetContainer assetContainer, string content)
        {
            foreach (var line in content.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var fields = line.Trim().Split(',');
                float x = float.Parse(fields[3], CultureInfo.InvariantCulture);
                float y = float.Parse(fields[4], CultureInfo.InvariantCulture);
                float angle = float.Parse(fields[5], CultureInfo.InvariantCulture);
                string objectName = fields.Length > 6 ? fields[6] : "";

                assetContainer.objectList.AddObject(fields[0], new Vec3D(x * 10, y * 10, 0), angle, fields[1] + "/" + fields[2], objectName);
            }
        }
    }
}
