using System.IO;

namespace Assets
{
    /// <summary>
    /// A wave area, laid out as a river: int32 id, name, int32 point count, the points.
    /// </summary>
    class StandingWaveArea : RiverArea
    {
        public StandingWaveArea(BinaryReader br) : base(br)
        {
        }
    }
}
