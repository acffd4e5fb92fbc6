using HarmonyLib;
using RoR2;
using System.Collections.Generic;

namespace SlayerMod
{
    // Raises damageInfo.damage for a single TakeDamageProcess call: the
    // prefix (and Risc) raise it, the postfix puts the original value back.
    public static class HitBonus
    {
        // Each raised DamageInfo with the damage it had before the raise.
        private static readonly List<(DamageInfo, float)> Raised = new List<(DamageInfo, float)>();

        public static void Hook()
        {
            // Patched by method name; renaming it in the game makes the lookup fail.
            var original = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            new Harmony("com.garnenor.slayer.hitbonus").Patch(original,
                prefix: new HarmonyMethod(typeof(HitBonus), nameof(AgainstBosses)),
                postfix: new HarmonyMethod(typeof(HitBonus), nameof(PutBack)));
        }

        public static void Raise(DamageInfo info, float bonus)
        {
            // Several raises on the same DamageInfo multiply, and each entry keeps the damage from
            // just before its own raise.
            Raised.Add((info, info.damage));
            info.damage *= bonus;
        }

        // Boss here means boss-or-champion.
        static void AgainstBosses(HealthComponent __instance, DamageInfo damageInfo)
        {
            var victim = __instance.body;
            if (!victim || (!victim.isBoss && !victim.isChampion) || !StriveFighter.OwnAttack(damageInfo)) return;
            var user = damageInfo.attacker.GetComponent<SlayerPassive>();
            if (!user || user.BossDamage == 1f) return;
            // The masked source must equal BossDamageSource exactly, not merely overlap it.
            if ((damageInfo.damageType.damageSource & Risc.SkillSources) != user.BossDamageSource) return;
            Raise(damageInfo, user.BossDamage);
        }

        static void PutBack(DamageInfo damageInfo)
        {
            // Walking back to front keeps indices valid, and the earliest entry is restored last,
            // so damage ends at its value before any raise.
            for (int i = Raised.Count - 1; i >= 0; i--)
                if (Raised[i].Item1 == damageInfo)
                {
                    damageInfo.damage = Raised[i].Item2;
                    Raised.RemoveAt(i);
                }
        }
    }
}
