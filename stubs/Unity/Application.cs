// Stand-in for UnityEngine.Application: its quitting event, raised once when the host calls Quit.
using System;

namespace UnityEngine
{
    public static partial class Application
    {
        public static event Action quitting;

        // The host calls this when its game ends; it raises quitting once.
        public static void Quit()
        {
            var q = quitting;
            quitting = null;
            q?.Invoke();
        }
    }
}
