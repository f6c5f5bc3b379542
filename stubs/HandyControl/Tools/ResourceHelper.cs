// Stand-in for the unserved package HandyControl: looks a resource up in the running application's resources.
using System.Windows;

namespace HandyControl.Tools;

public static class ResourceHelper
{
    public static T? GetResource<T>(string key)
    {
        if (Application.Current?.TryFindResource(key) is T resource)
        {
            return resource;
        }

        return default;
    }
}
