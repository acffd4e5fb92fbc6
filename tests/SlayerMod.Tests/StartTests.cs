/*
 * Tests for the Slayer survivor mod, run against a hosted game through the HostTest base. Each
 * test drives the game with the Game helpers (Spawn, Wait, Tick, Press, Move, Hurt) and then
 * checks components, states, positions or the log text collected in Lines. The tests cover content
 * loading, the select screen, the spawn entry, animation clips, death, balance lookups, clip
 * timelines, rig posing and the texture cache. Tests that change shared static data, such as a
 * language token, a clip's pose array or the console writer, put it back in finally blocks so
 * later tests see the stock values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SlayerMod.Tests
{
    /// <summary>
    /// Game and Lines come from HostTest; Lines holds the text the game helpers log, and the
    /// assertions match it by exact content or suffix.
    /// </summary>
    public class StartTests : HostTest
    {
        [Fact]
        public void ContentLoadsFromTheShippedDataWithEverythingTheCodeNames()
        {
            var body = Game.Survivor.bodyPrefab;
            Assert.Equal("SlayerBody", body.name);
            Assert.Equal(125f, body.GetComponent<CharacterBody>().baseMaxHealth);
            // Passing true counts components on inactive children too, so twelve hit box groups
            // must exist whether or not they are enabled.
            Assert.Equal(12, body.GetComponentsInChildren<HitBoxGroup>(true).Length);
            Assert.Single(body.GetComponentsInChildren<HurtBox>(true));
            Assert.NotNull(body.GetComponent<SlayerPassive>());
            Assert.Equal(typeof(SlayerMain), EntityStateMachine.FindByCustomName(body, "Body").mainStateType.stateType);
            // Single throws unless exactly one skill slot carries the super slot name.
            var super = body.GetComponents<GenericSkill>().Single(s => s.skillName == SlayerContent.SuperSlotName);
            Assert.Equal(3, super.skillFamily.variants.Length);
            Assert.Equal(5, body.GetComponentInChildren<ModelSkinController>(true).skins.Length);
            // Describe writes the survivor summary into Lines, which the next two asserts search
            // for whole lines.
            Game.Describe();
            Assert.Contains("Survivor: Slayer, Vampire Brawler", Lines);
            Assert.Contains("  SlayerSuperChoice: Mappa Punch | All Dead | Last Horizon", Lines);

            // Every name the code uses resolves: Balance paths, tokens, icons, sounds, clips and effects.
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            // Seeds the token list with every skill's keyword, name and description tokens from
            // all content packs; the source scan below adds more.
            var tokens = ContentManager.allContentPacks.SelectMany(p => p.skillDefs)
                .SelectMany(d => d.keywordTokens.Append(d.skillNameToken).Append(d.skillDescriptionToken)).ToList();
            // SourceDir resolves the mod's source folder from this test file's own path, so the
            // scan reads the code as it sits next to the tests.
            foreach (var source in Directory.GetFiles(SourceDir(), "*.cs"))
            {
                var code = File.ReadAllText(source);
                string Where(Match m) => $"{Path.GetFileName(source)}: {m.Value}";
                // Captures the first string argument of each Balance getter; a literal that
                // contains a brace does not match and is not checked.
                foreach (Match m in Regex.Matches(code, @"Balance\.(?:Number|Percent|Count|Flag|Text)\(""([^""{]+)"""))
                    Assert.True(Balance.File.Find(m.Groups[1].Value) != null, Where(m));
                // Only one of the two groups captures, and the other is empty, so concatenating
                // them gives the name: LoadSprite("icon") looks for data/textures/icon.png.
                foreach (Match m in Regex.Matches(code, @"LoadSprite\(""([^""]+)""\)|LoadTexture\(""([^""]+)""\)"))
                    Assert.True(File.Exists(Path.Combine(data, "textures", m.Groups[1].Value + m.Groups[2].Value + ".png")), Where(m));
                // A sound name counts as present when SlayerAudio reports a length above zero for
                // it.
                foreach (Match m in Regex.Matches(code, @"""((?:SE_|vsly|xvsly|xIK_)\w+)"""))
                    Assert.True(SlayerAudio.Length(m.Groups[1].Value) > 0f, Where(m));
                // SLAYER_ literals that end in an underscore are left out of the token check.
                tokens.AddRange(Regex.Matches(code, @"""(SLAYER_[A-Z0-9_]+)""").Select(m => m.Groups[1].Value).Where(t => !t.EndsWith("_")));
                // Clips the states and the rig play; the airborne ones are a prefix and Rise or Fall.
                foreach (Match m in Regex.Matches(code, @"(?:Clip =>|SetLocomotion\(|PlayAction\(|string pose =)[^;]*"))
                    foreach (Match n in Regex.Matches(m.Value, @"""(\w+)"""))
                        foreach (var clip in m.Value.StartsWith("string pose") ? new[] { n.Groups[1].Value + "Rise", n.Groups[1].Value + "Fall" }
                                 : n.Value is "\"Rise\"" or "\"Fall\"" ? [] : new[] { n.Groups[1].Value })
                            Assert.True(SlayerData.Clips.ContainsKey(clip), $"{Where(m)}: {clip}");
                // Effects: names the code plays, sequences, broadcasts or compares.
                foreach (Match m in Regex.Matches(code, @"(?<=(?:[(:?=])\s*)""((?:cmn|sly)_\w+)"""))
                {
                    // Play must return a live object, which Unity's bool conversion checks;
                    // destroying it at once keeps each loop pass from leaving effects in the
                    // scene.
                    var effect = SlayerVfx.Play(m.Groups[1].Value, Vector3.zero, Quaternion.identity);
                    Assert.True(effect, Where(m));
                    Object.DestroyImmediate(effect.gameObject);
                }
            }
            // The check relies on an unresolved token coming back unchanged from GetString; each
            // distinct token is checked once.
            foreach (var token in tokens.Where(t => t.StartsWith("SLAYER_")).Distinct())
                Assert.NotEqual(token, Language.GetString(token));
        }

        [Fact]
        public void SelectShowsTheDisplayAndItsSkinsAndSplitsADescriptionTooTallForTheScreen()
        {
            // Four copies of one sentence make a paragraph; the token below gets two paragraphs
            // and then three joined as one long paragraph.
            var paragraph = string.Join(" ", Enumerable.Repeat("Each hit heals the Slayer a little.", 4));
            Language.currentLanguage.SetStringByToken("SLAYER_GENTLEMAN_DESC", paragraph + "\n\n" + paragraph + "\n\n" + paragraph + " " + paragraph + " " + paragraph);
            // Resetting the language in finally drops the overridden description even if Select
            // throws.
            try { Game.Select(); }
            finally { Language.SetCurrentLanguage("en"); }
            // The skins are listed in order, so skin index 3 is Color 11.
            Assert.Contains(Lines, l => l.EndsWith("select  skins: Color 1, Color 4, Color 8, Color 11, Color 16"));
            Assert.Contains(Lines, l => l.EndsWith("select  display plays entry"));
            // 300 wide at 16 is a 35-letter sentence a line: 22 lines, 422 high. At 201 wide (two columns) it is 614 high;
            // split after the second paragraph: 250 + 29 headroom = 278, and 614 - 278 + 29 = 365 fits at full size.
            Assert.Contains(Lines, l => l.EndsWith("SkillStrip MercBodyPrimary: font 16, columns 278 and 365 high"));
            Assert.Contains(Lines, l => l.EndsWith("SkillStrip MercBodyUtility: font 16, one column 58 high"));
            // Exactly five skill strips are logged, one per strip laid out.
            Assert.Equal(5, Lines.Count(l => l.Contains("SkillStrip")));

            // Where the game's layout sizes the text, its rect keeps the widened column until the layout rebuilds after
            // LateUpdate: another too-tall description hovered straight after is still split from the base 300.
            var layout = Object.FindObjectsOfType<UnityEngine.UI.LayoutElement>().Single(l => l.enabled);
            var rect = (RectTransform)layout.transform;
            // With both anchors at the centre, sizeDelta sets the rect's width directly, pinning
            // it to the widened column width.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(layout.preferredWidth, 0f);
            // Changing the text makes the description lay out again while the rect still holds the
            // wide column.
            layout.GetComponent<TMPro.TMP_Text>().text += " Again.";
            EngineLoop.Frame();
            // After one frame the element stays enabled, and its preferred width must equal this
            // value.
            Assert.Equal((true, 430f), (layout.enabled, layout.preferredWidth));
        }

        [Fact]
        public void SpawnWearsTheLoadoutAndEntryLiftsTheSlayerInBatFormAndDropsItOnceTheFadeClears()
        {
            // Secondary 1 is the wings, super 2 is the third variant, Last Horizon, and skin 3 is
            // Color 11, which the material name below matches.
            var slayer = Game.Spawn(secondary: 1, super: 2, skin: 3);
            var slots = slayer.GetComponents<GenericSkill>();
            Assert.Equal("SlayerWings", slayer.skillLocator.secondary.skillDef.skillName);
            Assert.Equal("SlayerLastHorizonPick", slots.Single(s => s.skillName == SlayerContent.SuperSlotName).skillDef.skillName);
            var model = slayer.modelLocator.modelTransform;
            Assert.Equal("matSlayer_albedo_11", model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterial.name);
            var rig = model.GetComponent<SlayerRig>();

            // Shortly after spawning, the body runs the bat entry, held up at a height of 35.
            Game.Wait(0.05f);
            Assert.IsType<SlayerBatEntry>(EntityStateMachine.FindByCustomName(slayer.gameObject, "Body").state);
            Assert.Equal(35f, slayer.transform.position.y, 1);
            // The 50 damage must not reduce health during the entry, so it stays at the 125 base.
            Game.Hurt(50f);
            Game.Wait(0.1f);
            Assert.Equal(125f, slayer.healthComponent.health);
            // A zero root scale hides the rig while it is in bat form.
            Assert.Equal(Vector3.zero, rig.Root.localScale);
            Assert.True(slayer.transform.position.y < 34f, "falls once the fade is below 0.95");

            // After the drop the body stands on the ground in the main state without the
            // invincibility buff; the rig scale comes back one short wait later.
            Game.Wait(1.6f);
            Assert.Equal(0f, slayer.transform.position.y);
            Assert.IsType<SlayerMain>(EntityStateMachine.FindByCustomName(slayer.gameObject, "Body").state);
            Assert.False(slayer.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Game.Wait(0.1f);
            Assert.Equal(Vector3.one, rig.Root.localScale);
        }

        [Fact]
        public void EntryDropsAfterTwoAndAHalfSecondsWhenTheScreenStaysBlack()
        {
            var slayer = Game.Spawn();
            float fallsAt = 0f;
            // fallsAt stays zero until the drop is seen, which also ends the loop; if no drop
            // comes within 3 seconds it stays zero and InRange fails.
            for (float t = 0f; t < 3f && fallsAt == 0f; t += Time.fixedDeltaTime)
            {
                // The fade is forced to full black before every tick so the entry never sees it
                // clear.
                FadeToBlackManager.fadeAmount = 1f;
                Game.Tick();
                if (slayer.transform.position.y < 34.5f) fallsAt = t;
            }
            Assert.InRange(fallsAt, 2.45f, 2.55f);
        }

        [Fact]
        public void LocomotionPlaysIdleWalkWalkbackDashAndAJumpsRiseFallAndLanding()
        {
            var slayer = Game.Spawn();
            var rig = slayer.modelLocator.modelTransform.GetComponent<SlayerRig>();
            Game.Wait(2f);
            Assert.Equal("idle", Game.Clip(rig));

            // Walking at 7 m/s plays the 3.2 m/s walk at 2.19 times.
            Game.Move(Vector3.forward);
            Game.Wait(0.5f);
            // The rate is rounded to two places so the float comparison is exact.
            Assert.Equal(("walk", 2.19f), (Game.Clip(rig), MathF.Round(Game.Rate(rig), 2)));
            // Aim mode after a punch keeps the facing: walking away from it is walking back.
            Game.Press("primary");
            Game.Move(-Vector3.forward);
            Game.Wait(0.5f);
            Assert.Equal(("walkback", 2.19f), (Game.Clip(rig), MathF.Round(Game.Rate(rig), 2)));

            Game.Move(Vector3.forward);
            // Sprinting forward plays the dash clip and hides the rig root with a zero scale.
            Game.Press("sprint", 1f);
            Assert.Equal("dash", Game.Clip(rig));
            Assert.Equal(Vector3.zero, rig.Root.localScale);

            Game.Move(Vector3.zero);
            Game.Wait(1f);
            Game.Press("jump");
            // The list starts with the clip just after the jump press and gains an entry only when
            // the clip changes, so it records the order of clips, not how long each lasted.
            var clips = new List<string> { Game.Clip(rig) };
            for (int i = 0; i < 300; i++)
            {
                Game.Tick();
                if (Game.Clip(rig) != clips[^1]) clips.Add(Game.Clip(rig));
            }
            Assert.Equal(new[] { "jumpNRise", "jumpNFall", "land", "idle" }, clips);
        }

        [Fact]
        public void DeathHoldsTheDeathClipAndPlaysTheDeathSound()
        {
            var slayer = Game.Spawn();
            var rig = slayer.modelLocator.modelTransform.GetComponent<SlayerRig>();
            Game.Wait(2f);
            // Voices play in real time: once the landing's sounds are done, the death sound is the one voice.
            System.Threading.SpinWait.SpinUntil(() => SlayerAudio.ActiveVoices == 0, 5000);
            Game.Hurt(1000f);
            Game.Tick();
            Assert.IsType<SlayerDeath>(EntityStateMachine.FindByCustomName(slayer.gameObject, "Body").state);
            Assert.Equal(1, SlayerAudio.ActiveVoices);
            Game.Wait(2f);
            Assert.Equal("death", Game.Clip(rig));
            // The death clip must be held on its last frame, one less than its frame count.
            Assert.Equal(SlayerData.Clips["death"].TotalFrames - 1, rig.ActionFrame);
        }

        [Fact]
        public void BalanceGivesTheFileValueElseTheFallbackWithAWarning()
        {
            var path = Path.GetTempFileName();
            // The file gives a number, a percent, a flag, a text and an array of objects, so each
            // getter and an indexed path are exercised.
            File.WriteAllText(path, """{ "a": { "n": 2.6, "pct": 40, "on": true, "name": "Sly", "steps": [ { "x": 1 }, { "x": 7 } ] } }""");
            // Debug.LogWarning writes "[Warning] " lines to the console.
            var log = new StringWriter();
            var console = System.Console.Out;
            // Debug.LogWarning goes through the console writer, which is swapped for the
            // StringWriter below, so only "[Warning] " lines are kept.
            string[] Warnings() => log.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("[Warning] ")).ToArray();
            System.Console.SetOut(log);
            try
            {
                var file = new BalanceFile(path, "Test");
                // Count rounds 2.6 to 3, Percent turns 40 into 0.4, and a.steps[1].x reads the
                // second array element, 7.
                Assert.Equal((2.6f, 7f, 3, 0.4f, true, "Sly"),
                    (file.Number("a.n", 0f), file.Number("a.steps[1].x", 0f), file.Count("a.n", 0), file.Percent("a.pct", 0f), file.Flag("a.on", false), file.Text("a.name")));
                Assert.Empty(Warnings());

                // A missing number warns once and keeps its first fallback; a missing flag warns each time; a missing text is its path.
                Assert.Equal((0.25f, 0.25f, 5f), (file.Percent("a.steps[2].x", 0.25f), file.Percent("a.steps[2].x", 0.9f), file.Number("b", 5f)));
                Assert.Equal((false, false, "a.title"), (file.Flag("a.off", false), file.Flag("a.off", false), file.Text("a.title")));
                // Each warning is cut after its last " at ", leaving the path and the fallback.
                Assert.Equal(new[] { "a.steps[2].x, using 25", "b, using 5", "a.off, using False", "a.off, using False", "a.title" },
                    Warnings().Select(w => w[(w.LastIndexOf(" at ") + 4)..]));

                // A file that can't be read gives every fallback.
                log.GetStringBuilder().Clear();
                var missing = new BalanceFile(path + ".gone", "Test");
                Assert.Equal(3f, missing.Number("a.n", 3f));
                // Creating the unreadable file and the one lookup log two warnings in all.
                Assert.Equal(2, Warnings().Length);
            }
            finally
            {
                System.Console.SetOut(console);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Frame 10 falls in the third row, not the second, so a row's end frame belongs to the
        /// next row. Asking for pose 1, which no row has, gives frame 4, where pose 2 starts;
        /// asking for pose 6 gives the end, 15.
        /// </summary>
        [Theory]
        [InlineData(0f, 0, 0, 0)]
        [InlineData(9.9f, 2, 1, 4)]
        [InlineData(10f, 5, 3, 10)]
        [InlineData(99f, 5, 6, 15)]
        public void ClipsGiveThePoseAtAFrameAndTheFrameOfAPose(float frame, int pose, int asked, int start)
        {
            // Rows "0:4 2:6 5:5" end at frames 4, 10 and 15; past the end the last pose holds.
            var clip = new ClipData { TimelinePose = new[] { 0, 2, 5 }, TimelineEnd = new[] { 4, 10, 15 } };
            Assert.Equal(pose, clip.PoseAtFrame(frame));
            Assert.Equal(start, clip.FrameOfPose(asked));
        }

        [Fact]
        public void TheRigPosesTheBonesFromThePoseAtTheClipsFrame()
        {
            var rig = Game.Spawn().modelLocator.modelTransform.GetComponent<SlayerRig>();
            var clip = SlayerData.Clips["cs"];
            var shared = clip.PartPoses["sly_body"];
            // Each pose holds ten values per bone, so a pose's values for the part start at pose
            // index times this stride.
            int stride = SlayerData.Parts["sly_body"].BoneNames.Length * 10;
            // From the start the bones stand in idle's first pose, not blended from nothing.
            var bone = SlayerModel.FindBone(rig.gameObject, "sly_body." + SlayerData.Parts["sly_body"].BoneNames[1]);
            var idle = SlayerData.Clips["idle"];
            // Offset 17 is the seventh value of the second bone, the one compared with its x
            // scale.
            Assert.Equal(idle.PartPoses["sly_body"][idle.PoseAtFrame(0f) * stride + 17], bone.localScale.x);
            Game.Wait(2f);
            // Editing a clone and restoring the shared array in finally keeps the change out of
            // other tests.
            var marked = (float[])shared.Clone();
            marked[3 * stride + 10] = 0.5f;  // pose 3, the second bone's x
            clip.PartPoses["sly_body"] = marked;
            try
            {
                // The marked value shows only if frame 13 of the clip falls in pose 3.
                rig.PlayAction("cs", 0.01f);
                rig.SetActionFrame(13f);
                Game.Wait(0.1f);
                Assert.Equal(0.5f, bone.localPosition.x);
            }
            finally { clip.PartPoses["sly_body"] = shared; }
        }

        [Fact]
        public void TextureCacheKeepsTheDecodedPictureUntilThePngChanges()
        {
            // A fresh folder name gives the cache entry a name no earlier run has used.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slayer" + Guid.NewGuid().ToString("N")[..8]));
            var png = Path.Combine(dir.FullName, "pic.png");
            var textures = Path.Combine(AppContext.BaseDirectory, "data", "vfx", "tex");
            // The cache file name is built from the folder name, the picture name and the two load
            // flags, both false here.
            var cached = Path.Combine(BepInEx.Paths.CachePath, "Slayer", "textures", dir.Name + "_pic_srgb_raw.bin");
            try
            {
                File.Copy(Path.Combine(textures, "smoke01.png"), png);
                Assert.Equal((4, 4), Size(TextureCache.Load(png, false, false)));
                Assert.True(File.Exists(cached));

                // The next load reads the cache and leaves it be.
                var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Backdating the cache file shows whether a later load rewrote it.
                File.SetLastWriteTimeUtc(cached, old);
                Assert.Equal((4, 4), Size(TextureCache.Load(png, false, false)));
                Assert.Equal(old, File.GetLastWriteTimeUtc(cached));

                // A changed picture is decoded again and cached anew.
                File.Copy(Path.Combine(textures, "burst_anim05.png"), png, true);
                Assert.Equal((8, 4), Size(TextureCache.Load(png, false, false)));
                Assert.NotEqual(old, File.GetLastWriteTimeUtc(cached));

                // A truncated cache is rebuilt from the picture.
                var bytes = File.ReadAllBytes(cached);
                // Cutting off the last eight bytes makes the cache shorter than a full entry; the
                // next load must write it back at full length.
                File.WriteAllBytes(cached, bytes[..^8]);
                Assert.Equal((8, 4), Size(TextureCache.Load(png, false, false)));
                Assert.Equal(bytes.Length, new FileInfo(cached).Length);
            }
            finally
            {
                dir.Delete(true);
                // The cache file lies outside the temporary folder, so it is deleted on its own.
                File.Delete(cached);
            }
        }

        static (int, int) Size(Texture2D texture) => (texture.width, texture.height);

        /// <summary>
        /// CallerFilePath fills in this file's compile-time path; two levels up from the test
        /// project is the root that holds src/SlayerMod.
        /// </summary>
        static string SourceDir([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "SlayerMod");
    }
}
