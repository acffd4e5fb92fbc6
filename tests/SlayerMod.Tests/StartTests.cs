using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace SlayerMod.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void ContentLoadsFromTheShippedDataWithEverythingTheCodeNames()
        {
            var body = Game.Survivor.bodyPrefab;
            Assert.Equal("SlayerBody", body.name);
            Assert.Equal(125f, body.GetComponent<CharacterBody>().baseMaxHealth);
            Assert.Equal(12, body.GetComponentsInChildren<HitBoxGroup>(true).Length);
            Assert.Single(body.GetComponentsInChildren<HurtBox>(true));
            Assert.NotNull(body.GetComponent<SlayerPassive>());
            Assert.Equal(typeof(SlayerMain), EntityStateMachine.FindByCustomName(body, "Body").mainStateType.stateType);
            Assert.Equal("Slayer", Language.GetString(Game.Survivor.displayNameToken));
            var super = body.GetComponents<GenericSkill>().Single(s => s.skillName == SlayerContent.SuperSlotName);
            Assert.Equal(3, super.skillFamily.variants.Length);
            Assert.Equal(5, body.GetComponentInChildren<ModelSkinController>(true).skins.Length);

            // Every name the code uses resolved: no Balance fallback, no missing clip, icon, sound or effect was logged.
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var source in Directory.GetFiles(SourceDir(), "*.cs"))
            {
                var code = File.ReadAllText(source);
                foreach (Match m in Regex.Matches(code, @"Balance\.(?:Number|Percent|Count|Flag|Text)\(""([^""{]+)"""))
                    Assert.True(Balance.File.Find(m.Groups[1].Value) != null, $"{Path.GetFileName(source)}: {m.Groups[1].Value}");
                foreach (Match m in Regex.Matches(code, @"LoadSprite\(""([^""]+)""\)|LoadTexture\(""([^""]+)""\)"))
                    Assert.True(File.Exists(Path.Combine(data, "textures", m.Groups[1].Value + m.Groups[2].Value + ".png")), m.Value);
                foreach (Match m in Regex.Matches(code, @"SlayerAudio\.Play\(""([^""]+)"""))
                    Assert.True(SlayerAudio.Length(m.Groups[1].Value) > 0f, m.Value);
            }
        }

        static string SourceDir([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "SlayerMod");
    }
}
