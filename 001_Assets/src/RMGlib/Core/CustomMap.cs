/*
 * Wraps an RA3Map.Map and lets script code build or edit it in cell units. Create a blank map with
 * setup or open one with loadMap, then set heights, textures, passability, objects, teams, areas
 * and water, and finally save. Many editing methods share a sticky error flag: a failed check sets
 * it and throws, and after that those methods return without acting (getters return 0 or false)
 * until reset is called. Bounds and loop sizes come from the static MapConfig.width and height
 * that setup writes, not from the map itself. Cell positions are multiplied by 10 to get world
 * units when objects, waypoints and areas are placed.
 */
using RA3Map;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MapCreatorCoreLib.Core.Utility.Js;
using Utility;
using RMGlib.Core.Utility;
using System.Drawing;
using Assets;
using static RMGlib.Core.Utility.TriggerAreaHelper;
using static Assets.ObjectsList;

namespace RMGlib.Core
{
    public class CustomMap
    {
        public RA3Map.Map getRealMap()
        {
            return map;
        }

        private RA3Map.Map map;
        private string mapName;


        /// <summary>
        /// Set by every failed check in this class, and cleared only by reset.
        /// </summary>
        private bool error = false;
        private string errorMsg = "";
        /// <summary>
        /// texturesSet holds the same names as textures for lookups in setTexture by name, while
        /// the array keeps their order.
        /// </summary>
        private string[] textures = new string[] { };
        private HashSet<String> texturesSet = new HashSet<String>();
        /// <summary>
        /// Holds one flag per player slot 1 to 6, at index slot − 1, so setPlayerPos places each
        /// start only once.
        /// </summary>
        private bool[] playerPosSet = new bool[6];
        private string rampTexture = "Dirt_Heidelberg01";

        public class Pair
        {
            public object first;
            public object second;
        }

        

        /// <summary>
        /// Also writes mapName into the static MapConfig.mapName, which all instances share, so it
        /// holds the name from the latest construction or loadMap call.
        /// </summary>
        public CustomMap(string mapName, RA3Map.Map map = null)
        {
            this.map = map == null ? new RA3Map.Map() : map;

            this.mapName = mapName;
            RA3Map.MapConfig.mapName = mapName;
        }

        public void loadMap(string mapName)
        {
            // These static parse options are set before Load runs and stay set afterwards for any
            // later code that reads them.
            ParseConfig.partialParse = true;

            ParseConfig.parseAssetNames = new List<string>() { "ObjectsList", "PlayerScriptsList", "SidesList" };


            RA3Map.MapConfig.mapName = mapName;


            RA3Map.Map map = new RA3Map.Map();

            string mapFolderPath = Path.Combine(global::Utility.IOUtility.RA3MapFolder, mapName);

            string backupPath = Path.Combine(mapFolderPath, string.Format("{0}.map.backup", mapName));

            // File.Copy will not overwrite an existing file, so any old backup is deleted first.
            // The copy is then reset to Normal attributes, which clears flags such as read-only.
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            File.Copy(Path.Combine(mapFolderPath, mapName + ".map"), backupPath);
            File.SetAttributes(backupPath, FileAttributes.Normal);

            // map and mapName are replaced only after Load returns. The error flag, texture lists
            // and player flags are not reset here.
            map.Load(Path.Combine(mapFolderPath, mapName + ".map"));
            this.map = map;
            this.mapName = mapName;
        }

        /// <summary>
        /// Keeps every non-waypoint object and any waypoint whose name is listed. With no names
        /// given, all waypoints are removed.
        /// </summary>
        public void clearWaypointExcept(params string[] waypoints)
        {
            var obs = map.assetContainer.objectList.objectList;

            map.assetContainer.objectList.objectList = obs.Where(o =>
            {
                return !o.typeName.Equals("*Waypoints/Waypoint") || waypoints.Contains(o.waypointName.data);
            }).ToList();
        }

