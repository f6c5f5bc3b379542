/*
 * Holds a map's placed objects and reads or writes them as one binary chunk. The reading
 * constructor parses objects until the chunk's data size is used up, then picks out player starts
 * by their unique ID. The add helpers attach owner and unique ID sub-assets before appending, and
 * writePlayerStarts re-runs the player start filter. Register and SaveData walk objectList in
 * order. SaveObjectsMap draws waypoints and ore nodes using the size and border of the static
 * asset container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using RMGlib.Core.Utility;
using Utility;

namespace Assets
{
    public class ObjectsList : MajorAsset
    {
        public List<Object> objectList;
        /// <summary>
        /// Rebuilt only by the reading constructor and writePlayerStarts, so it does not follow
        /// later adds or Default.
        /// </summary>
        public List<Object> playerStartList;
        /// <summary>
        /// Static, so every ObjectsList shares this counter and it keeps rising across instances.
        /// </summary>
        private static int objectUniqueID = 0;
        /// <summary>
        /// Counts every waypoint-type object, so plain waypoints from addWaypoint count along with
        /// player starts.
        /// </summary>
        public int StartingLocationsCount { get => objectList.FindAll(o => o.typeName == "*Waypoints/Waypoint").Count; }

        public static HashSet<string> playerStartName = new HashSet<string> { "Player_1_Start", "Player_2_Start", "Player_3_Start", "Player_4_Start", "Player_5_Start", "Player_6_Start" };

        /// <summary>
        /// Incremented before use, so the first waypoint added gets index 2 (waypointID 2,
        /// _Waypoint2, _WaypointObj2).
        /// </summary>
        private int waypointIndex = 1;
        public ObjectsList()
        {
            Default();
        }
        public ObjectsList(BinaryReader br) : base(br)
        {
            objectList = new List<Object>();
            while ((br.BaseStream.Position - dataPos) < dataSize)
                objectList.Add(new Object(br));
            playerStartList = objectList.FindAll(o => playerStartName.Contains(o.uniqueID.data));
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            foreach (Object o in objectList)
                o.Save(bw);
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            foreach (Object o in objectList)
                o.Register(assetContainer);
        }
        /// <summary>
        /// The uniqueID is the type name, a space and the shared counter: type X with counter 5
        /// gives "X 5", and the counter moves to 6.
        /// </summary>
        public void AddObject(string typeName, Vec3D pos, float angle)
        {
            Object o = new Object(typeName, pos, angle);
            o.originalOwner = new SubAsset<string>("originalOwner", "PlyrNeutral/teamPlyrNeutral", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", o.typeName + " " + (objectUniqueID++).ToString(), o.namedSubAssets);
            objectList.Add(o);
        }
        /// <summary>
        /// Replaces any owner and uniqueID the object already had, so a reused object gets a new
        /// ID.
        /// </summary>
        public void AddObject(Object o)
        {
            o.originalOwner = new SubAsset<string>("originalOwner", "PlyrNeutral/teamPlyrNeutral", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", o.typeName + " " + (objectUniqueID++).ToString(), o.namedSubAssets);
            objectList.Add(o);
        }
        public void AddObject(string typeName, Vec3D pos, float angle, string ownerTeamName, string objectName)
        {
            Object o = new Object(typeName, pos, angle);
            o.originalOwner = new SubAsset<string>("originalOwner", ownerTeamName, o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", o.typeName + " " + (objectUniqueID++).ToString(), o.namedSubAssets);
            // No field keeps this sub-asset; its only link to o is the namedSubAssets collection
            // passed to its constructor.
            new SubAsset<string>("objectName", objectName, o.namedSubAssets);
            objectList.Add(o);
        }
        public void AddOreNode(Vec3D pos, float angle)
        {
            Object o = new Object("OreNode", pos, angle);
            o.originalOwner = new SubAsset<string>("originalOwner", "PlyrNeutral/teamPlyrNeutral", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", o.typeName + " " + (objectUniqueID++).ToString(), o.namedSubAssets);
            objectList.Add(o);
        }
        /// <summary>
        /// The uniqueID and waypointName are both Player_N_Start, the form playerStartName matches
        /// for N from 1 to 6. Call writePlayerStarts afterwards to put the start in
        /// playerStartList. This helper uses neither objectUniqueID nor waypointIndex.
        /// </summary>
        public void AddPlayerStart(Vec3D pos, int playerNumber, bool noBase = false)
        {
            Object o = new Object("*Waypoints/Waypoint", pos);
            o.originalOwner = new SubAsset<string>("originalOwner", "/team", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", $"Player_{playerNumber}_Start", o.namedSubAssets);
            o.waypointID = new SubAsset<int>("waypointID", playerNumber, o.namedSubAssets);
            o.waypointName = new SubAsset<string>("waypointName", $"Player_{playerNumber}_Start", o.namedSubAssets);
            o.waypointTypeOption = new SubAsset<string>("waypointTypeOption", "", o.namedSubAssets);
            // Without noBase no waypointType sub-asset is created at all.
            if (noBase)
                o.waypointType = new SubAsset<Object.WaypointType>("waypointType", Object.WaypointType.Portal, o.namedSubAssets);
            objectList.Add(o);
        }
        /// <summary>
        /// A null or empty name becomes _Waypoint plus the new index. The uniqueID always uses the
        /// index, so a custom name leaves it unchanged.
        /// </summary>
        public void addWaypoint(Vec2D pos, string name = "")
        {
            waypointIndex++;
            name = string.IsNullOrEmpty(name) ? $"_Waypoint{waypointIndex}" : name;
            Object o = new Object("*Waypoints/Waypoint", pos);
            o.originalOwner = new SubAsset<string>("originalOwner", "/team", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", $"_WaypointObj{waypointIndex}", o.namedSubAssets);
            o.waypointID = new SubAsset<int>("waypointID", waypointIndex, o.namedSubAssets);
            o.waypointName = new SubAsset<string>("waypointName", name, o.namedSubAssets);
            o.waypointTypeOption = new SubAsset<string>("waypointTypeOption", "", o.namedSubAssets);
            objectList.Add(o);
        }
        /// <summary>
        /// Like addWaypoint, but path label 1 is set to label and labels 2 and 3 are left empty.
        /// The object is returned so the caller can change it.
        /// </summary>
        public Object addWaypointWithLabel(Vec2D pos, string label, string name = "")
        {
            waypointIndex++;
            name = string.IsNullOrEmpty(name) ? $"_Waypoint{waypointIndex}" : name;
            Object o = new Object("*Waypoints/Waypoint", pos);
            o.originalOwner = new SubAsset<string>("originalOwner", "/team", o.namedSubAssets);
            o.uniqueID = new SubAsset<string>("uniqueID", $"_WaypointObj{waypointIndex}", o.namedSubAssets);
            o.waypointID = new SubAsset<int>("waypointID", waypointIndex, o.namedSubAssets);
            o.waypointName = new SubAsset<string>("waypointName", name, o.namedSubAssets);
            o.waypointTypeOption = new SubAsset<string>("waypointTypeOption", "", o.namedSubAssets);
            o.waypointPathLabel1 = new SubAsset<string>("waypointPathLabel1", label, o.namedSubAssets);
            o.waypointPathLabel2 = new SubAsset<string>("waypointPathLabel2", "", o.namedSubAssets);
            o.waypointPathLabel3 = new SubAsset<string>("waypointPathLabel3", "", o.namedSubAssets);
            objectList.Add(o);
            return o;
        }
        /// <summary>
        /// Draws onto the given bitmap, or onto a new map-sized one when it is null. A world
        /// position becomes pixels by dividing by 10 and adding borderWidth, and y is flipped. With
        /// height 100 and border 5, a waypoint at (200, 300) is centred at x 25, y 100 - 1 - 30 - 5
        /// = 64.
        /// </summary>
        public Bitmap SaveObjectsMap(Bitmap bitmap)
        {
#nullable enable
            // Assumes the static container is set before this is called.
            int width = Asset.assetContainer!.mapWidth;
            int height = Asset.assetContainer.mapHeight;
            using Brush waypointNameFill = new SolidBrush(Color.FromArgb(192, Color.Gray));
            using Brush waypointFill = new SolidBrush(Color.FromArgb(128, Color.Black));
            using Brush oreNodeFill = new SolidBrush(Color.Purple);
            if (bitmap is null)
                bitmap = new Bitmap(width, height);
            using Graphics graphics = Graphics.FromImage(bitmap);
            int index = 1;
            foreach (var obj in this.objectList)
            {
                if (obj.typeName == "*Waypoints/Waypoint")
                {
                    graphics.FillEllipse(waypointNameFill, (obj.position.x / 10f) - 15 + Asset.assetContainer.borderWidth, height - 1 - ((obj.position.y / 10f) + 15 + Asset.assetContainer.borderWidth), 30, 30);
                    graphics.FillEllipse(waypointFill, (obj.position.x / 10f) - 10 + Asset.assetContainer.borderWidth, height - 1 - ((obj.position.y / 10f) + 10 + Asset.assetContainer.borderWidth), 20, 20);
                    using Font font = new Font("Arial", 12);
                    // Numbers waypoints 1, 2, 3 in list order, not by waypointID.
                    graphics.DrawString((index++).ToString(), font, waypointNameFill, (obj.position.x / 10f) - 8 + Asset.assetContainer.borderWidth, height - 1 - (obj.position.y / 10f) - 9 - Asset.assetContainer.borderWidth);
                }
                else if (obj.typeName == "OreNode")
                {
                    Point[] shape = new Point[4];
                    float posX = obj.position.x / 10f + Asset.assetContainer.borderWidth;
                    float posY = height - 1 - obj.position.y / 10f - Asset.assetContainer.borderWidth;
                    // sin(a + 90°) equals cos a, and cos(a + 90°) equals -sin a, so these are the
                    // rotation terms for the angle in degrees.
                    float rot_rad_cos = (float)Math.Sin(obj.angle * Math.PI / 180 + Math.PI / 2);
                    float rot_rad_sin = (float)Math.Cos(obj.angle * Math.PI / 180 + Math.PI / 2);
                    float nodeWidth = 6;
                    float nodeHeight = 4.5f;
                    // These are the corners of a rectangle with half sizes 6 and 4.5, rotated and
                    // moved onto the node. At angle 0, shape[0] is (posX + 4.5, posY - 6), so the
                    // node is 9 pixels wide and 12 tall. The int casts truncate.
                    shape[0] = new Point((int)(rot_rad_sin * -nodeWidth - rot_rad_cos * -nodeHeight + posX), (int)(rot_rad_cos * -nodeWidth + rot_rad_sin * -nodeHeight + posY));
                    shape[1] = new Point((int)(rot_rad_sin * -nodeWidth - rot_rad_cos * nodeHeight + posX), (int)(rot_rad_cos * -nodeWidth + rot_rad_sin * nodeHeight + posY));
                    shape[2] = new Point((int)(rot_rad_sin * nodeWidth - rot_rad_cos * nodeHeight + posX), (int)(rot_rad_cos * nodeWidth + rot_rad_sin * nodeHeight + posY));
                    shape[3] = new Point((int)(rot_rad_sin * nodeWidth - rot_rad_cos * -nodeHeight + posX), (int)(rot_rad_cos * nodeWidth + rot_rad_sin * -nodeHeight + posY));
                    graphics.FillPolygon(oreNodeFill, shape);
                }
            }
            return bitmap;
#nullable disable
        }
        /// <summary>
        /// Clears only the objects; playerStartList and waypointIndex keep their values.
        /// </summary>
        public override void Default()
        {
            objectList = new List<Object>();
        }
        public void writePlayerStarts()
        {
            playerStartList = objectList.FindAll(o => playerStartName.Contains(o.uniqueID.data));
        }
    }
}
