/*
 * Fills a map's heights, tiles, passability and objects procedurally. SetMap must run first: it
 * binds the generator to the map's asset containers. GenerateMap then picks height tables for the
 * map type, resets the per-run lists, textures and arrays, and runs the generator for that type
 * (or the accurate path when the config enables it). The land generators build heights with the
 * cell or noise algorithm, split the terrain into areas and cut ramps between them. They then
 * place player starts, ore nodes and oil derricks from seeded candidate lists. Last, GenerateMap
 * paints cliffs, optionally blends texture edges and sets the camera height range.
 */
using Assets;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Utility;
using static Assets.BlendDirection;
using RMGlib.Core;
using RMGlib.Core.Utility;

namespace RA3Map
{
    /// <summary>
    /// Generation state lives in instance fields that all methods share. Each GenerateMap call runs
    /// initValues, which replaces the location lists and the height and tile arrays. Arrays are
    /// indexed by cell, while object positions use ten units per cell: RandomLocations multiplies
    /// cell indices by 10, and the placement code divides by 10 to get back to cells.
    /// </summary>
    public class MapGenerator
    {

        
        /// <summary>
        /// if true, will blend textures
        /// if false, tiles will have uniform texture
        /// </summary>
        bool blendTexture = true;
        /// <summary>
        /// Read by GenerateMap after all terrain, ramp and cliff work. When false, BlendTextures is
        /// skipped and every tile keeps the single texture it was given.
        /// </summary>
        public bool BlendTexture { set => blendTexture = value; get => blendTexture; }

        /// <summary>
        /// Passed to PerlineNoise.NoiseMap for the land types and the test map. waterMapDetailLevel
        /// is used instead for Islands, TournamentWater and GenerateWaterMap.
        /// </summary>
        byte landMapDetailLevel = 7;
        [Description("1 means tiny height areas; 10 means large height areas; usually 7")]
        public byte LandMapDetailLevel { set => landMapDetailLevel = value; get => landMapDetailLevel; }
        byte waterMapDetailLevel = 6;
        [Description("1 means tiny height areas; 10 means large height areas; usually 7")]
        public byte WaterMapDetailLevel { set => waterMapDetailLevel = value; get => waterMapDetailLevel; }

        /// <summary>
        /// separation multiplier changes how close or far the start locations are on the map
        /// </summary>
        float separationMultiplier = 0.9f;
        [Description("bigger multiplayer means start locations are further apart, but takes longer to place them; usually 0.9")]
        public float SeparationMultiplier { set => separationMultiplier = value; get => separationMultiplier; }

        /// <summary>
        /// Copied into globalWaterSettings.Reflection by initValues on every generation.
        /// </summary>
        bool waterReflection = true;
        public bool WaterReflection { set => waterReflection = value; get => waterReflection; }

        /// <summary>
        /// the height of water assets
        /// </summary>
        float waterHeight = 200f;
        public float WaterHeight { set => waterHeight = value; get => waterHeight; }

        #region HeightMapGeneration
        /// <summary>
        /// createHeightMapWithNoise finds the first i with noise &lt; keys[i], then uses vals[i-1]
        /// as the height and texture slot i. ResetTexture puts the grid texture at slot 0, so slot
        /// i is heightTextures[i-1]. Example: noise 0.45 fails i=1 (0.4167) and matches i=2
        /// (0.5167), giving height 300 and the second land texture. Keys must rise, and vals and
        /// textures need one entry per key.
        /// </summary>
        float[] landMapHeightKeys = new float[] { 0.0f, 0.4167f, 0.5167f, 0.6333f, 1f };
        float[] landMapHeightVals = new float[] { 250, 300, 350, 400, 450 };
        /// <summary>
        /// Only the first keys.Length-1 entries are ever read, so the sixth value has no effect.
        /// </summary>
        float[] landMapHeightSmooth = new float[] { 0, 0, 0, 0, 0, 0 };
        string[] landMapHeightTextures = new string[] { "Grass_Hawaii02", "Grass_Hawaii03", "Grass_Hawaii04", "Grass_Heidelberg05", "Grass_Heidelberg06" };
        [Description("divides noise map values into sevaral height slices; noise range from 0 to 1, and follows gaussian distribution")]
        public float[] LandMapHeightKeys { set => landMapHeightKeys = value; get => landMapHeightKeys; }
        [Description("height slices created from HeightKeys will be assigned corresponding HeightVal")]
        public float[] LandMapHeightVals { set => landMapHeightVals = value; get => landMapHeightVals; }
        [Description("height slices are smoothed exponentially if HeightSmooth >= 1")]
        public float[] LandMapHeightSmooth { set => landMapHeightSmooth = value; get => landMapHeightSmooth; }
        [Description("height slices created from HeightKeys will be assigned corresponding HeightTexture")]
        public string[] LandMapHeightTextures { set => landMapHeightTextures = value; get => landMapHeightTextures; }
        /// <summary>
        /// Used only for LandWithWater and not exposed as properties. The lowest slice, at 100,
        /// sits below the default water height of 200.
        /// </summary>
        float[] landWaterMapHeightKeys = new float[] { 0.0f, 0.4167f, 0.5167f, 0.6333f, 1f };
        float[] landWaterMapHeightVals = new float[] { 100, 210, 280, 350, 420 };
        float[] landWaterMapHeightSmooth = new float[] { 0, 0, 0, 0, 0, 0 };
        string[] landWaterMapHeightTextures = new string[] { "Dirt_Yucatan01", "Grass_Yucatan02", "Grass_Yucatan05", "Grass_Hawaii04", "Grass_Heidelberg05" };

        /// <summary>
        /// Every smoothing value here is at least 0.1, so every water slice is interpolated.
        /// Example: noise 0.48 lies in slice 1 (0.4167 to 0.5467), so t = 0.487. Because t &lt;
        /// 0.5, t becomes 0.487^1.15 ≈ 0.437, and the height is 60 + 0.437*60 ≈ 86.
        /// </summary>
        float[] waterMapHeightKeys = new float[] { 0.0f, 0.4167f, 0.5467f, 0.6633f, 1f };
        float[] waterMapHeightVals = new float[] { 0, 60, 120, 200, 220 };
        float[] waterMapHeightSmooth = new float[] { 1.1f, 1.15f, 1.2f, 1f, 1f };
        string[] waterMapHeightTextures = new string[] { "Reef_Yucatan01", "Reef_Havana02", "Sand_Cannes01", "Grass_Hawaii02", "Grass_Hawaii03" };
        [Description("divides noise map values into sevaral height slices; noise range from 0 to 1, and follows gaussian distribution")]
        public float[] WaterMapHeightKeys { set => waterMapHeightKeys = value; get => waterMapHeightKeys; }
        [Description("height slices created from HeightKeys will be assigned corresponding HeightVal")]
        public float[] WaterMapHeightVals { set => waterMapHeightVals = value; get => waterMapHeightVals; }
        [Description("height slices are smoothed exponentially if HeightSmooth >= 1")]
        public float[] WaterMapHeightSmooth { set => waterMapHeightSmooth = value; get => waterMapHeightSmooth; }
        [Description("height slices created from HeightKeys will be assigned corresponding HeightTexture")]
        public string[] WaterMapHeightTextures { set => waterMapHeightTextures = value; get => waterMapHeightTextures; }

        /// <summary>
        /// The active tables, chosen by DecideHeight from the map type. They must be set before
        /// initValues registers heightTextures and before any height map is built.
        /// </summary>
        float[] heightKeys;
        float[] heightVals;
        float[] heightSmooth;
        string[] heightTextures;//textures that are used on these heights
        public float[] HeightVals => heightVals;

        /// <summary>
        /// The ramp and cliff texture indices are recorded by AddTexture when the matching name is
        /// registered. Ramp uses its index for ramp cells, and GenerateMap uses the cliff index for
        /// cells that are not Normal.
        /// </summary>
        string rampTexture = "Dirt_Heidelberg01";
        int rampTextureIndex;
        public string RampTexture { set => rampTexture = value; get => rampTexture; }
        string cliffTexture = "Cliff_Gibraltar1";
        int cliffTextureIndex;
        public string CliffTexture { set => cliffTexture = value; get => cliffTexture; }

        /// <summary>
        /// Both values are reset by initValues and overridden by GenerateTournamentMap.
        /// CreateRampsForNoise only gives ramps to areas larger than minAreaForRamp cells.
        /// </summary>
        int startDistanceFromBorder = 30;
        int minAreaForRamp = 2000;
        /// <summary>
        /// CreateRamps tries each candidate twice: once with the ramp along the x axis (0) and once
        /// along the y axis (pi/2).
        /// </summary>
        double[] rampDir = new double[] { 0, Math.PI / 2 };

        #endregion

        #region DepreciatedHeightMapGeneration