        /// <summary>
        /// Keeps only objects whose type name is listed, waypoints included. An empty list removes
        /// every object.
        /// </summary>
        public void clearObjectExcept(params string[] names)
        {
            var obs = map.assetContainer.objectList.objectList;

            map.assetContainer.objectList.objectList = obs.Where(o =>
            {
                return names.Contains(o.typeName);
            }).ToList();
        }

        /// <summary>
        /// Removes waypoints named Player_{index}_Start, so index 2 removes Player_2_Start. All
        /// other objects stay.
        /// </summary>
        public void deletePlayerPos(int index)
        {
            var obs = map.assetContainer.objectList.objectList;

            map.assetContainer.objectList.objectList = obs.Where(o =>
            {
                return !o.typeName.Equals("*Waypoints/Waypoint") || !o.waypointName.data.Equals(string.Format("Player_{0}_Start", index));
            }).ToList();

        }

        public void reset()
        {
            map = new RA3Map.Map();
            error = false;
            errorMsg = "";
            textures = new string[] { };
            texturesSet = new HashSet<String>();
            playerPosSet = new bool[6];
        }


        [JsDoc("初始化地图")]
        public void setup([JsParam("长度")] int width, [JsParam("宽度")] int height, [JsParam("玩家数")] int playerCount)
        {
            // Width and height must be 0 to 2000 and playerCount 0 to 6. Anything else sets the
            // error flag and throws before the map is touched.
            if (width < 0 || width > 2000 || height < 0 || height > 2000 || playerCount < 0 || playerCount > 6)
            {
                error = true;
                this.errorMsg = "初始化参数有问题, 请仔细检查";
                throw new Exception(errorMsg);
            }
            // The static MapConfig values are written before applyConfig and create run, and later
            // bounds checks read the same values.
            RA3Map.MapConfig.width = width;
            RA3Map.MapConfig.height = height;
            RA3Map.MapConfig.playerCount = playerCount;

            map.applyConfig();

            map.create();

            map.assetContainer.worldInfo.MapName = mapName;


            initBasic();
        }

        /// <summary>
        /// Counts objects whose uniqueID is one of the names in playerStartName.
        /// </summary>
        public int getPlayerNum()
        {
            var obs = map.assetContainer.objectList.objectList;

            return obs.FindAll((o) =>
            {
                return playerStartName.Contains(o.uniqueID.data);
            }).Count;
        }

        /// <summary>
        /// Flattens every elevation to 120 and sets each tile to layer 0 through GetTile. Layer 0
        /// is the base layer that sits below the textures initTextures adds.
        /// </summary>
        private void initBasic()
        {
            ArrayUtils.fill(map.assetContainer.heightMap.elevations, 120);

            var tileMap = map.assetContainer.blendTile.tiles;

            for (int i = 0; i < tileMap.GetLength(0); i++)
            {
                for (int j = 0; j < tileMap.GetLength(1); j++)
                {
                    tileMap[i, j] = map.assetContainer.blendTile.GetTile(i, j, 0);
                }
            }
        }

        [JsDoc("设置某位点高度")]
        public void setHeight([JsParam("横坐标")] int x, [JsParam("纵坐标")] int y, [JsParam("高度值")] float value)
        {
            if (error)
            {
                return;
            }

            fixCoordinate(ref x, ref y);

            // Valid cells are x from 0 to MapConfig.width − 1 and y from 0 to MapConfig.height −
            // 1. An out-of-range cell throws and leaves the error flag set.
            makeSureInbound(x, y);

            map.getHeightMap().elevations[x, y] = value;
        }

        /// <summary>
        /// Unlike setPlayerPos, this skips the player-number check, the once-only guard and the ×10
        /// scaling, and passes pos to AddPlayerStart as given.
        /// </summary>
        public void addPlayerPos(Vec2D pos, int playerNumber, bool noBase = false)
        {
            map.assetContainer.objectList.AddPlayerStart((Vec3D)pos, playerNumber, noBase);
        }

        private void fixCoordinate(ref float x, ref float y)
        {
        }

