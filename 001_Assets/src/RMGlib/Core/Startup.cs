/*
 * Offers an async Invoke that ignores its parameter and returns a constant string; having no
 * await, it finishes synchronously.
 */
using System.Threading.Tasks;

namespace RMGlib.Core
{
    public class Startup
    {
        public async Task<object> Invoke(string parameter)
        {
            return "taskResult";
        }
    }
}