        /// <summary>
        /// The noise map made here is replaced inside createHeightMapWithNoise when the noise
        /// algorithm is configured. Areas are built without heights, and starts are placed with
        /// onMainLand false, so no ramp counts are needed. The water height is the minimum start
        /// height. Extra ore nodes draw from whatever random state AddStartOreNodes leaves behind.
        /// </summary>
        void GenerateWaterMap()
        {
            noiseMap = PerlineNoise.NoiseMap(mapWidth, mapHeight, waterMapDetailLevel);
            CreateHeightMap();
            areas = new Areas(mapWidth, mapHeight);

            blendTileData.UpdatePassabilityMap();
            AddStartLocations(waterHeight, 0, false);
            AddStartOreNodes(MapConfig.hasStartOreNode);
            AddObjects(MapConfig.ExtraOreNodeCount, addOreNodeWithArgs, oreNodeLocationJudge);
        }
        
        #endregion

        /**
        * Try to place rect(width specified by rectHalfWidth * 2, and length of p1.Distance(p2)) that from p1 to p2
        * 
        * @return number of blocks different terrain, when even return 0, you can place object
        */
        public int CountWaterBuildableArea(Vec2D p1, Vec2D p2, float rectHalfWidth, float waterHeight, out int outOfBound, out int totalChecked, int maxDifferent)
        {
            // Scans the bounding box of segment p1-p2, widened by rectHalfWidth. A cell is kept
            // only if its projection falls between p1 and p2 and it lies within rectHalfWidth of
            // the line. Kept cells off the map go to outOfBound. The others count in totalChecked,
            // and count as different when not passable or on the other side of waterHeight from
            // the segment midpoint. Example: p1=(0,0), p2=(10,0), half width 2: cell (5,1) is
            // kept, and (12,0) is skipped because 12+2 > 10.
            int different = 0;
            totalChecked = 0;
            outOfBound = 0;
            float Distance_P1_P2 = p1.Distance(p2);
            // The midpoint is read without a bounds check, so it must lie inside the map. Its side
            // of the water line is the reference every other cell is compared with.
            var midHeight = this.heightMap[(int)((p1.x+p2.x)/2), (int)((p1.y+p2.y)/2)];
            
            bool midAboveWater = midHeight > waterHeight;
            for (int y = (int)(System.Math.Min(p1.y, p2.y) - rectHalfWidth); y <= (int)(System.Math.Max(p1.y, p2.y) + rectHalfWidth); y++)
            {
                for (int x = (int)(System.Math.Min(p1.x, p2.x) - rectHalfWidth); x <= (int)(System.Math.Max(p1.x, p2.x) + rectHalfWidth); x++)
                {
                    // Returns as soon as either counter passes maxDifferent. The result is then
                    // only known to exceed the cap; it is not a full count.
                    if (different > maxDifferent || outOfBound > maxDifferent)
                        return different;
                    //aDis + bDis > cDis means P is not between AB
                    //here it must be contained because it is a continuous line (it will leave the rect eventually otherwise)
                    var xy = new Vec2D(x, y);
                    var pa = (xy - p1).Project(p2 - p1);
                    var z = pa + p1;
                    var aDis = z.Distance(p1);
                    var bDis = z.Distance(p2);
                    // For the projected foot z, aDis+bDis equals the segment length only when z
                    // lies between the endpoints; the 0.0001 absorbs rounding. The expression xy -
                    // p1 - z + p1 reduces to xy - z, the perpendicular offset from the line.
                    if (aDis + bDis > Distance_P1_P2 + 0.0001f || (xy - p1 - z + p1).Length() > rectHalfWidth) { continue; }

                    // Bounds are tested after the shape test, so only cells inside the rectangle
                    // count toward outOfBound.
                    if ((x < 0) || (y < 0)) { outOfBound++; continue; }
                    //> MapWidth and MapHeight
                    if ((x >= this.mapWidth) || y >= this.mapHeight) { outOfBound++; continue; }
                    
                    ++totalChecked;
                    // A cell counts once, even when it is both impassable and across the water
                    // line.
                    if (passabilityMap[x, y] != 0 || (heightMap[x, y] > waterHeight) != midAboveWater) //Count this block
                        ++different;
                }
            }
            return different;
        }

        #region GenerateMap
        #region Map info
        /// <summary>
        /// Bound by SetMap. tileMap and heightMap alias the container arrays; initValues replaces
        /// both arrays and reassigns the container fields, so the aliases stay in step.
        /// </summary>
        Map map;
        AssetContainer assetContainer;
        HeightMapData heightMapData;
        BlendTileData blendTileData;
        WorldInfo worldInfo;
        ObjectsList objectsList;
        GlobalWaterSettings globalWaterSettings;
        StandingWaterAreas standingWaterAreas;
        /// <summary>
        /// Copied from the map by SetMap. GenerateTournamentMap sets it to 1 so the generators
        /// place a single start in the reduced tile.
        /// </summary>
        int playerCount;
        ushort[,] tileMap;
        float[,] heightMap;
        float[,] noiseMap;
        Passability[,] passabilityMap;

        /// <summary>
        /// initValues resets these to the float extremes, and GenerateMap widens them over every
        /// cell before writing them to the camera limits.
        /// </summary>
        float minElevation;
        float maxElevation;
        /// <summary>
        /// Sizes in cells. GenerateTournamentMap shrinks them to one tile and grows them back as it
        /// mirrors.
        /// </summary>
        int mapWidth;
        int mapHeight;

        public GeneratorMapType MapType { set => mapType = value; get => mapType; }
        GeneratorMapType mapType;
        
        

        /// <summary>
        /// Positions in world units. orenodeAngles is kept index-aligned with orenodeLocations
        /// (degrees), because the tournament mirroring reads both by the same index.
        /// </summary>
        List<Vec2D> startingLocations;
        List<Vec2D> orenodeLocations;
        List<Vec2D> oilDerrickLocations;
        List<float> orenodeAngles;
        /// <summary>
        /// areaRamps is indexed by area id and sized maxArea+1 by the ramp builders.
        /// AddStartLocations reads it whenever onMainLand is true.
        /// </summary>
        Areas areas; int[] areaRamps; //the area 'id' and the number of ramps it has
        /// <summary>
        /// Inclusive bounds in cell units, used to reject ore candidates and ramp endpoints that
        /// fall off the map.
        /// </summary>
        Rec2D mapBound;
        #endregion

        #region Object related functions
        /// <summary>
        /// Must be called before GenerateMap. The water assets are looked up by key with as, so an
        /// asset of another type leaves the field null, and initValues then throws on it.
        /// </summary>
        public void SetMap(Map map)
        {
            this.map = map;
            this.assetContainer = map.assetContainer;
            heightMapData = assetContainer.heightMap;
            blendTileData = assetContainer.blendTile;
            objectsList = assetContainer.objectList;
            worldInfo = assetContainer.worldInfo;

            globalWaterSettings = assetContainer.majorAssets["GlobalWaterSettings"] as GlobalWaterSettings;
            standingWaterAreas = assetContainer.majorAssets["StandingWaterAreas"] as StandingWaterAreas;

            mapWidth = map.mapWidth;
            mapHeight = map.mapHeight;
            tileMap = blendTileData.tiles;
            heightMap = heightMapData.elevations;
            passabilityMap = blendTileData.passability;
            mapBound = new Rec2D(0, 0, mapWidth - 1, mapHeight - 1);
            playerCount = map.playerCount;

            worldInfo.MapName = MapConfig.mapName;
        }

        /// <summary>
        /// Records the texture count before the append as the ramp or cliff index, so that index is
        /// the slot this texture takes when appended last.
        /// </summary>
        void AddTexture(string name)
        {
            if (name == rampTexture)
                this.rampTextureIndex = blendTileData.textures.Length;
            if (name == cliffTexture)
                this.cliffTextureIndex = blendTileData.textures.Length;
            assetContainer.blendTile.AddTexture(name);
        }

        /// <summary>
        /// Puts the grid texture at index 0, so the height textures start at index 1. This matches
        /// the slot numbers createHeightMapWithNoise passes to GetTile.
        /// </summary>
        void ResetTexture()
        {
            blendTileData.ClearTexture();
            blendTileData.AddTexture("RA3Grid1");
        }

        #endregion

        /// <summary>
        /// Order matters: DecideHeight picks the textures that initValues registers, and initValues
        /// must create the lists and arrays before any generator runs. Passability is refreshed
        /// after generation so the cliff pass sees the final heights and ramps.
        /// </summary>
        public void GenerateMap()
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            DecideHeight();
            initValues();
            RealGenerateMap();
            assetContainer.postEffectsChunk.setLookupTable("LUSaturateColors_Vol", 0.47f);
            assetContainer.postEffectsChunk.setBloom(0.5f);
            blendTileData.UpdatePassabilityMap();
            for (int y = 0; y < mapHeight; y++)
            {
                for (int x = 0; x < mapWidth; x++)
                {
                    //Fixes heights Min/Max
                    if (heightMap[x, y] > maxElevation)
                    {
                        maxElevation = heightMap[x, y];
                    }
                    if (heightMap[x, y] < minElevation)
                    {
                        minElevation = heightMap[x, y];
                    }

                    // On land types, every cell whose passability is not Normal gets the cliff
                    // texture, which can paint over ramp or height textures.
                    if ((mapType == GeneratorMapType.PureLand || mapType == GeneratorMapType.LandWithWater || mapType == GeneratorMapType.TournamentLand) && passabilityMap[x, y] != Passability.Normal)
                    {
                        tileMap[x, y] = blendTileData.GetTile(x, y, this.cliffTextureIndex);
                    }
                }
            }
            // Blending runs after cliff painting, so cliff edges get blends too.
            if (blendTexture)
            {
                BlendTextures();
            }
            