        private void fixCoordinate(ref int x, ref int y)
        {
        }

        /// <summary>
        /// Returns 0 without reading when the error flag is set, so a result of 0 can also mean an
        /// earlier failure.
        /// </summary>
        public float getHeight(int x, int y)
        {
            if (error)
            {
                return 0.0f;
            }
            makeSureInbound(x, y);
            return map.getHeightMap().elevations[x, y];
        }



        /// <summary>
        /// Does nothing once the error flag is set, so a map that failed a check is not written by
        /// this method.
        /// </summary>
        public void save()
        {
            if (error)
            {
                return;
            }

            map.SaveToTmp(true);
        }

        
        /// <summary>
        /// At most 15 names. A name's position in this array + 1 is the index that setTexture(name)
        /// uses, leaving 0 for the base from initBasic. With duplicate names, the first occurrence
        /// wins. The cast throws if textureNames is not a string[].
        /// </summary>
        public void initTextures(object[] textureNames)
        {
            textures = textureNames.Cast<string>().ToArray();
            // The limit is checked after textures has been replaced. A rejected list therefore
            // stays in textures, while texturesSet still holds the previous names.
            if (textures.Length > 15)
            {
                error = true;
                throw new Exception("贴图数量不能超过15种");
            }

            this.texturesSet = new HashSet<String>(this.textures);

            // Textures are added to the blend data in array order.
            foreach( var texture in textures)
            {
                map.assetContainer.blendTile.AddTexture(texture);
            }

        }


        /// <summary>
        /// Stores the raw tile value as given instead of passing a layer through GetTile, as the
        /// name overload does.
        /// </summary>
        public void setTexture(int x, int y, ushort value)
        {
            if (error)
            {
                return;
            }

            fixCoordinate(ref x, ref y);

            makeSureInbound(x, y);

            map.assetContainer.blendTile.tiles[x, y] = value;
        }

        public void setTexture(int x, int y, string name)
        {
            if (error)
            {
                return;
            }

            fixCoordinate(ref x, ref y);

            makeSureInbound(x, y);

            // A name missing from the list set by initTextures sets the error flag and throws.
            if (!texturesSet.Contains(name))
            {
                errorMsg = "贴图名称不在已经设置的贴图列表里";
                error = true;
                throw new Exception(errorMsg);
            }

            map.assetContainer.blendTile.tiles[x, y] = map.assetContainer.blendTile.GetTile(x, y, Array.IndexOf(this.textures, name) + 1);
        }

        /// <summary>
        /// Because the comparison is on floats, fractional positions pass as long as they do not
        /// exceed the last cell index. With width 100, x = 99 passes and x = 99.5 throws. Int
        /// callers convert implicitly.
        /// </summary>
        private void makeSureInbound(float x, float y)
        {
            if (x.CompareTo(0) < 0 || x.CompareTo(MapConfig.width - 1) > 0 || y.CompareTo(0) < 0 || y.CompareTo(MapConfig.height - 1) > 0)
            {
                errorMsg = string.Format("传入坐标({0}, {1})超出地图范围", x, y);
                error = true;
                throw new Exception(errorMsg);
            }
        }

        /// <summary>
        /// Sets the static threshold that updatePassabilityAuto compares height steps against.
        /// </summary>
        public void seUnPassableAngle(double angle)
        {
            if (error)
            {
                return;
            }

            MapConfig.unPassableAngle = angle;
        }

        /// <summary>
        /// updatePassabilityAuto rewrites every cell, so a value set here before that call will be
        /// overwritten.
        /// </summary>
        public void setPassability(int x, int y, bool passible)
        {
            if (error)
            {
                return;
            }

            makeSureInbound(x, y);

            map.assetContainer.blendTile.passability[x, y] = passible ? Passability.Passable : Passability.Impassable;
        }

        public bool getPassability(int x, int y)
        {
            if (error)
            {
                return false;
            }

            makeSureInbound(x, y);

            return map.assetContainer.blendTile.passability[x, y] == Passability.Passable;
        }



