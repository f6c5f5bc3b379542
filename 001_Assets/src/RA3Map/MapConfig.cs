/*
 * Holds one shared, mutable set of static settings that Map reads for every generation step.
 * parseConfigIfNeeded overwrites fields whose names exactly match JSON properties, and the values
 * then persist into later calls. In accurate mode, the width, height and mapName fields are
 * instead taken from the image.
 */
using RA3Map;
using RMGlib.Core;
using System;

namespace RA3Map
{
    public static class MapConfig
    {
        /// <summary>
        /// When true, doGenerate writes only the preview images to the temporary folder, not a .map
        /// file.
        /// </summary>
        public static bool onlyMiniMap = false;
        /// <summary>
        /// generate trims this and rejects it if it is empty, contains forbidden characters,
        /// matches a forbidden name or starts with a dot.
        /// </summary>
        public static string mapName = "testMap";
        public static GeneratorMapType mapType = GeneratorMapType.LandWithWater;
        public static int width = 600;
        public static int height = 600;
        public static int playerCount = 6;
        
        public static bool hasStartOreNode = true;
        public static int ExtraOreNodeCount = 18;
        public static byte landDetailLevel = 8;
        /// <summary>
        /// Stored in radians: 60 × π / 180 ≈ 1.047.
        /// </summary>
        public static double unPassableAngle = 60 * Math.PI / 180;
        public static long terrainNoiseSeed = 12348757;
        public static long startLocationSeed = 1344;
        public static long oreLocationSeed = 126789;
        public static long rampLocationSeed = 127656876;
        public static long OilDerrickLocationSeed = 126789;
        public static int ExtraOilDerrickCount = 4;
        public static GameMode gameMode = GameMode.NORMAL;
        public static TerrainAlgorithm terrainAlgorithm = TerrainAlgorithm.Cell;
        public static double LandPossiblity = 0.6;

        public static int landNum = 1;
        
        public static bool noSuperWeapon = false;
        public static bool setMoney = false;
        public static int money = 40000;


        public static bool unLimitedMoney = false;
        public static bool unLimitedPower = false;
        public static bool onlyInfantry = false;
        public static bool onlyVehicle = false;
        
        /// <summary>
        /// When true, doGenerate first sizes and names the map from accurateInfoImage.
        /// </summary>
        public static bool enableAccurate = false;
        public static string accurateInfoImage = "baowei.png";
        public static string objectListFile = "objects.txt";
        public static string blendColorMap = "";
    }

}
