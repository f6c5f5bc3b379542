// The base of Assets.Object, the type that `Assets.Object` binds to inside the RMGlib.Core namespaces.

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