        /// <summary>
        /// The player-number check runs before the error check, so 0 or 7 throws even when the flag
        /// is already set. A second call for the same player is ignored. x and y are cells scaled
        /// ×10, and they are not bounds-checked.
        /// </summary>
        public void setPlayerPos(int playerNum, float x, float y)
        {
            if (playerNum < 1 || playerNum > 6)
            {
                error = true;
                errorMsg = "玩家编号范围为1到6";
                throw new Exception(errorMsg);
            }

            if (error)
            {
                return;
            }

            if (playerPosSet[playerNum - 1])
            {
                return;
            }

            playerPosSet[playerNum - 1] = true;

            map.assetContainer.objectList.AddPlayerStart(new Vec3D(x * 10, y * 10, 0), playerNum, false);

        }



        /// <summary>
        /// The position is bounds-checked in cells and then placed at ×10 world units.
        /// </summary>
        public void addOreNode(float x, float y, float angle)
        {
            if (error)
            {
                return;
            }

            makeSureInbound(x, y);

            map.assetContainer.objectList.AddOreNode(new Vec3D(x * 10, y * 10, 0), angle);
        }

        /// <summary>
        /// Owner and team are joined as "owner/team". The position is scaled ×10 but not
        /// bounds-checked.
        /// </summary>
        public void addObject(string typeName, string owner, string teamName, float x, float y, float angle, string objectName = "")
        {
            if (error)
            {
                return;
            }

            map.assetContainer.objectList.AddObject(typeName, new Vec3D(x * 10, y * 10, 0), angle, owner + "/" + teamName, objectName);

        }

        /// <summary>
        /// type is cast straight to MissionObjective.ObjectiveType, and there is no error-flag
        /// guard.
        /// </summary>
        public void addMissionObj(string name, string content, string desc, int type, bool bonus)
        {
            map.assetContainer.missionObjectives.addMissionObjective(name, content, desc, (MissionObjective.ObjectiveType)type, bonus);
        }

        /// <summary>
        /// Writes into the static MiniMapUtil.blendColorMap, which all maps share, replacing any
        /// existing entry. Color.FromArgb(r, g, b) uses alpha 255 and throws if a component is
        /// outside 0 to 255.
        /// </summary>
        public void setTextureColor(string textureName, int r, int g, int b)
        {
            if (MiniMapUtil.blendColorMap.ContainsKey(textureName))
            {
                MiniMapUtil.blendColorMap[textureName] = Color.FromArgb(r, g, b).ToArgb();
            } else
            {
                MiniMapUtil.blendColorMap.Add(textureName, Color.FromArgb(r, g, b).ToArgb());
            }
        }

        /// <summary>
        /// Linearly interpolates heights between the two endpoint cells. It changes every cell
        /// whose foot on the segment lies between the ends and whose distance from the line is at
        /// most rampWidth. The end heights are read at the truncated endpoint cells before any
        /// writes. Example: start (0, 0) at 100, end (10, 0) at 200, cell (4, 1), width 2. The foot
        /// is (4, 0), projD1 is 4, projD2 is 6 and the distance is 1, so the height becomes
        /// 100·6/10 + 200·4/10 = 140.
        /// </summary>
        public void ramp(float x1, float y1, float x2, float y2, float rampWidth)
        {
            fixCoordinate(ref x1, ref y1);

            fixCoordinate(ref x2, ref y2);

            var start = new Vec2D(x1, y1);

            var end = new Vec2D(x2, y2);

            var elevations = map.getHeightMap().elevations;

            int w = MapConfig.width;

            int h = MapConfig.height;


            float height1 = elevations[(int)start.x, (int)start.y];
            float height2 = elevations[(int)end.x, (int)end.y];

            float cellDist = start.Distance(end);


            // Scans the segment's bounding box grown by rampWidth on every side and skips cells
            // that fall off the map.
            for (int y = (int)(Math.Min(start.y, end.y) - rampWidth); y <= (int)(Math.Max(start.y, end.y) + rampWidth); y++)
            {
                for (int x = (int)(Math.Min(start.x, end.x) - rampWidth); x <= (int)(Math.Max(start.x, end.x) + rampWidth); x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= h)
                    {
                        continue;
                    }

                    var cur = new Vec2D(x, y);

                    var curStartLine = cur - start;

                    var endStartLine = end - start;

                    var projC = curStartLine.Project(endStartLine);

                    var proj = projC + start;



                    var projD1 = proj.Distance(start);

                    var projD2 = proj.Distance(end);

                    // The foot lies on the segment exactly when its distances to the two ends add
                    // up to the segment length; the 0.0001 absorbs float error.
                    if (projD1 + projD2 <= cellDist + 0.0001f)
                    {
                        var dist = (curStartLine - projC).Length();

                        if (dist > rampWidth)
                        {
                            continue;
                        }

                        elevations[x, y] = height1 * projD2 / cellDist + height2 * projD1 / cellDist;
                    }

                }
            }
        }

