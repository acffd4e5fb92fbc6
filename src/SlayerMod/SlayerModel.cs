/*
 * Holds the one CharacterModelKit for the loaded character and passes texture, sprite, skin, build
 * and bone lookups on to it. Init must run after SlayerData.Load, because the kit takes
 * SlayerData.Slayer when it is constructed. It must also run before any other member here, since
 * each of them goes through Kit.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SlayerMod {
    /// <summary>The Slayer's rig and clothing — a thin face over CharacterModelKit.</summary>
    public static class SlayerModel {
        public static readonly (string tag, string nameToken)[] Palettes = {
            ("albedo_01", "SLAYER_SKIN_01"),
            ("albedo_04", "SLAYER_SKIN_04"), ("albedo_08", "SLAYER_SKIN_08"),
            ("albedo_11", "SLAYER_SKIN_11"), ("albedo_16", "SLAYER_SKIN_16"),
        };

        public static CharacterModelKit Kit { get; private set; }

        public static void Init(string dataDir, Material template) {
            CharacterModelKit.Template = template;
            // Only materials ending in _base or _base2 get a skin, so the build leaves out every
            // other section that is not a decal. The palette suffix is appended to the returned
            // "albedo_", giving for example "albedo_01".
            Kit = new CharacterModelKit(dataDir, SlayerData.Slayer, "matSlayer", material => {
                if (!material.EndsWith("_base") && !material.EndsWith("_base2")) return null;
                return "albedo_";
            });
        }

        public static Texture2D LoadTexture(string name, bool linear = false, bool compress = true) =>
            Kit.LoadTexture(name, linear, compress);
        public static Sprite LoadSprite(string name) => Kit.LoadSprite(name);
        /// <summary>
        /// The argument is a full texture name such as "albedo_04".
        /// </summary>
        public static Material Skin(string palette) => Kit.Skin(palette);
        /// <summary>
        /// Builds with the first palette: stripping "albedo_" from "albedo_01" leaves the suffix
        /// "01".
        /// </summary>
        public static GameObject Build(string name, Transform parent, List<CharacterModel.RendererInfo> rendererInfos) =>
            Kit.Build(name, parent, rendererInfos, Palettes[0].tag.Replace("albedo_", ""));
        public static Transform FindBone(GameObject model, string partAndBone) => CharacterModelKit.FindBone(model, partAndBone);
    }
}
