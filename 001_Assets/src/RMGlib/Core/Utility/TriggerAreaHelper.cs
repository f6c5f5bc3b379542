using Assets;
using Utility;

namespace RMGlib.Core.Utility
{
    public static class TriggerAreaHelper
    {
        /// <summary>
        /// Points are in world units. Each new area takes the next number of the shared
        /// TriggerArea.count as its id.
        /// </summary>
        public static TriggerArea create(string name, Vec2D[] points)
        {
            return new TriggerArea()
            {
                name = name,
                id = TriggerArea.count++,
                points = points
            };
        }
    }
}