        /// <summary>
        /// Only builds a Team object and does not add it to the map; teamAdd is what registers a
        /// team with the map.
        /// </summary>
        public Team beginTeam(string ownerName, string teamName)
        {
            return new Team(teamName, ownerName, true);
        }

        public void teamAdd(string playername, string teamName)
        {
            map.assetContainer.teams.AddTeam(teamName, playername);
        }

        /// <summary>
        /// Acts on the team that getTeam finds for teamName and playername, as registered by
        /// teamAdd.
        /// </summary>
        public void teamAddType(string playername, string teamName, int min, int max, string typename)
        {
            map.assetContainer.teams.getTeam(teamName, playername)._addType(min, max, typename);
        }

        public void teamAddInitAction(string playername, string teamName, string scriptName)
        {
            map.assetContainer.teams.getTeam(teamName, playername).addInitAction(scriptName);
        }

      

        public Vec3D Vec3D(float x, float y, float z)
        {
            return new Vec3D(x, y, z);
        }

        public void teamSetMicroManager(string playername, string teamName, string name)
        {
            map.assetContainer.teams.getTeam(teamName, playername).setMicroManager(name);
        }


        /// <summary>
        /// Each point must be a Vec2D or the cast throws. Coordinates are scaled ×10 to world units
        /// before the area is created.
        /// </summary>
        public void addArea(string name, object[] points)
        {
            var ps = points.Select((point) =>
            {
                return (Vec2D) point;
            }).ToArray();


            for (int i = 0; i < ps.Length; i++)
            {
                ps[i].x *= 10;
                ps[i].y *= 10;
            }

            map.assetContainer.triggerAreas.areas.Add(TriggerAreaHelper.create(name, ps));
        }

        public void addWaypoint(float x, float y, string name)
        {
            map.assetContainer.objectList.addWaypoint(new Vec2D(x * 10, y * 10), name);
        }

        /// <summary>
        /// Unlike addWaypoint and addArea, the points are passed on without ×10 scaling.
        /// </summary>
        public void addWaypointPath(string label, object[] points)
        {
            var ps = points.Select((point) =>
            {
                return (Vec2D)point;
            }).ToList();

            map.assetContainer.waypointsList.addWaypointPath(ps, label);
        }

        /// <summary>
        /// Unboxes first and second as float, which throws InvalidCastException for a boxed double
        /// or int, then scales them ×10.
        /// </summary>
        private Vec2D[] createVec2FromPair(Pair[] pairs)
        {
            var arr = new Vec2D[pairs.Length];

            for (int i = 0; i < pairs.Length; i++)
            {
                arr[i] = new Vec2D((float)pairs[i].first * 10, (float)pairs[i].second * 10);
            }

            return arr;
        }

        public Vec2D Vec2D(float x, float y)
        {
            return new Vec2D(x, y);
        }

