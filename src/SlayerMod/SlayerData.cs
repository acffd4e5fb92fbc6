using System.Collections.Generic;

namespace SlayerMod {
    /// <summary>Geometry and clips of the mod's character, as plain data.</summary>
    public static class SlayerData {
        /// <summary>The character loaded as the player.</summary>
        public static CharacterData Slayer { get; private set; }
        /// <summary>
        /// Parts and Clips throw until Load has run, since Slayer is null before that.
        /// </summary>
        public static Dictionary<string, PartData> Parts => Slayer.Parts;
        public static Dictionary<string, ClipData> Clips => Slayer.Clips;

        public static void Load(string dataDir) => Slayer = CharacterData.Load(dataDir);
    }
}
