/*
 * Harmony patches on game methods that forward damage, the first frame of a block, bullet creation
 * and landing to the player's PlayerRelicController. Block also drives the crate-slam feature.
 * Every patch first resolves Player or PlayerRelicController and does nothing when one of them is
 * missing.
 */
using HarmonyLib;
using GallaTro.Compat;
using GallaTro.Relics;
using UnityEngine;

namespace GallaTro.Core
{
    internal static class GallaTroPatches
    {
        /// <summary>
        /// Harmony target resolved at runtime through TargetMethod.
        /// </summary>
        [HarmonyPatch]
        static class HealthHandlerDoDamagePatch
        {
            static System.Reflection.MethodBase TargetMethod()
            {
                // Resolves DoDamage by name through AccessTools when the patch is applied.
                return AccessTools.Method(typeof(HealthHandler), "DoDamage");
            }

            /// <summary>
            /// damage is passed by ref, so any change the controller makes is what the original
            /// method receives.
            /// </summary>
            static bool Prefix(HealthHandler __instance, ref Vector2 damage, bool lethal)
            {
                if (__instance == null) return true;
                Player p = __instance.GetComponent<Player>();
                if (p == null) return true;
                PlayerRelicController rc = p.GetComponent<PlayerRelicController>();
                if (rc == null) return true;
                // A Harmony prefix returning false skips the original DoDamage, so true from the
                // controller cancels this hit entirely.
                if (rc.InterceptIncomingDamage(ref damage, lethal))
                    return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
        static class BlockDoBlockPatch
        {
            static void Postfix(Block __instance, bool firstBlock)
            {
                // Only the first invocation counts, and dead players are ignored.
                if (!firstBlock || __instance == null) return;
                Player p = __instance.GetComponent<Player>();
                if (p == null || !RoundsCompat.IsPlayerAlive(p)) return;
                // Crate slam requires both config flags and a live manager. The relic notification
                // below runs even when those are off.
                if (Config.GallaTroConfig.Enabled && Config.GallaTroConfig.AllowBlockSlam
                    && GallaTroManager.Instance != null)
                    GallaTroManager.Instance.TryBlockSlamCrates(p);
                PlayerRelicController rc = p.GetComponent<PlayerRelicController>();
                if (rc != null) rc.OnPlayerBlock();
            }
        }

        [HarmonyPatch(typeof(Gun), "BulletInit")]
        static class GunBulletInitPatch
        {
            static void Postfix(Gun __instance, GameObject bullet)
            {
                if (__instance == null || bullet == null || __instance.player == null) return;
                PlayerRelicController rc = __instance.player.GetComponent<PlayerRelicController>();
                // Runs after the game has initialized the bullet, so the controller receives a
                // fully set-up projectile.
                if (rc != null) rc.OnBulletFired(bullet);
            }
        }

        [HarmonyPatch(typeof(CharacterData), "TouchGround")]
        static class CharacterTouchGroundPatch
        {
            static void Postfix(CharacterData __instance)
            {
                if (__instance == null || __instance.player == null) return;
                PlayerRelicController rc = __instance.player.GetComponent<PlayerRelicController>();
                if (rc != null) rc.OnPlayerTouchGround();
            }
        }
    }
}