        /// <summary>
        /// Turns on reflection at the given height and adds one standing-water area at that height.
        /// The area covers the whole map, with corners in world units (cells × 10).
        /// </summary>
        public void setWaterHeight(int height)
        {
            int width = MapConfig.width;

            int totalHeight = MapConfig.height;

            map.assetContainer.globalWaterSettings.Reflection = true;
            map.assetContainer.globalWaterSettings.ReflectionPlaneZ = height;



            map.assetContainer.standingWaterAreas.AddStandingWaterArea(
                height,
                new Vec2D[] {
                new Vec2D(0, 0),
                new Vec2D(0, totalHeight * 10),
                new Vec2D(width * 10, totalHeight * 10),
                new Vec2D(width * 10, 0)
                });
        }

        /// <summary>
        /// The static path is set first because CreateAccurateHeightMap takes no path argument.
        /// </summary>
        public void loadImageTerrain(string path)
        {
            MapConfig.accurateInfoImage = path;

            AccurateMap.CreateAccurateHeightMap(ref map.assetContainer);
        }

        public void loadObjectList(string path)
        {
            MapConfig.objectListFile = path;

            ObjectListFileUtil.addObjectFromFile(map.assetContainer);
        }

        /// <summary>
        /// Passes the text directly instead of going through MapConfig.objectListFile.
        /// </summary>
        public void loadObjectListStr(string content)
        {
            ObjectListFileUtil.addObjectFromFile(map.assetContainer, content);
        }

        public void loadTextureColorMap(string path)
        {

            MapConfig.blendColorMap = path;

            MiniMapUtil.parseBlendColorMap();
        }

        


        public void setBloom(float value)
        {
            map.assetContainer.postEffectsChunk.setBloom(value);
        }


        public void setLookupTable(string textureName, float value)
        {
            map.assetContainer.postEffectsChunk.setLookupTable(textureName, value);
        }

        /// <summary>
        /// Empties the scripts and script groups of every player's list, but keeps the lists
        /// themselves.
        /// </summary>
        public void clearAllScripts()
        {
            foreach(var scriptList in map.assetContainer.playerScriptsList.scriptList)
            {
                scriptList.scripts.Clear();
                scriptList.scriptGroups.Clear();
            }
        }


        /// <summary>
        /// For each cell not on the map edge, picks one neighbour texture that differs from the
        /// cell's own, along with a blend direction. A blend is added only when that texture's
        /// value is greater than the cell's, so along a border only the cell on the lower-valued
        /// side gets the blend. Edge cells are skipped because every cell reads all eight
        /// neighbours.
        /// </summary>
        public void mixTextures()
        {
            if (error)
            {
                return;
            }



            int blendCount = 0;

            int w = MapConfig.width;

            int h = MapConfig.height;


            var blendTile = map.assetContainer.blendTile;

            for (int j = 1;j < h - 1;j++)
            {
                for (int i = 1; i < w - 1; i++)
                {
                    var direction = BlendDirection.Right;
                    var left = blendTile.GetTexture(i - 1, j);
                    var right = blendTile.GetTexture(i + 1, j);
                    var bottom = blendTile.GetTexture(i, j + 1);
                    var top = blendTile.GetTexture(i, j - 1);

                    var cur = blendTile.GetTexture(i, j);


                    var lb = blendTile.GetTexture(i - 1, j + 1);

                    var rb = blendTile.GetTexture(i + 1, j + 1);

                    var lt = blendTile.GetTexture(i - 1, j - 1);

                    var rt = blendTile.GetTexture(i + 1, j - 1);

                    ushort tex = cur;

                    // Each test assigns tex before comparing, so a failed test still changes tex
                    // until a later branch overwrites it. The order is: corners where two
                    // orthogonal neighbours share a different texture, then single edges, then
                    // diagonals. If nothing differs, the last test leaves tex equal to cur and no
                    // blend is added. Example: cur 1 with left and bottom 2 gives BottomRight with
                    // tex 2, so a blend is added. Cur 2 with left and bottom 1 gives tex 1, so
                    // none is added.
                    if (left == (tex = bottom) && tex != cur)
                    {
                        direction = BlendDirection.BottomRight;
                    } else if (right == (tex = bottom) && tex != cur)
                    {
                        direction = BlendDirection.BottomLeft;
                    } else if (right == (tex = top) && tex != cur)
                    {
                        direction = BlendDirection.TopLeft;
                    } else if (left == (tex = top) && tex != cur)
                    {
                        direction = BlendDirection.TopRight;
                    }
                    else if ((tex = left) != cur)
                    {
                        direction = BlendDirection.Right;
                    }
                    else if ((tex = right) != cur)
                    {
                        direction = BlendDirection.Left;
                    }
                    else if ((tex = bottom) != cur)
                    {
                        direction = BlendDirection.Bottom;
                    }
                    else if ((tex = top) != cur)
                    {
                        direction = BlendDirection.Top;
                    }
                    else if ((tex = lb) != cur)
                    {
                        direction = BlendDirection.ExceptTopLeft;
                    }
                    else if ((tex = rb) != cur)
                    {
                        direction = BlendDirection.ExceptTopRight;
                    }
                    else if ((tex = rt) != cur)
                    {
                        direction = BlendDirection.ExceptBottomRight;
                    }
                    else if ((tex = lt) != cur)
                    {
                        direction = BlendDirection.ExceptBottomLeft;
                    }
                    



                    if (cur.CompareTo(tex) < 0)
                    {
                        blendCount++;
                        blendTile.AddBlend(i, j, tex, direction);
                    }

                   

                }
            }
        }

