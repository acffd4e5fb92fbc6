/*
 * Sets up the fighter when the plugin loads. Awake registers the content pack built from the data
 * folder beside the DLL, installs the damage, network, hover and hit-bonus hooks, loads the haiku
 * text and subscribes ApplyTokens. Tokens maps language tokens to on-screen text read from
 * Balance, plus fixed loadout and skin labels. The static constructor adds keyword tips, and
 * ApplyTokens writes the whole map into the game's languages.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;

namespace SlayerMod
{
    [BepInPlugin(Guid, "Slayer", "1.0.15")]
    public class SlayerPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.garnenor.slayer";
        public static ManualLogSource Log;

        void Awake()
        {
            // Set before anything else in Awake, so Log is assigned for every call that follows.
            Log = Logger;
            // Relative to the DLL.
            string dataDir = Path.Combine(Path.GetDirectoryName(Info.Location), "data");
            // A new SlayerContent is handed over each time the content manager collects providers.
            ContentManager.collectContentPackProviders += add => add(new SlayerContent(dataDir));
            // ApplyTokens runs after the initial load and again on each language change, rewriting
            // the tokens each time.
            Language.onCurrentLanguageChanged += ApplyTokens;
            RoR2Application.onLoad += ApplyTokens;
            StriveFighter.HookDamage();
            SlayerNet.Hook();
            HoverColumns.Hook();
            // Installs the patch whose postfix restores damage raised by Risc and the boss bonus.
            HitBonus.Hook();
            SlayerHaiku.Load(dataDir);
        }

        /// <summary>
        /// The Balance.Text calls run once, when the class initializes; ApplyTokens writes these
        /// stored strings, not fresh reads.
        /// </summary>
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            ["SLAYER_BODY_NAME"] = Balance.Text("character.name"),
            ["SLAYER_BODY_SUBTITLE"] = Balance.Text("character.subtitle"),
            ["SLAYER_DESCRIPTION"] = Balance.Text("character.description"),
            ["SLAYER_OUTRO_FLAVOR"] = Balance.Text("character.outro_win"),
            ["SLAYER_OUTRO_FAILURE"] = Balance.Text("character.outro_loss"),
            ["SLAYER_BODY_LORE"] = Balance.Text("character.lore"),
            ["SLAYER_PASSIVE_NAME"] = Balance.Text("passive.name"),
            ["SLAYER_PASSIVE_DESC"] = Balance.Text("passive.description"),
            ["SLAYER_GENTLEMAN_NAME"] = Balance.Text("primary.name"),
            ["SLAYER_GENTLEMAN_DESC"] = Balance.Text("primary.description"),
            ["SLAYER_MAPPA_NAME"] = Balance.Text("secondary_options[0].name"),
            ["SLAYER_MAPPA_DESC"] = Balance.Text("secondary_options[0].description"),
            ["SLAYER_WINGS_NAME"] = Balance.Text("secondary_options[1].name"),
            ["SLAYER_WINGS_DESC"] = Balance.Text("secondary_options[1].description"),
            ["SLAYER_ALLDEAD_NAME"] = Balance.Text("super_options[1].name"),
            ["SLAYER_ALLDEAD_DESC"] = Balance.Text("super_options[1].description"),
            ["SLAYER_DANDY_NAME"] = Balance.Text("utility.name"),
            ["SLAYER_DANDY_DESC"] = Balance.Text("utility.description"),
            ["SLAYER_PILEBUNKER_NAME"] = Balance.Text("utility.follow_ups[0].name"),
            ["SLAYER_PILEBUNKER_DESC"] = Balance.Text("utility.follow_ups[0].description"),
            ["SLAYER_ITSLATE_NAME"] = Balance.Text("utility.follow_ups[1].name"),
            ["SLAYER_ITSLATE_DESC"] = Balance.Text("utility.follow_ups[1].description"),
            ["SLAYER_SWEEP_NAME"] = Balance.Text("utility.follow_ups[2].name"),
            ["SLAYER_SWEEP_DESC"] = Balance.Text("utility.follow_ups[2].description"),
            ["SLAYER_HAMMER_NAME"] = Balance.Text("utility.follow_ups[3].name"),
            ["SLAYER_HAMMER_DESC"] = Balance.Text("utility.follow_ups[3].description"),
            ["SLAYER_UNIVERSE_NAME"] = Balance.Text("special.name"),
            ["SLAYER_UNIVERSE_DESC"] = Balance.Text("special.description"),
            ["SLAYER_SUPER_NAME"] = Balance.Text("super_options[0].name"),
            ["SLAYER_SUPER_DESC"] = Balance.Text("super_options[0].description"),
            ["SLAYER_LASTHORIZON_NAME"] = Balance.Text("super_options[2].name"),
            ["SLAYER_LASTHORIZON_DESC"] = Balance.Text("super_options[2].description"),
            ["SLAYER_LOADOUT_SUPER"] = "Super",
            ["SLAYER_SKIN_01"] = "Color 1",
            ["SLAYER_SKIN_04"] = "Color 4",
            ["SLAYER_SKIN_08"] = "Color 8",
            ["SLAYER_SKIN_11"] = "Color 11",
            ["SLAYER_SKIN_16"] = "Color 16",
        };

        // Keyword tips for the follow-ups, the Universe buff and Risc.
        static SlayerPlugin()
        {
            // The static constructor body runs after the Tokens initializer, so the dictionary
            // exists; the indexer overwrites any key already present.
            void Keyword(string key, string title, string body) =>
                Tokens[key] = $"<style=cKeywordName>{title}</style><style=cSub>{body}</style>";
            // input/name/description read from Balance like every other
            // on-screen line, so balancing a follow-up updates its tip too.
            void FollowUp(string key, string path) =>
                Keyword(key, Balance.Text(path + ".name") + " (" + Balance.Text(path + ".input") + ")", Balance.Text(path + ".description"));
            FollowUp("SLAYER_KEYWORD_PILEBUNKER", "utility.follow_ups[0]");
            FollowUp("SLAYER_KEYWORD_ITSLATE", "utility.follow_ups[1]");
            FollowUp("SLAYER_KEYWORD_SWEEP", "utility.follow_ups[2]");
            FollowUp("SLAYER_KEYWORD_HAMMER", "utility.follow_ups[3]");
            Keyword("SLAYER_KEYWORD_UNIVERSE",
                Balance.Text("universe_buff.name"),
                Balance.Text("universe_buff.description"));
            Keyword("SLAYER_KEYWORD_RISC",
                Balance.Text("risc.name"),
                Balance.Text("risc.description"));
        }

        static void ApplyTokens()
        {
            // English is written as well as the current language, so the English table holds the
            // tokens too. The null check skips a language that isn't set, and writing English
            // twice when it is current changes nothing.
            foreach (var lang in new[] { Language.english, Language.currentLanguage })
                if (lang != null)
                    foreach (var kv in Tokens) lang.SetStringByToken(kv.Key, kv.Value);
        }
    }
}
