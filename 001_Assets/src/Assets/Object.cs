/*
 * Holds one placed map object as its own chunk. Reading takes position, angle, flags and type
 * name, then the property list, and picks the known properties out into typed fields. The angle is
 * held in degrees and converted from and to radians at the file boundary. Register records the
 * chunk name and then every property name, so each has an ID before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    /// <summary>
    /// A map object chunk. Body: position (three floats), angle in radians (float), int32 flags,
    /// the type name, then the property list. In memory the angle is in degrees.
    /// </summary>
    public class Object : RMGlib.Core.Assets.Object
    {
        public enum WaypointType
        {
            Normal,
            Portal,
        }

        public Vec3D position;
        /// <summary>
        /// Degrees.
        /// </summary>
        public float angle;
        public int flags;

        public SubAsset<string> uniqueID;
        public SubAsset<string> originalOwner;
        public SubAsset<string> waypointName;
        public SubAsset<string> waypointTypeOption;
        public SubAsset<string> waypointPathLabel1;
        public SubAsset<string> waypointPathLabel2;
        public SubAsset<string> waypointPathLabel3;
        public SubAsset<int> waypointID;
        public SubAsset<WaypointType> waypointType;

        /// <summary>
        /// Built objects have flags 0, no properties and null property fields, as only the reading
        /// constructor fills them.
        /// </summary>
        public Object(string typeName, Vec3D position, float angle)
        {
            this.typeName = typeName;
            this.position = position;
            this.angle = angle;
        }

        public Object(string typeName, Vec3D position) : this(typeName, position, 0)
        {
        }

        public Object(string typeName, Vec2D position) : this(typeName, (Vec3D)position, 0)
        {
        }

        public Object(BinaryReader br) : base(br)
        {
            position = new Vec3D(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            // Radians to degrees: a stored 1.5708 becomes about 90.
            angle = (float)(br.ReadSingle() * 180 / Math.PI);
            flags = br.ReadInt32();
            typeName = IOUtility.ReadString(br);
            SubAsset.ReadList(br, namedSubAssets);

            // A property that is missing, or stored with another value type, leaves its field
            // null.
            uniqueID = namedSubAssets.GetValueOrDefault("uniqueID") as SubAsset<string>;
            originalOwner = namedSubAssets.GetValueOrDefault("originalOwner") as SubAsset<string>;
            waypointName = namedSubAssets.GetValueOrDefault("waypointName") as SubAsset<string>;
            waypointTypeOption = namedSubAssets.GetValueOrDefault("waypointTypeOption") as SubAsset<string>;
            waypointPathLabel1 = namedSubAssets.GetValueOrDefault("waypointPathLabel1") as SubAsset<string>;
            waypointPathLabel2 = namedSubAssets.GetValueOrDefault("waypointPathLabel2") as SubAsset<string>;
            waypointPathLabel3 = namedSubAssets.GetValueOrDefault("waypointPathLabel3") as SubAsset<string>;
            waypointID = namedSubAssets.GetValueOrDefault("waypointID") as SubAsset<int>;
            // The type is stored as an int property and exposed as a WaypointType; a number with
            // no enum member is kept as that number.
            if (namedSubAssets.GetValueOrDefault("waypointType") is SubAsset<int> type)
                waypointType = new SubAsset<WaypointType>("waypointType", (WaypointType)type.data, namedSubAssets);
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(position.x);
            bw.Write(position.y);
            bw.Write(position.z);
            // Degrees back to radians, so 90 is written as about 1.5708; float rounding can make a
            // saved angle differ slightly from the one read.
            bw.Write((float)(angle * Math.PI / 180));
            bw.Write(flags);
            IOUtility.WriteString(bw, typeName);
            SubAsset.SaveList(bw, namedSubAssets);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            // Property names are registered after the chunk name, so a new property name gets an
            // ID after it.
            SubAsset.RegisterList(assetContainer, namedSubAssets);
        }

        public override void Default()
        {
        }
    }
}
