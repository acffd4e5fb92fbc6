/*
 * Keeps a Risc mark on a victim and turns its stacks into extra damage. SlayerPassive calls Add
 * after qualifying hits, which attaches this component once and registers it for the victim's
 * incoming damage. Later non-primary skill hits are then multiplied through HitBonus.Raise, whose
 * postfix restores the damage after the hit. The fields remember which user and ability use last
 * spent stacks, so CashedIn and the later hits of that use reuse one snapshot.
 */
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;

namespace SlayerMod
{
    // A stacking mark on the victim. Primary hits build it; other skill hits
    // of the same user spend it once per ability use and carry the bonus on
    // every hit of that use.
    public class Risc : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        internal const DamageSource SkillSources =
            DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special;

        private float _bonus = 1f;
        private CharacterBody _body;
        private SlayerPassive _user;
        private int _use;

        private static float PerStack => Balance.Percent("risc.damage_bonus_percent_per_stack", 0.10f);
        private static int MaxStacks => Balance.Count("risc.max_stacks", 10);
        private static int SpentPerUse => Balance.Count("risc.stacks_used_up_per_hit", 5);

        public static bool IsPrimary(DamageInfo info) =>
            (info.damageType.damageSource & SkillSources) == DamageSource.Primary;

        // Primary always builds; other skill hits build only for users that
        // set RiscPerHit.
        public static bool Builds(DamageInfo info, SlayerPassive user) =>
            IsPrimary(info) || user.RiscPerHit > 0 && (info.damageType.damageSource & SkillSources) != 0;

        public static float Bonus(CharacterBody body)
        {
            if (!body) return 1f;
            // Stacks above MaxStacks are ignored: if PerStack is 0.10, 7 stacks give 1.7 and 14
            // stacks give 2.0.
            return 1f + PerStack * Mathf.Min(body.GetBuffCount(SlayerContent.RiscBuff), MaxStacks);
        }

        public static float CashedIn(CharacterBody victim, SlayerPassive user)
        {
            var risc = victim.GetComponent<Risc>();
            // Returns the snapshot only while the user's current ability use is the one that spent
            // it; otherwise 1.
            return risc && user && risc._user == user && risc._use == user.AbilityUse ? risc._bonus : 1f;
        }

        public static void Add(CharacterBody victim, int stacks)
        {
            if (!victim.GetComponent<Risc>())
            {
                var mark = victim.gameObject.AddComponent<Risc>();
                mark._body = victim;
                victim.healthComponent.AddOnIncomingDamageServerReceiver(mark);
            }
            int stock = victim.GetBuffCount(SlayerContent.RiscBuff);
            // Example: 9 stacks plus 5 gives 10 when MaxStacks is 10.
            victim.SetBuffCount(SlayerContent.RiscBuff.buffIndex, Mathf.Min(MaxStacks, stock + stacks));
        }

        public void OnIncomingDamageServer(DamageInfo info)
        {
            var user = StriveFighter.OwnAttack(info) ? info.attacker.GetComponent<SlayerPassive>() : null;
            if (!user || !user.UsesRisc || (info.damageType.damageSource & SkillSources) == 0) return;
            // Primary hits only build stacks, so they take no bonus here.
            if (IsPrimary(info)) return;
            if (user.RiscPerHit > 0)
            {
                // Users that build Risc per hit take the bonus without
                // spending any stacks.
                HitBonus.Raise(info, Bonus(_body));
                return;
            }
            // The bonus is read before stacks are taken away: with 8 stacks and 5 spent, this use
            // gets 1.8 and 3 remain; with 3 stacks the count drops to 0.
            if (user != _user || user.AbilityUse != _use)
            {
                _user = user;
                _use = user.AbilityUse;
                _bonus = Bonus(_body);
                _body.SetBuffCount(SlayerContent.RiscBuff.buffIndex,
                    Mathf.Max(0, _body.GetBuffCount(SlayerContent.RiscBuff) - SpentPerUse));
            }
            HitBonus.Raise(info, _bonus);
        }
    }
}
