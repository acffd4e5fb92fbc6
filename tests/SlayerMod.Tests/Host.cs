using System.Collections.Generic;
using RoR2Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlayerMod.Tests
{
    /// <summary>The game as RoR2Host runs it: the plug-in loads once; each test starts on a fresh stage and keeps the report lines.</summary>
    public abstract class HostTest
    {
        protected readonly Game Game = Game.Instance;
        protected readonly List<string> Lines = new List<string>();

        protected HostTest()
        {
            Game.Reset();
            Game.Print = Lines.Add;
        }
    }
}
