/*
 * Stores waypoint paths as pairs of start and end waypoint ids, read and written as a count
 * followed by the pairs. addWaypointPath creates waypoint objects through the shared container's
 * object list and records only the ids of the first and last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    public class WaypointsList : MajorAsset
    {
        private int count;
        private List<WaypointPath> waypointPaths = new List<WaypointPath>();
        public WaypointsList()
        {
            Default();
        }
        public WaypointsList(BinaryReader br) : base(br)
        {
            // count keeps the value read here, but SaveData writes waypointPaths.Count instead.
            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                waypointPaths.Add(new WaypointPath(br));
            }
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(waypointPaths.Count);
            waypointPaths.ForEach(item =>
            {
                item.SaveData(bw);
            });
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }
        public override void Default()
        {
            count = 0;
        }

        public void addWaypointPath(List<Vec2D> list, string label)
        {
            // Fewer than two points is rejected, because the path is recorded from its first and
            // last points.
            if (list.Count < 2)
                throw new Exception("waypointPath必须包含至少两个点");
            List<Object> objects = new List<Object>();
            list.ForEach(point => {
                // Coordinates are multiplied by 10 before the waypoint is created, so (3, 4)
                // becomes (30, 40).
                point.x *= 10;
                point.y *= 10;
                objects.Add(Asset.assetContainer.objectList.addWaypointWithLabel(point, label, ""));
            });
            // Intermediate points become waypoints too, but the path stores only the waypoint ids
            // of objects[0] and the last object.
            waypointPaths.Add(new WaypointPath() {startId = objects[0].waypointID.data, endId = objects[objects.Count- 1].waypointID.data });
        }

        public class WaypointPath
        {
            public int startId { get; set; }
            public int endId { get; set; }
            public WaypointPath()
            {

            }
            public WaypointPath(BinaryReader br)
            {
                startId = br.ReadInt32();
                endId = br.ReadInt32();
            }
            public void SaveData(BinaryWriter bw)
            {
                bw.Write(startId);
                bw.Write(endId);
            }
        }
    }
}
