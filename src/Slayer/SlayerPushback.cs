/*
 * Reduces the pushback on the local player while they attack or block, in proportion to their
 * Slayer skill. It does this by rewriting ApplyPushback's arguments before the original method
 * runs.
 */
using HarmonyLib;
using UnityEngine;

namespace Slayer
{
    internal static class SlayerPushback
    {
        public static void Initialize()
        {
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
        private static class PushbackPatch
        {
            private static void Prefix(Character __instance, ref Vector3 dir, ref float pushForce)
            {
                if (!SlayerConfig.PushbackResistanceEnabled.Value)
                    return;

                Player player = __instance as Player;
                if (player == null)
                    return;

                // Only apply to local player
                if (player != Player.m_localPlayer)
                    return;

                float skillFactor = player.GetSkillFactor(Slayer.SlayerType);
                // Example: a skill factor of 0.25 with the default amount of 2 gives resistance
                // 0.5. pushForce is then halved while attacking and multiplied by 0.75 while
                // blocking, and left unchanged in any other state.
                float resistance = Mathf.Clamp01(skillFactor * SlayerConfig.PushbackResistanceAmount.Value);

                if (player.InAttack())
                {
                    ApplyResistance(ref dir, ref pushForce, resistance);
                }
                else if (player.IsBlocking())
                {
                    ApplyResistance(ref dir, ref pushForce, resistance * 0.5f);
                }
            }

            private static void ApplyResistance(ref Vector3 dir, ref float pushForce, float resistance)
            {
                float multiplier = 1f - resistance;
                pushForce = pushForce * multiplier;

                // This is reached only at a full resistance of 1, where the direction is also
                // zeroed so that no push is left.
                if (multiplier <= 0f)
                {
                    pushForce = 0f;
                    dir = Vector3.zero;
                }
            }
        }
    }
}