        /// <summary>
        /// A cell is passable only when all four orthogonal neighbours exist and differ from it by
        /// less than unPassableAngle per 10 units of height. For example, threshold 1 with heights
        /// 120 and 135 gives 15/10 = 1.5, which is not smooth. Map-edge cells have fewer than four
        /// neighbours, so they always end up impassable.
        /// </summary>
        public void updatePassabilityAuto()
        {
            if (error)
            {
                return;
            }

            int w = MapConfig.width;

            int h = MapConfig.height;


            var heightMap = map.getHeightMap().elevations;

            var threshold = MapConfig.unPassableAngle;

            var passabilityMap = map.assetContainer.blendTile.passability;

            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int numSmooth = 0;

                    if (i > 0)
                    {
                        if (Math.Abs((heightMap[i, j] - heightMap[i - 1, j]) / 10) < threshold)
                        {
                            numSmooth++;
                        }
                    }

                    if (i < w - 1)
                    {
                        if (Math.Abs((heightMap[i, j] - heightMap[i + 1, j]) / 10) < threshold)
                        {
                            numSmooth++;
                        }
                    }

                    if (j > 0)
                    {
                        if (Math.Abs((heightMap[i, j] - heightMap[i, j - 1]) / 10) < threshold)
                        {
                            numSmooth++;
                        }
                    }

                    if (j < h - 1)
                    {
                        if (Math.Abs((heightMap[i, j] - heightMap[i, j + 1]) / 10) < threshold)
                        {
                            numSmooth++;
                        }
                    }


                    // An unsmooth cell also marks its four neighbours impassable. Neighbours to
                    // the left and above have already been scanned, so they keep the mark. Those
                    // to the right and below are evaluated later and are set back to Passable if
                    // all four of their own edges are smooth.
                    if (numSmooth < 4)
                    {
                        passabilityMap[i, j] = Passability.Impassable;

                        if (i > 0)
                        {
                            passabilityMap[i - 1, j] = Passability.Impassable;
                        }

                        if (i < w - 1)
                        {
                            passabilityMap[i + 1, j] = Passability.Impassable;
                        }

                        if (j > 0)
                        {
                            passabilityMap[i, j - 1] = Passability.Impassable;
                        }

                        if (j < h - 1)
                        {
                            passabilityMap[i, j + 1] = Passability.Impassable;
                        }
                    } else
                    {
                        passabilityMap[i, j] = Passability.Passable;
                    }
                }
            }
        }
    }
}
