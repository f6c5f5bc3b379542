// Namespaces that files of this library import with `using` lines. Only RMGlib.Core.Assets holds a
// type: the base of Assets.Object that `Assets.Object` binds to inside the RMGlib.Core namespaces.

namespace RA3Map.Assets
{
}

namespace RA3Map.Utility
{
}

namespace RMGlib.Utility
{
}

namespace RMGlib.Core.MapConstructor
{
}

namespace Utility.Serializer
{
}

namespace Assets.AssetUtility
{
}

namespace RMGlib.Core.Assets
{
    using System.IO;

    /// <summary>
    /// A map object: Assets.Object is the one kind there is.
    /// </summary>
    public abstract class Object : global::Assets.MajorAsset
    {
        public string typeName;

        protected Object()
        {
        }

        protected Object(BinaryReader br) : base(br)
        {
        }
    }
}