            // The camera limits use the widened elevation range, which includes ramp and mirrored
            // cells.
            worldInfo.CameraGroundMinHeight = minElevation;
            worldInfo.CameraGroundMaxHeight = maxElevation;
            LogUtil.WriteLine("Map generated in {0}ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// When accurate mode is on, the map type is ignored. Both tournament types go through
        /// GenerateTournamentMap, which dispatches again on mapType. Any type not listed generates
        /// nothing.
        /// </summary>
        void RealGenerateMap()
        {
            if (!MapConfig.enableAccurate)
                switch (mapType)
                {
                    case GeneratorMapType.PureLand:
                    case GeneratorMapType.LandWithWater:
                        GenerateLandMap();
                        break;
                    case GeneratorMapType.Islands:
                        GenerateWaterMap();
                        break;
                    case GeneratorMapType.TournamentLand:
                        GenerateTournamentMap();
                        break;
                    case GeneratorMapType.TournamentWater:
                        GenerateTournamentMap();
                        break;
                    case GeneratorMapType.Test:
                        GenerateTestMap();
                        break;
                }
            else
                GenerateAccurateMap();
        }

        /// <summary>
        /// The height map, tile map and container are passed by ref, so the helper may replace
        /// them. Areas and connectivity are then rebuilt from whatever heights it leaves.
        /// </summary>
        void GenerateAccurateMap()
        {
            RMGlib.Core.Utility.AccurateMap.CreateAccurateHeightMap(ref heightMap, ref tileMap,ref assetContainer);
            this.areas = new Areas(mapWidth, mapHeight, heightMap);
            blendTileData.UpdatePassabilityMap();
            this.areas.UpdateConnectivityMap(passabilityMap);
            RMGlib.Core.Utility.ObjectListFileUtil.addObjectFromFile(assetContainer);
        }

        /// <summary>
        /// Passability is updated twice. CreateRamps needs the Impassable cells of the raw height
        /// map, and the ramps then change heights, so connectivity must use the second update.
        /// circlePoint is replaced by the out value only in the grab-territory mode.
        /// </summary>
        void genLandCellMap()
        {
            CreateHeightMap();
            areas = new Areas(mapWidth, mapHeight, heightMap);
            blendTileData.UpdatePassabilityMap();
            CreateRamps();
            blendTileData.UpdatePassabilityMap();
            areas.UpdateConnectivityMap(passabilityMap);

            Vec2D circlePoint = new Vec2D(mapWidth * 1.0 / 2, mapHeight * 1.0 / 2);
            if (MapConfig.gameMode == GameMode.GrabTerritory)
                AddStartLocationsForGrabTerritory(-1, 6000, true, out circlePoint);
            else
                AddStartLocations(-1, 6000, true);

            if (MapConfig.gameMode != GameMode.OilDerrickOnly)
            {
                if (MapConfig.gameMode != GameMode.GrabTerritory)
                {
                    AddStartOreNodes(true);
                    // Reseeding after the start ore nodes makes the extra ore positions depend
                    // only on the ore seed, not on how many draws the start ores used.
                    NativeRandom.reset(MapConfig.oreLocationSeed);
                    AddObjects(MapConfig.ExtraOreNodeCount, addOreNodeWithArgs, oreNodeLocationJudge);
                }
                else
                    AddStartOreForGrabTerritory(circlePoint);
            }
            // Derricks get their own seed, so their candidate list does not depend on how ore
            // placement went.
            NativeRandom.reset(MapConfig.OilDerrickLocationSeed);
            AddObjects(MapConfig.ExtraOilDerrickCount, addOilDerrickWithArgs, OilDerrickLocationJudge);
        }
        #endregion

        /// <summary>
        /// Must run after DecideHeight and before any generator. The standing water polygon covers
        /// the whole map in world units (10 per cell).
        /// </summary>
        void initValues()
        {
            startingLocations = new List<Vec2D>();
            orenodeLocations = new List<Vec2D>();
            oilDerrickLocations = new List<Vec2D>();
            orenodeAngles = new List<float>();
            minElevation = float.MaxValue;
            maxElevation = float.MinValue;
            startDistanceFromBorder = 30;
            minAreaForRamp = 2000;
            ResetTexture();
            foreach (string texture in heightTextures)
                AddTexture(texture);
            AddTexture(rampTexture);
            AddTexture(cliffTexture);
            globalWaterSettings.Reflection = waterReflection;
            globalWaterSettings.ReflectionPlaneZ = waterHeight;

            standingWaterAreas.AddStandingWaterArea((int)waterHeight, new Vec2D[] { new Vec2D(0,0), new Vec2D(0, 10 * mapHeight), new Vec2D(10 * mapWidth, 10 * mapHeight), new Vec2D(10 * mapWidth, 0) });
            
            // Fresh zeroed arrays are assigned to both the container and the alias fields, so
            // nothing from an earlier run survives.
            heightMap = heightMapData.elevations = new float[mapWidth, mapHeight];
            tileMap = blendTileData.tiles = new ushort[mapWidth, mapHeight];
        }

        /// <summary>
        /// LandWithWater uses the private tables, which have no properties. Test and any other type
        /// get empty tables, so only the grid, ramp and cliff textures are registered.
        /// </summary>
        void DecideHeight()
        {
            if (mapType == GeneratorMapType.Islands || mapType == GeneratorMapType.TournamentWater)
            {
                heightKeys = WaterMapHeightKeys;
                heightSmooth = WaterMapHeightSmooth;
                heightVals = WaterMapHeightVals;
                heightTextures = WaterMapHeightTextures;//textures that are used on these heights
            }
            else if (mapType == GeneratorMapType.PureLand || mapType == GeneratorMapType.TournamentLand)
            {
                heightKeys = LandMapHeightKeys;
                heightSmooth = LandMapHeightSmooth;
                heightVals = LandMapHeightVals;
                heightTextures = LandMapHeightTextures;
            }
            else if (mapType == GeneratorMapType.LandWithWater)
            {
                heightKeys = landWaterMapHeightKeys;
                heightSmooth = landWaterMapHeightSmooth;
                heightVals = landWaterMapHeightVals;
                heightTextures = landWaterMapHeightTextures;
            }
            else
            {
                heightKeys = heightSmooth = heightVals = new float[] { };
                heightTextures = new string[] { };
            }
        }

        /// <summary>
        /// Each interior cell gets at most one blend, chosen by priority. First come corners, where
        /// two orthogonal neighbours share a texture that differs from the cell. Then come single
        /// edges, then diagonals. The one-cell border is skipped because every cell reads all eight
        /// neighbours.
        /// </summary>
        void BlendTextures()
        {
            int blendCount = 0;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            //Go through each block, decide what blend it needs
            for (int y = 1; y < mapHeight - 1; y++)
            {
                for (int x = 1; x < mapWidth - 1; x++)
                {
                    BlendDirection dir = 0;
                    //Get Positional Texture
                    ushort right = blendTileData.GetTexture(x - 1, y);
                    ushort left = blendTileData.GetTexture(x + 1, y);
                    ushort top = blendTileData.GetTexture(x, y + 1);
                    ushort bottom = blendTileData.GetTexture(x, y - 1);
                    ushort current = blendTileData.GetTexture(x, y);
                    ushort topright = blendTileData.GetTexture(x - 1, y + 1);
                    ushort topleft = blendTileData.GetTexture(x + 1, y + 1);
                    ushort bottomright = blendTileData.GetTexture(x - 1, y - 1);
                    ushort bottomleft = blendTileData.GetTexture(x + 1, y - 1);
                    ushort neighbourTexture = current;

                    //Figure out how it should be blended, if at all

                    if (right == top && current != top)
                    {
                        dir = BlendDirection.BottomRight;
                        neighbourTexture = top;
                    }
                    else if (left == top && current != top)
                    {
                        dir = BlendDirection.BottomLeft;
                        neighbourTexture = top;
                    }
                    else if (left == bottom && current != bottom)
                    {
                        dir = BlendDirection.TopLeft;
                        neighbourTexture = bottom;
                    }
                    else if (right == bottom && current != bottom)
                    {
                        dir = BlendDirection.TopRight;
                        neighbourTexture = bottom;
                    }
                    else if (right != current)
                    {
                        dir = BlendDirection.Right;
                        neighbourTexture = right;
                    }
                    else if (left != current)
                    {
                        dir = BlendDirection.Left;
                        neighbourTexture = left;
                    }
                    else if (top != current)
                    {
                        dir = BlendDirection.Bottom;
                        neighbourTexture = top;
                    }
                    else if (bottom != current)
                    {
                        dir = BlendDirection.Top;
                        neighbourTexture = bottom;
                    }
                    else if (topright != current)
                    {
                        dir = BlendDirection.ExceptTopLeft;
                        neighbourTexture = topright;
                    }
                    else if (topleft != current)
                    {
                        dir = BlendDirection.ExceptTopRight;
                        neighbourTexture = topleft;
                    }
                    else if (bottomleft != current)
                    {
                        dir = BlendDirection.ExceptBottomRight;
                        neighbourTexture = bottomleft;
                    }
                    else if (bottomright != current)
                    {
                        dir = BlendDirection.ExceptBottomLeft;
                        neighbourTexture = bottomright;
                    }
                    else
                        continue;
                    //Cannot blend with higher tile type
                    if (current > neighbourTexture)
                        continue;
                    blendCount++;
                    blendTileData.AddBlend(x, y, neighbourTexture, dir);
                }
            }
            LogUtil.WriteLine("{0} Tiles blended using {1} blends in {2}ms", blendCount, blendTileData.blendInfo.Length, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// The cell algorithm writes into heightMap and tileMap through the references it is given,
        /// and reads the first three height values. Any other algorithm value leaves the zeroed
        /// arrays from initValues untouched.
        /// </summary>
        void CreateHeightMap()
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            if (MapConfig.terrainAlgorithm == TerrainAlgorithm.Cell)
            { 
                CellMap map = new CellMap { 
                    MapWidth = mapWidth, 
                    MapHeight = mapHeight, 
                    HeightVals = heightVals, 
                    level0 = heightVals[0],
                    level1 = heightVals[1],
                    level2 = heightVals[2],
                    mBlendTileData = blendTileData
                };
                map.setHeightMap(ref heightMap);
                map.setTileMap(ref tileMap);
                map.generate();
            }
            else if (MapConfig.terrainAlgorithm == TerrainAlgorithm.Noise)
            {
                createHeightMapWithNoise();
            }
            LogUtil.WriteLine("Height map generated in {0}ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Water map types use the water detail level; all other types use the land level. A cell
        /// whose noise is not below the last key matches no slice and keeps its initial value.
        /// </summary>
        void createHeightMapWithNoise()
        {
            noiseMap = PerlineNoise.NoiseMap(mapWidth, mapHeight, mapType is GeneratorMapType.Islands or GeneratorMapType.TournamentWater ? waterMapDetailLevel : landMapDetailLevel);
            for (int y = 0; y < mapHeight; y++)
            {
                for (int x = 0; x < mapWidth; x++)
                {
                    for (int i = 1; i < heightKeys.Length; i++)
                    {
                        //This key determines the height, interpolate values better if calculations are to be done
                        if (noiseMap[x, y] < heightKeys[i])
                        {
                            var cellHeight = heightVals[i - 1];
                            // The slice is interpolated only when its smoothing value is at least
                            // 0.1; otherwise the whole slice is flat at vals[i-1].
                            if (heightSmooth[i - 1] >= 0.1f)
                            {
                                double heightInterpolation = (noiseMap[x, y] - heightKeys[i - 1]) / (heightKeys[i] - heightKeys[i - 1]);
                                // The ease is symmetric around the middle of the slice. Exponents
                                // above 1 flatten both ends and steepen the middle, and an
                                // exponent of 1 gives a straight blend.
                                if (heightInterpolation < 0.5)
                                    heightInterpolation = System.Math.Pow(heightInterpolation, heightSmooth[i - 1]);
                                else
                                    heightInterpolation = 1 - System.Math.Pow(1 - heightInterpolation, heightSmooth[i - 1]);

                                cellHeight = heightVals[i - 1] + (float)heightInterpolation * (heightVals[i] - heightVals[i - 1]);
                            }
                            heightMap[x, y] = cellHeight;
                            tileMap[x, y] = blendTileData.GetTile(x, y, i);
                            break;
                        }
                    }
                }
            }
        }

        /**
        * @return the starting location (it is a circle)
        */
        void AddStartLocationsForGrabTerritory(float minHeight, int startAreaSize, bool onMainLand, out Vec2D circlePoint)
        {
            // Finds one centre for a ring of starts. Candidates are at most 1000 distinct cells,
            // each at least 100 cells from every edge. The first one whose 81x80-cell window lies
            // fully in the map and in its own area is taken. Otherwise the candidate with the
            // fewest such cells is used.
            blendTileData.UpdatePassabilityMap(); //Need to check for cliffs
            float minDistance = (float)System.Math.Sqrt((mapWidth * mapHeight * 100) / playerCount) * this.SeparationMultiplier;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            NativeRandom.reset(MapConfig.startLocationSeed);

            // The border of 1000 world units is 100 cells, which matches the 200 cells subtracted
            // from each dimension when capping the count.
            Vec2D[] rLocations = RandomLocations(mapWidth, mapHeight, startAreaSize, 1000, Math.Min(1000, (mapWidth - 200) * (mapHeight - 200)));
            int rCounter = 0;
            bool pass;
            Vec2D location;


            
            bool findLocations = false;

            int roughBestTotalDiffArea = int.MaxValue;
            Vec2D roughBest = rLocations[0];
            do
            {
                pass = true;

                location = rLocations[rCounter++];

                int cellX = (int)(location.x / 10);
                int cellY = (int)(location.y / 10);
                int area = areas.areas[(int)(location.x / 10), (int)(location.y / 10)];

                // With onMainLand, the candidate's area must already have at least one ramp from
                // the ramp builders.
                if (onMainLand && areaRamps[areas[cellX, cellY]] < 1)
                    continue;
                foreach (Vec2D l in startingLocations)
                    if (location.Distance(l) < minDistance)
                        pass = false;
                if (!pass || areas.areaSizes[area] < startAreaSize)
                    continue;

                int halfSize = 40;
                // The half size of 40 cells matches the ring radius below, so the window spans the
                // whole ring of starts.
                int totalDiffArea = countTotalDiffArea(cellX, halfSize, cellY);
                if (totalDiffArea <= 0)
                {
                    if (pass)
                    {
                        findLocations = true;
                        break;
                    }
                }
                else
                {
                    if (totalDiffArea < roughBestTotalDiffArea)
                    {
                        roughBestTotalDiffArea = totalDiffArea;
                        roughBest = location;
                    }
                }
            }
            while (rCounter < rLocations.Length - (playerCount + 1));

            if (!findLocations)
            {
                location = roughBest;
            }

            // place player starts on a circle around the location
            for (int i = 0; i < playerCount; ++i)
            {
                double x = location.x + 40 * 10 * System.Math.Cos(System.Math.PI * 2 * i / playerCount);
                double y = location.y + 40 * 10 * System.Math.Sin(System.Math.PI * 2 * i / playerCount);
                objectsList.AddPlayerStart(new Vec3D(x, y), i + 1, false);
                startingLocations.Add(new Vec2D(x, y));
            }
            // Returned in world units. AddStartOreForGrabTerritory places the central ore around
            // it.
            circlePoint = location;
            sw.Stop();
            LogUtil.WriteLine("AddStartLocationsForGrabTerritory complete in {0}ms", sw.ElapsedMilliseconds);
        }

        /*
        * Counts the cells around (x, y) that lie outside the map or belong to another area than (x, y)
        */
        private int countTotalDiffArea(int x, int halfSize, int y)
        {
            // Scans xx from x-halfSize to x+halfSize inclusive and yy from y-halfSize up to
            // y+halfSize exclusive, so at most (2h+1)*2h cells; h=6 gives 156. A cell counts when
            // it is off the map or in a different area from the centre. If the centre itself is
            // off the map, every cell counts.
            int different = 0;

            for (int xx = x - halfSize; xx <= x + halfSize; xx++)
            {
                for (int yy = y - halfSize; yy < y + halfSize; yy++)
                {
                    if (!(x >= 0 && x < mapWidth && y >= 0 && y < mapHeight
                        && xx >= 0 && xx < mapWidth && yy >= 0 && yy < mapHeight))
                    {
                        different++;
                        continue;
                    }
                    if (areas.areas[xx, yy] != areas.areas[x, y])
                        different++;
                }
            }
            return different;
        }

        void AddStartLocations(float minHeight, int startAreaSize, bool onMainLand)
        {
            // Outside 1 to 6 players, no start is placed and startingLocations stays empty, which
            // AddStartOreNodes checks for.
            if (playerCount < 1 || playerCount > 6)
            {
                LogUtil.WriteLine("Invlid player count: " + playerCount);
                return;
            }

            // calculate passability map
            blendTileData.UpdatePassabilityMap(); //Need to check for cliffs

            // The integer product is divided by playerCount before the square root. Example:
            // 200x200 cells with 2 players gives sqrt(2,000,000) ≈ 1414, times 0.9 ≈ 1273 world
            // units, about 127 cells.
            float minDistance = (float)System.Math.Sqrt((mapWidth * mapHeight * 100) / playerCount) * this.SeparationMultiplier;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            NativeRandom.reset(MapConfig.startLocationSeed);

            // The border is 8 cells. The count is capped at half the map and at the cells inside
            // the border, so RandomLocations can always find that many distinct cells.
            Vec2D[] rLocations = RandomLocations(mapWidth, mapHeight, startAreaSize, 80, Math.Min(mapWidth * mapHeight / 2, (mapWidth - 16) * (mapHeight - 16)));
            int rCounter = 0;
            // All players share one candidate list through rCounter, so later players continue
            // where earlier ones stopped.
            for (int i = 1; i <= playerCount; i++)
            {
                bool pass;
                Vec2D location;
                do
                {
                    pass = true;

                    location = rLocations[rCounter++];

                    int cellX = (int)(location.x / 10);
                    int cellY = (int)(location.y / 10);
                    int area = areas.areas[(int)(location.x / 10), (int)(location.y / 10)];

                    // Requires areaRamps from a ramp builder whenever onMainLand is true.
                    if (onMainLand && areaRamps[areas[cellX, cellY]] < 1)
                        continue;
                    foreach (Vec2D l in startingLocations)
                        if (location.Distance(l) < minDistance)
                            pass = false;
                    if (!pass || areas.areaSizes[area] < startAreaSize || heightMap[cellX, cellY] < minHeight)
                        continue;
                    
                    // Builds a 60-cell diagonal segment centred on the candidate cell. With half
                    // width 30 and a cap of 200, up to 200 cells of another area and up to 200
                    // cells off the map are tolerated.
                    Vec2D p1 = new Vec2D(30, 0).Rotate(Math.PI / 4) + location / 10;
                    Vec2D p2 = new Vec2D(-30, 0).Rotate(Math.PI / 4) + location / 10;

                    int outOfBound, totalArea;
                    int differentCount = areas.CountDifferentArea(p1, p2, 30, area, out outOfBound, out totalArea, 200);
                    if (differentCount <= 200 && outOfBound <= 200)
                    {
                        // Rejects a fit found in the last candidates reserved for the remaining
                        // players. Example: with 1000 candidates, player 1 of 2 stops at index
                        // 998.
                        if (rCounter >= rLocations.Length - (playerCount - i + 1))
                            pass = false;

                        if (pass)
                            break;
                    }
                }
                while (rCounter < rLocations.Length - (playerCount - i + 1));

                // On exhaustion, the last candidate tried is still placed, after the warning.
                if (!pass)
                    LogUtil.WriteLine("!!! Ran out of locations for starting location {0}, bad location assigned !!!", i);

                objectsList.AddPlayerStart((Vec3D)location, i, false);
                startingLocations.Add(location);
            }

            sw.Stop();
        }

        /**
        * Add count of specified objects
        */
        void AddObjects(int count, Action<Vec2D, double> addAction, Func<Vec2D, bool> loacationJudge)
        {
            // Draws a full candidate list (width*height/4 distinct cells, no border) from the
            // current NativeRandom state, so callers reseed first. A candidate must pass the
            // judge, then a footprint test: a segment from 8 cells behind to 26 cells ahead along
            // a random diagonal facing, half width 8, fully on the map and in one area. Stops when
            // count objects are placed or the candidates run out.
            int placedObjcts = 0;
            Vec2D[] locations = RandomLocations(mapWidth, mapHeight, -1, 0, 0);
            int rCounter = 0;
            while (count > 0 && rCounter < locations.Length)
            {
                bool pass = true;
                Vec2D point = locations[rCounter++];
                pass = loacationJudge(point);
                if (pass)
                {
                    // Example: nextInt(4) = 2 gives 2*pi/2 + pi/4 = 5pi/4, i.e. 225 degrees.
                    // Facings are always one of the four diagonals.
                    double direction = NativeRandom.nextInt(4) * Math.PI / 2 + Math.PI / 4;
                    int cellX = (int)point.x / 10;
                    int cellY = (int)point.y / 10;
                    int area = areas[cellX, cellY];
                    Vec2D p1 = new Vec2D(+26, 0).Rotate(direction) + point / 10;
                    Vec2D p2 = new Vec2D(-8, 0).Rotate(direction) + point / 10;
                    float halfWidth = 8;

                    // A cap of 0 with the test below means any off-map or other-area cell in the
                    // footprint rejects the candidate.
                    int differentCount = areas.CountDifferentArea(p1, p2, halfWidth, area, out int outOfBound, out int totalArea, 0);

                    if (differentCount > 0 || outOfBound > 0)
                        pass = false;

                    if (pass)
                    {
                        count--;
                        placedObjcts++;
                        // The add action receives the facing in radians; both add methods convert
                        // it to degrees.
                        addAction(point, direction);
                    }
                }
            }
            LogUtil.WriteLine("Placed {0} object", placedObjcts);
        }

        /// <summary>
        /// Places two ore nodes per player, 400 to 500 units from the start at a random bearing. A
        /// spot must lie on the map, share the start's area when sameArea is set, and keep 200
        /// units from the player's other node. Two 13x12-cell windows must also lie in one area.
        /// After 20 window failures the spot with the cleanest own window is used. After 10000
        /// tries for the player, the current spot is used with a warning.
        /// </summary>
        void AddStartOreNodes(bool sameArea)
        {
            if (startingLocations.Count == 0)
            {
                return;
            }
            // The ore seed is reset here, so start ore positions depend only on that seed and the
            // starts.
            NativeRandom.reset(MapConfig.oreLocationSeed);
            var maxRetries = 20;
            for (int p = 0; p < playerCount; p++)
            {
                Vec2D start = startingLocations[p];
                List<Vec2D> oreAdded = new List<Vec2D>();
                // totalTries is counted per player across both nodes, while retries and the best
                // spot restart for each node.
                int totalTries = 0;
                for (int i = 0; i < 2; i++)
                {
                    int startArea = areas.areas[(int)(start.x / 10), (int)(start.y / 10)];
                    Vec2D point;
                    float oreAngle = 45;
                    int retries = 0;
                    int different = int.MaxValue;
                    Vec2D bestPoint = new Vec2D(0, 0);
                    while (true)
                    {
                        totalTries++;
                        bool pass = true;
                        float distance = NativeRandom.nextIntRange(400, 500); //DISTANCE BETWEEN START POINT
                        float direction = (float)(Math.PI * 2 * NativeRandom.nextDouble());
                        point = new Vec2D(Math.Cos(direction) * distance + start.x, Math.Sin(direction) * distance + start.y);
                        int cellX = (int)(point.x / 10);
                        int cellY = (int)(point.y / 10);
                        // Off-map draws are retried before the 10000-try limit is checked, so the
                        // limit applies only to in-bound draws.
                        if (!mapBound.ContainsPoint(cellX, cellY))
                            continue;
                        else
                            if (totalTries > 10000)
                        {
                            LogUtil.WriteLine("!!! too many iterations to place orenode, assigning bad location !!!");
                            break;
                        }
                        //make sure ore fits in the same passability area as player start
                        if (areas.areas[cellX, cellY] != startArea && sameArea)
                            continue;
                        double directionToStartInDeg = Math.Atan2(start.y - point.y, start.x - point.x) * 180 / Math.PI;
                        if (directionToStartInDeg < 0)
                        {
                            directionToStartInDeg += 360;
                        }
                            
                        //gives 45, 135, 225, or 315
                        oreAngle = (int)((directionToStartInDeg - 45) / 90 + 0.5) * 90 + 45;
                        
                        //check to make sure not too close to any OreNode
                        foreach (Vec2D cell in oreAdded)
                        {
                            if (cell.Distance(point) < 200)
                            {
                                pass = false;
                                break;
                            }
                        }
                        //don't overlap with any objectsList and in same area
                        int differentBy = countTotalDiffArea(cellX, 6, cellY);
                        // The second window sits 6 cells from the node along its facing, so the
                        // space in front of it must also be clear.
                        int separatedBy = countTotalDiffArea((int)(cellX + 6.0 * Math.Cos(oreAngle * Math.PI / 180)), 6, (int)(cellY + 6.0 * Math.Sin(oreAngle * Math.PI / 180)));
                        if (differentBy == 0 && separatedBy == 0)
                        {
                            if (pass)
                                break;
                        }
                        else
                        {
                            // bestPoint only changes on window failures, and it keeps the spot
                            // whose own window had the fewest differing cells.
                            if (retries >= maxRetries)
                            {
                                point = bestPoint;
                                break;
                            }
                            else
                            {
                                ++retries;
                                if (differentBy < different)
                                {
                                    different = differentBy;
                                    bestPoint = point;
                                }
                            }
                        }
                    }
                    oreAdded.Add(point);
                    objectsList.AddObject("OreNode", (Vec3D)point, oreAngle);
                    orenodeLocations.Add(point);
                    orenodeAngles.Add(oreAngle);
                }
            }
        }

        /// <summary>
        /// Heights along the segment blend linearly from the endpoint heights, weighted by the
        /// projected distance to each end. Example: ends at 300 and 400, 16 apart; a cell 4 from v1
        /// gets 300*12/16 + 400*4/16 = 325. Endpoint heights are read before the loop, so rewriting
        /// cells cannot change them. Both ends must be inside the map.
        /// </summary>
        void Ramp(Vec2D v1, Vec2D v2, float rampWidth)
        {
            float heightStart = heightMap[(int)v1.x, (int)v1.y];
            float heightEnd = heightMap[(int)v2.x, (int)v2.y];
            float distanceOfStartEnd = v1.Distance(v2);

            for (int y = (int)(Math.Min(v1.y, v2.y) - rampWidth); y <= (int)(Math.Max(v1.y, v2.y) + rampWidth); y++)
            {
                for (int x = (int)(Math.Min(v1.x, v2.x) - rampWidth); x <= (int)(Math.Max(v1.x, v2.x) + rampWidth); x++)
                {
                    if (x < 0 || y < 0 || x >= mapWidth || y >= mapHeight)
                        continue;
                    //aDis + bDis > cDis means P is not between AB
                    //This block is sort of a 'wire' between the two points
                    Vec2D xy = new Vec2D(x, y);
                    Vec2D pa = (xy - v1).Project(v2 - v1);
                    Vec2D z = pa + v1;
                    float aDis = z.Distance(v1);
                    float bDis = z.Distance(v2);
                    if (aDis + bDis > distanceOfStartEnd + 0.0001f || (xy - v1 - z + v1).Length() > rampWidth)
                    {
                        continue;
                    }

                    heightMap[x, y] = (heightStart * bDis / distanceOfStartEnd) + (heightEnd * aDis / distanceOfStartEnd);
                    // All ramp cells move into the area id maxArea, which is why areaRamps is
                    // sized maxArea+1.
                    areas.ChangeArea(x, y, areas.maxArea);
                    tileMap[x, y] = blendTileData.GetTile(x, y, this.rampTextureIndex);
                }
            }
        }

        /// <summary>
        /// True cells become black pixels, with rows flipped so y=0 is the image's bottom row. The
        /// file is written as name plus .png, relative to the working directory.
        /// </summary>
        void SaveMapBool(bool[,] array, string name)
        {
            int width = array.GetLength(0);
            int height = array.GetLength(1);
            Bitmap bmp = new Bitmap(width, height);
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    if (array[j, i])
                        bmp.SetPixel(j, height - 1 - i, Color.Black);
                }
            }
            bmp.Save(name + ".png", ImageFormat.Png);
            LogUtil.WriteLine("*\t saved bool array: {0}.png", name);
        }

        /// <summary>
        /// Signature for actions run by Foreach on each cell, with extra float arguments.
        /// </summary>
        delegate void ArrayAction(ref float[,] array, int x, int y, params float[] args);

        /// <summary>
        /// Flags for the mirroring passes GenerateTournamentMap applies. The Second flags split a
        /// side into thirds instead of halves.
        /// </summary>
        [Flags]
        enum TileMode
        {
            MirrorHorizontal = 1, MirrorVertical = 2, MirrorHorizontalSecond = 4, MirrorVerticalSecond = 8
        }

        /// <summary>
        /// Visits every cell, with x in the inner loop, passing the array by ref so the action can
        /// replace it.
        /// </summary>
        private void Foreach(ref float[,] array, ArrayAction action, params float[] args)
        {
            for (int y = 0; y < array.GetLength(1); y++)
            {
                for (int x = 0; x < array.GetLength(0); x++)
                {
                    action(ref array, x, y, args);
                }
            }
        }

        /**
        * Here (width, height) precise to tick, 10 is 1 meter distance
        */
        Vec2D[] RandomLocations(int width, int height, int startAreaSize, int borderSize = 0, int count = 0)
        {
            // Returns count distinct cells drawn uniformly from [border, size-border), scaled to
            // world units. borderSize is in world units, hence the division by 10. A count of 0
            // means width*height/4; for 100x100 that is 2500 cells. The list depends only on
            // NativeRandom's state, so reseeding first reproduces it. count must not exceed the
            // cells in the window, or the draw loop cannot finish.
            bool[,] cUsed = new bool[width, height];
            int pTotal = count == 0 ? width * height / 4 : count;
            Vec2D[] rList = new Vec2D[pTotal];
            borderSize /= 10;
            for (int i = 0; i < rList.Length; i++)
            {
                int randomX, randomY;
                do
                {
                    randomX = NativeRandom.nextIntRange(borderSize, width - borderSize); // [range, range)
                    randomY = NativeRandom.nextIntRange(borderSize, height - borderSize); // [range, range)
                } while (cUsed[randomX, randomY]);
                cUsed[randomX, randomY] = true;

                rList[i] = new Vec2D(randomX * 10, randomY * 10);
            }
            return rList;
        }

        /**
        * Here (width, height) precise to 1 meter distance
        */
        Vec2D[] RandomRampLocations(int width, int height, int startAreaSize, int count = 0)
        {
            // Like RandomLocations without a border, except that Impassable cells are also
            // redrawn. The count must not exceed the passable cells.
            bool[,] cUsed = new bool[width, height];
            int pTotal = count == 0 ? width * height / 4 : count;
            Vec2D[] rList = new Vec2D[pTotal];
            for (int i = 0; i < rList.Length; i++)
            {
                int randomX, randomY; bool error;
                do
                {
                    randomX = NativeRandom.nextIntRange(0, width);
                    randomY = NativeRandom.nextIntRange(0, height);
                    error = cUsed[randomX, randomY] || blendTileData.passability[randomX, randomY] == Passability.Impassable;
                } while (error);
                cUsed[randomX, randomY] = true;
                rList[i] = new Vec2D(randomX * 10, randomY * 10);
            }
            return rList;
        }

        /// <summary>
        /// Builds a flat map at height 200 with texture 0, raises cell (0,0) to 201 and a 3x3 block
        /// at cells 8 to 10 to 220. GenerateMap's scan later widens the maximum to 220.
        /// </summary>
        void GenerateTestMap()
        {
            noiseMap = PerlineNoise.NoiseMap(mapWidth, mapHeight, landMapDetailLevel);
            for (int y = 0; y < mapHeight; y++)
                for (int x = 0; x < mapWidth; x++)
                {
                    minElevation = heightMap[x, y] = 200;
                    tileMap[x, y] = blendTileData.GetTile(x, y, 0);
                }

            maxElevation = heightMap[0, 0] = 201;
            //Forward slope
            for (int i = 8; i < 11; i++)
            {
                heightMap[i, 8] = heightMap[i, 9] = heightMap[i, 10] = 220;
            }
            LogUtil.WriteLine("Tiles blended using {0} blends", blendTileData.blendInfo.Length);
        }

        /// <summary>
        /// Any other terrain algorithm value generates nothing.
        /// </summary>
        void GenerateLandMap()
        {
            switch (MapConfig.terrainAlgorithm)
            {
                case TerrainAlgorithm.Cell:
                    {
                        genLandCellMap();
                        break;
                    }
                case TerrainAlgorithm.Noise:
                    {
                        genLandNoiseMap();
                        break;
                    }
                default:
                    {
                        break;
                    }

            }
        }

        /// <summary>
        /// Unlike the cell path, ramps are built straight from the area edges without a prior
        /// passability update. Passability is then computed once, with the ramps already in place.
        /// </summary>
        void genLandNoiseMap()
        {
            this.CreateHeightMap();
            areas = new Areas(mapWidth, mapHeight, heightMap);
            this.CreateRampsForNoise();
            blendTileData.UpdatePassabilityMap();
            areas.UpdateConnectivityMap(passabilityMap);

            Vec2D circlePoint = new Vec2D(mapWidth * 1.0 / 2, mapHeight * 1.0 / 2);
            if (MapConfig.gameMode == GameMode.GrabTerritory)
                AddStartLocationsForGrabTerritory(-1, 6000, true, out circlePoint);
            else
                AddStartLocations(-1, 6000, true);

            if (MapConfig.gameMode != GameMode.OilDerrickOnly)
            {
                if (MapConfig.gameMode != GameMode.GrabTerritory)
                {
                    AddStartOreNodes(true);
                    NativeRandom.reset(MapConfig.oreLocationSeed);
                    AddObjects(MapConfig.ExtraOreNodeCount, addOreNodeWithArgs, oreNodeLocationJudge);
                }
                else
                {
                    AddStartOreForGrabTerritory(circlePoint);
                }
            }
            NativeRandom.reset(MapConfig.OilDerrickLocationSeed);
            AddObjects(MapConfig.ExtraOilDerrickCount, addOilDerrickWithArgs, OilDerrickLocationJudge);
        }

        /// <summary>
        /// Four nodes sit 60 units from the centre on the diagonals, facing outward at 45, 135, 225
        /// and 315 degrees; the first is at about (42.4, 42.4) from it. They are not added to
        /// orenodeLocations.
        /// </summary>
        private void AddStartOreForGrabTerritory(Vec2D circlePoint)
        {
            Vec2D centerPoint = circlePoint;
            Vec2D v = new Vec2D(60, 0);
            objectsList.AddOreNode((Vec3D)(centerPoint + v.Rotate(Math.PI * 1 / 4)), 45);
            objectsList.AddOreNode((Vec3D)(centerPoint + v.Rotate(Math.PI * 3 / 4)), 135);
            objectsList.AddOreNode((Vec3D)(centerPoint + v.Rotate(Math.PI * 5 / 4)), 225);
            objectsList.AddOreNode((Vec3D)(centerPoint + v.Rotate(Math.PI * 7 / 4)), 315);
        }

        /// <summary>
        /// Distances are in world units: 1000 is 100 cells from any ore node or start.
        /// </summary>
        private bool oreNodeLocationJudge(Vec2D v)
        {
            foreach (Vec2D ore in orenodeLocations)
            {
                if (ore.Distance(v) < 1000) { return false; }
            }

            foreach (Vec2D startLoc in startingLocations)
            {
                if (startLoc.Distance(v) < 1000) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Derricks keep 70 cells from ore nodes and from each other, and 100 cells from starts.
        /// </summary>
        private bool OilDerrickLocationJudge(Vec2D v)
        {
            foreach (Vec2D ore in orenodeLocations)
            {
                if (ore.Distance(v) < 700) { return false; }
            }

            foreach (Vec2D startLoc in startingLocations)
            {
                if (startLoc.Distance(v) < 1000) { return false; }
            }

            foreach (Vec2D derilLoc in oilDerrickLocations)
            {
                if (derilLoc.Distance(v) < 700) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Converts the radian facing to degrees; 3pi/4 gives 135. The location is recorded so
        /// later derrick candidates keep their distance.
        /// </summary>
        void addOilDerrickWithArgs(Vec2D v, double angle)
        {
            objectsList.AddObject("OilDerrick", (Vec3D)v, (float)(angle * 180 / Math.PI));
            oilDerrickLocations.Add(v);
        }

        /// <summary>
        /// Keeps orenodeAngles index-aligned with orenodeLocations for the tournament mirroring.
        /// </summary>
        void addOreNodeWithArgs(Vec2D v, double angle)
        {
            objectsList.AddOreNode((Vec3D)v, (float)(angle * 180 / Math.PI));
            orenodeLocations.Add(v);
            orenodeAngles.Add((float)(angle * 180 / Math.PI));
        }

        /// <summary>
        /// Tries to bridge each impassable cell with a 16-cell ramp along x or y. The cell must sit
        /// on a 15-cell impassable line across the ramp direction, and the ends must lie in two
        /// different areas. Each area may hold a limited number of ramps, and ramp centres stay 80
        /// cells apart. The x and y lists are shuffled separately.
        /// </summary>
        void CreateRamps()
        {
            //Want to try and weigh it so they have uniform amounts of ramps
            this.areaRamps = new int[areas.maxArea + 1];
            var impassableX = new List<int>();
            var impassableY = new List<int>();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    if (blendTileData.passability[x, y] == Passability.Impassable)
                    {
                        impassableX.Add(x);
                        impassableY.Add(y);
                    }
            // Both shuffles start from the same seed on lists of equal length. If Shuffle draws
            // from NativeRandom, the two get the same permutation and the x/y pairs stay matched.
            NativeRandom.reset(MapConfig.rampLocationSeed);
            ListUtil.Shuffle(impassableX);
            NativeRandom.reset(MapConfig.rampLocationSeed);
            ListUtil.Shuffle(impassableY);

            int i = 0;
            List<Vec2D> rampLocations = new List<Vec2D>();
            while (i < impassableX.Count)
            {
                int x = impassableX[i];
                int y = impassableY[i++];

                Vec2D xy = new Vec2D(x, y);
                //Loop through each direction, direction of ramp is where there is none of it
                foreach (double direction in rampDir)
                {
                    //Direction of ramp
                    Vec2D rampDirection = new Vec2D(8, 0).Rotate(direction);
                    // The ends lie about 8 cells either side of the centre along the chosen axis,
                    // and both must be inside the map.
                    Vec2D end1 = xy + rampDirection;
                    Vec2D end2 = xy - rampDirection;
                    if (end1.x < 0 || end1.x >= mapWidth || end1.y < 0 || end1.y >= mapHeight ||
                        end2.x < 0 || end2.x >= mapWidth || end2.y < 0 || end2.y >= mapHeight)
                        continue;

                    bool allImpassable = true;
                    //Find the corners of the rectangle
                    Vec2D toSide = new Vec2D(7, 0).Rotate(direction + Math.PI / 2);
                    Vec2D side1 = xy + toSide;
                    Vec2D side2 = xy - toSide;
                    if (side1.x < 0 || side1.x >= mapWidth || side1.y < 0 || side1.y >= mapHeight ||
                        side2.x < 0 || side2.x >= mapWidth || side2.y < 0 || side2.y >= mapHeight)
                        continue;

                    // For axis-aligned directions the cross segment's bounding box is a single row
                    // or column of 15 cells, and every cell in it must be impassable.
                    for (int xx = (int)Math.Min(side1.x, side2.x); xx <= (int)Math.Max(side1.x, side2.x); xx++)
                    {
                        for (int yy = (int)Math.Min(side1.y, side2.y); yy <= (int)Math.Max(side1.y, side2.y); yy++)
                        {
                            if (blendTileData.passability[xx, yy] != Passability.Impassable)
                            {
                                allImpassable = false;
                                break;
                            }
                        }
                        if (!allImpassable)
                            break;
                    }
                    if (!allImpassable)
                        continue;


                    //Cannot be ramp whose both ends are in single one island
                    int area1 = areas[(int)end1.x, (int)end1.y];
                    int area2 = areas[(int)end2.x, (int)end2.y];
                    // Ramps are rejected once an area's count exceeds size/800. Example: an area
                    // of 4000 cells allows counts up to 5, so it can receive 6 ramps. An area
                    // under 800 cells can still receive one.
                    if (area1 == area2 || areaRamps[area1] > areas.areaSizes[area1] / 800 /*this is area(in blocks number) per ramp, just fine tune this value*/ 
                       || areaRamps[area2] > areas.areaSizes[area2] / 800)
                        continue;
                    bool validEnd = true;
                    foreach (Vec2D rampCentre in rampLocations)
                    {
                        if (rampCentre.Distance(xy) < 80)
                        {
                            validEnd = false;
                            break;
                        }
                    }
                    if (validEnd)
                    {
                        // Ramp reads the end heights from heightMap, so the ramp slopes between
                        // the two terrace levels.
                        Ramp(end1, end2, 8);
                        rampLocations.Add(xy);
                        areaRamps[area1]++;
                        areaRamps[area2]++;
                    }
                }
            }
            LogUtil.WriteLine("Ramps added in {0}ms", sw.ElapsedMilliseconds);
        }

        /**
        * @return true is ramp for land water map is valid(land water map just need ramp surface height to be big enough)
        */
        private bool DealWithLandWaterRamp(Vec2D rampP1, Vec2D rampP2)
        {
            // True only when both endpoints are at least the second height level, the first level
            // above the lowest slice.
            if (heightMap[(int)rampP1.x, (int)rampP1.y] < heightVals[1] || heightMap[(int)rampP2.x, (int)rampP2.y] < heightVals[1])
                return false;
            return true;
        }

        /// <summary>
        /// Chooses the mirroring for the player count and the size of the tile to generate.
        /// Example: 2 players on 300x200 mirror horizontally with a tile width of (301)/2 = 150.
        /// With 6 players on 200x300, the height is first halved to 150, then the Second check
        /// overrides it to (302)/3 = 100. Any other player count mirrors nothing.
        /// </summary>
        TileMode GetTileMode(int players, int width, int height, out int newWidth, out int newHeight)
        {
            newWidth = width;
            newHeight = height;
            TileMode tileMode = 0;
            switch (players)
            {
                case 2:
                    tileMode = width > height ? TileMode.MirrorHorizontal : TileMode.MirrorVertical;
                    break;
                case 4:
                    tileMode = TileMode.MirrorHorizontal | TileMode.MirrorVertical;
                    break;
                case 6:
                    tileMode = width <= height ? TileMode.MirrorHorizontal | TileMode.MirrorVertical | TileMode.MirrorVerticalSecond : TileMode.MirrorHorizontal | TileMode.MirrorVertical | TileMode.MirrorHorizontalSecond;
                    break;
            }

            if ((tileMode & TileMode.MirrorHorizontal) == TileMode.MirrorHorizontal)
                newWidth = (width + 1) / 2;
            if ((tileMode & TileMode.MirrorHorizontalSecond) == TileMode.MirrorHorizontalSecond)
                newWidth = (width + 2) / 3;
            if ((tileMode & TileMode.MirrorVertical) == TileMode.MirrorVertical)
                newHeight = (height + 1) / 2;
            if ((tileMode & TileMode.MirrorVerticalSecond) == TileMode.MirrorVerticalSecond)
                newHeight = (height + 2) / 3;

            return tileMode;
        }

        /**
        * For up to 6 player map, orniginalPlayerCount value is resolved again
        */
        void GenerateTournamentMap()
        {
            // Rounds the player count down to an even number, then generates a single tile with
            // one start, mirrors terrain, starts and ore over the full size, and restores the full
            // size afterwards. blendTileData's dimensions are set to the tile size during
            // generation. The tile-wide overrides for ramp area and border distance apply only to
            // this run.
            int tournamentPlayers = playerCount / 2 * 2;
            map.playerCount = tournamentPlayers;
            playerCount = 1;
            int width = mapWidth, height = mapHeight;
            TileMode tileMode = GetTileMode(tournamentPlayers, mapWidth, mapHeight, out mapWidth, out mapHeight);
            blendTileData.mapHeight = mapHeight;
            blendTileData.mapWidth = mapWidth;
            minAreaForRamp = 1000;
            startDistanceFromBorder = Math.Min(mapHeight, mapWidth) / 3;
            mapBound = new Rec2D(0, 0, mapWidth - 1, mapHeight - 1);
            if (mapType == GeneratorMapType.TournamentLand)
                GenerateLandMap();
            else if (mapType == GeneratorMapType.TournamentWater)
                GenerateWaterMap();
            else
                throw new Exception("don't know how to generate map type: " + mapType.ToString());

            //mirror map based on tileMode
            if ((tileMode & TileMode.MirrorHorizontal) == TileMode.MirrorHorizontal)
            {
                //generate terrain
                for (int y = 0; y < mapHeight; y++)
                {
                    for (int x = mapWidth - 1; x >= 0; x--)
                    {
                        // Reflects across the tile's right edge. With a tile width of 150, x=0
                        // maps to 299 and x=149 to 150. Targets at or beyond the full width are
                        // skipped, which handles odd widths.
                        int mX = mapWidth * 2 - 1 - x;
                        if (mX >= width)
                            continue;
                        heightMap[mX, y] = heightMap[x, y];
                        tileMap[mX, y] = blendTileData.GetTile(mX, y, blendTileData.GetTexture(x, y));
                    }
                }
                //generate starting location
                int count = startingLocations.Count;
                // New starts take player numbers count+1 to 2*count, reflected about
                // mapWidth*10-10 world units.
                for (int i = count + 1; i <= count * 2; i++)
                {
                    /* -10 because -1 block width */
                    Vec2D newPoint = startingLocations[i - count - 1].ReflectX(mapWidth * 10 - 10);
                    objectsList.AddPlayerStart((Vec3D)newPoint, i, false);
                    startingLocations.Add(newPoint);
                }
                //generate ore
                count = orenodeLocations.Count;
                for (int i = 0; i < count; i++)
                {
                    Vec2D newPoint = orenodeLocations[i].ReflectX(mapWidth * 10 - 10);
                    // 180 minus the angle, so 45 becomes 135 and 225 becomes 315.
                    float newAngle = ReflectAngleX(orenodeAngles[i]);
                    objectsList.AddOreNode((Vec3D)newPoint, newAngle);
                    orenodeLocations.Add(newPoint);
                    orenodeAngles.Add(newAngle);
                }
                // After this pass the active width covers both halves, so later passes reflect the
                // whole strip.
                mapWidth = Math.Min(width, mapWidth * 2);
            }

            if ((tileMode & TileMode.MirrorVertical) == TileMode.MirrorVertical)
            {
                //generate terrain
                for (int x = 0; x < mapWidth; x++)
                {
                    for (int y = mapHeight - 1; y >= 0; y--)
                    {
                        int mY = mapHeight * 2 - 1 - y;
                        if (mY >= height)
                            continue;
                        heightMap[x, mY] = heightMap[x, y];
                        tileMap[x, mY] = blendTileData.GetTile(x, mY, blendTileData.GetTexture(x, y));
                    }
                }
                //generate starting location
                int count = startingLocations.Count;
                for (int i = count + 1; i <= count * 2; i++)
                {
                    /* -10 because -1 block width */
                    Vec2D newPoint = startingLocations[i - count - 1].ReflectY(mapHeight * 10 - 10);
                    objectsList.AddPlayerStart((Vec3D)newPoint, i, false);
                    startingLocations.Add(newPoint);
                }
                //generate ore
                count = orenodeLocations.Count;
                for (int i = 0; i < count; i++)
                {
                    Vec2D newPoint = orenodeLocations[i].ReflectY(mapHeight * 10 - 10);
                    // 360 minus the angle, so 45 becomes 315 and 135 becomes 225.
                    float newAngle = ReflectAngleY(orenodeAngles[i]);
                    objectsList.AddOreNode((Vec3D)newPoint, newAngle);
                    orenodeLocations.Add(newPoint);
                    orenodeAngles.Add(newAngle);
                }
                mapHeight = Math.Min(height, mapHeight * 2);
            }

            // Mirrors terrain only, into the remaining third. Example: full width 300 with a 100
            // tile: after the first pass the width is 200, so x=199..100 fill 200..299. Starts and
            // ore are not copied here.
            if ((tileMode & TileMode.MirrorHorizontalSecond) == TileMode.MirrorHorizontalSecond)
            {
                //generate terrain, undone
                for (int y = 0; y < mapHeight; y++)
                {
                    for (int x = mapWidth - 1; x >= 0; x--)
                    {
                        int mX = mapWidth * 2 - 1 - x;
                        if (mX >= width)
                            continue;
                        heightMap[mX, y] = heightMap[x, y];
                        tileMap[mX, y] = blendTileData.GetTile(mX, y, blendTileData.GetTexture(x, y));
                    }
                }
                mapWidth = Math.Min(width, mapWidth * 2);
            }

            // Repeats the vertical terrain reflection over the current height. When the height is
            // already full, every mirrored row is at or beyond it and is skipped. When a third
            // remains, as after VerticalSecond, this fills it.
            if ((tileMode & TileMode.MirrorVertical) == TileMode.MirrorVertical)
            {
                //generate terrain, undone
                for (int x = 0; x < mapWidth; x++)
                {
                    for (int y = mapHeight - 1; y >= 0; y--)
                    {
                        int mY = mapHeight * 2 - 1 - y;
                        if (mY >= height)
                            continue;
                        heightMap[x, mY] = heightMap[x, y];
                        tileMap[x, mY] = blendTileData.GetTile(x, mY, blendTileData.GetTexture(x, y));
                    }
                }
                mapHeight = Math.Min(height, mapHeight * 2);
            }
            // Restores the full dimensions so blending and passability cover the whole map again.
            blendTileData.mapHeight  = height;
            blendTileData.mapWidth = width;
        }

        private float ReflectAngleX(float angle)
        {
            return 90 + (90 - angle);
        }

        private float ReflectAngleY(float angle)
        {
            return 180 + (180 - angle);
        }

        private void GenerateTournamentWaterMap()
        {
        }
        #region new gen functions
        /// <summary>
        /// Walks area ids 1 to maxArea-1. Each area larger than minAreaForRamp wants size/350
        /// ramps; 7000 cells want 20. Candidates come from one seeded list shared across all areas,
        /// so running out stops ramp building everywhere. A candidate must be an edge cell of the
        /// current area.
        /// </summary>
        private void CreateRampsForNoise()
        {
            this.areaRamps = new int[areas.maxArea + 1];
            NativeRandom.reset(MapConfig.rampLocationSeed);
            Vec2D[] rampLocations = RandomLocations(mapWidth, mapHeight, -1, 0, 0);
            int rCounter = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var rampLocationList = new List<Vec2D>();

            for (int a = 1; a < areas.maxArea; a++)
            {
                while (this.areaRamps[a] < areas.areaSizes[a] / 350 &&
                    areas.areaSizes[a] > minAreaForRamp && rCounter < rampLocations.Length)
                {
                    int cellX = (int)rampLocations[rCounter].x / 10;
                    int cellY = (int)rampLocations[rCounter++].y / 10;
                    if (!areas.areaEdges[cellX, cellY] || areas[cellX, cellY] != a)
                        continue;

                    //Want to find the general direction of the wall
                    int sumX = 0;
                    int sumY = 0;
                    for (int yy = Math.Max(0, cellY - 8); yy < Math.Min(mapHeight, cellY + 8); yy++)
                        for (int xx = Math.Max(0, cellX - 8); xx < Math.Min(mapWidth, cellX + 8); xx++)
                            if (areas.areaEdges[xx, yy] && areas[xx, yy] == a)
                            {
                                sumX += Math.Abs(xx - cellX);
                                sumY += Math.Abs(yy - cellY);
                            }
                    Vec2D xy = new Vec2D(cellX, cellY);
                    // Turning the wall direction by 90 degrees points across the wall; scaling to
                    // length 8 puts the ends 8 cells each side, a 16-cell ramp.
                    Vec2D sideVec = new Vec2D(sumX, sumY).Rotate((float)Math.PI / 2); //Direction of other wall
                    sideVec *= 8 / sideVec.Length(); //8 from either side from center of wall(16 long)
                    Vec2D side1 = xy + sideVec;
                    Vec2D side2 = xy - sideVec;
                    if (!mapBound.ContainsVector(side1) || !mapBound.ContainsVector(side2))
                        continue; //There can be no ramp parallel to map bound
                    int sideArea1 = areas[(int)side1.x, (int)side1.y];
                    int sideArea2 = areas[(int)side2.x, (int)side2.y];
                    // One end must be in the current area and the other in a different one, so the
                    // ramp links two areas.
                    if (sideArea1 == sideArea2 || (sideArea1 != a && sideArea2 != a))
                        continue; //Need edge of island connected from other side (or is at least the last ramp)
                    // Stops this area once it has more than 8 ramps and both sides of the
                    // candidate already have a ramp.
                    if ((areaRamps[sideArea1] > 8 && sideArea1 == a || areaRamps[sideArea2] > 8 && sideArea2 == a) &&
                        areaRamps[sideArea1] > 0 && areaRamps[sideArea2] > 0)
                        break;
                    bool validEnd = true;
                    foreach (Vec2D rampCentre in rampLocationList)
                    {
                        // Ramp centres stay at least 48 cells apart.
                        if (rampCentre.Distance(xy) < 6 * 8)
                        {
                            validEnd = false;
                            break;
                        }
                    }
                    if (validEnd)
                    {
                        Ramp(side1, side2, 8);
                        rampLocationList.Add(xy);
                        areaRamps[sideArea1]++;
                        areaRamps[sideArea2]++;
                    }
                }
            }
            LogUtil.WriteLine("Ramps added in {0}ms", sw.ElapsedMilliseconds);
        }

        #endregion
    }
}
