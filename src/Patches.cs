/*
 * Hooks GrappleController into game methods with Harmony. Joins pairs each game type and method
 * name with the names of a prefix, postfix and finalizer in this class. Install resolves every
 * target first, then patches them in table order. Each patch method only forwards its instance,
 * and whatever Harmony injects (__state, __result, a ref or named argument), to one
 * GrappleController method, which holds the logic. A bool prefix that returns false makes Harmony
 * skip the game method for that call, while its postfix and finalizer still run.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GrappleMomentum
{
    /// <summary>
    /// Joins GrappleController to the game steps its comments describe. Each join names the game
    /// method and the patch methods below that hand on to the controller.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// A null name leaves that slot unpatched. Patch names are checked by nameof, but game
        /// method names are plain strings, checked only at Install. Joins on Character fire for
        /// every Character instance, not just the local player.
        /// </summary>
        internal static readonly Join[] Joins =
        {
            new Join(typeof(Character), "FixedUpdate", nameof(TickPrefix), null, nameof(TickFinalizer)),
            new Join(typeof(Character), "UpdateMotion", nameof(MotionPrefix)),
            new Join(typeof(Character), "UpdateWalking", nameof(WalkingPrefix), nameof(WalkingPostfix)),
            new Join(typeof(Character), "SyncVelocity", nameof(SyncPrefix)),
            new Join(typeof(Player), "Update", null, nameof(PlayerUpdatePostfix)),
            new Join(typeof(GrapplingPoint), "Update", nameof(HookFramePrefix)),
            new Join(typeof(GrapplingPoint), "Break", nameof(BreakPrefix)),
            new Join(typeof(Character), "Jump", nameof(JumpPrefix)),
            new Join(typeof(Projectile), "OnHit", nameof(ImpactPrefix), nameof(ImpactPostfix)),
            new Join(typeof(Player), "UpdateWeaponLoading", nameof(LoadingPrefix)),
            new Join(typeof(Hud), "UpdateCrosshair", null, nameof(CrosshairPostfix)),
            new Join(typeof(Attack), "GetAttackStamina", null, nameof(AttackCostPostfix)),
            new Join(typeof(SEMan), "ModifyFallDamage", null, nameof(FallDamagePostfix)),
            new Join(typeof(Character), "OnDeath", nameof(DeathPrefix)),
            new Join(typeof(Player), "TeleportTo", nameof(TeleportPrefix)),
            new Join(typeof(Character), "OnDestroy", nameof(DestroyPrefix)),
        };

        /// <summary>
        /// Every target is looked up before the first patch, so a missing one throws, naming it,
        /// with nothing patched.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            // DeclaredMethod ignores inherited methods, so each Join must name the type that
            // declares its method, as with Player.Update beside Character.FixedUpdate; its null
            // result for no match becomes the throw.
            var targets = new MethodInfo[Joins.Length];
            for (int i = 0; i < Joins.Length; i++)
                targets[i] = AccessTools.DeclaredMethod(Joins[i].Type, Joins[i].Method) ??
                    throw new MissingMethodException(Joins[i].Type.Name, Joins[i].Method);
            // The null argument is the transpiler slot, and Patch(null) yields null, so Harmony
            // adds only the patches a Join names.
            for (int i = 0; i < Joins.Length; i++)
                harmony.Patch(targets[i], Patch(Joins[i].Prefix), Patch(Joins[i].Postfix), null, Patch(Joins[i].Finalizer));
            logger.LogInfo("[GrappleMomentum] " + Joins.Length + " game steps patched.");
        }

        private static HarmonyMethod Patch(string name)
            => name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Patches), name));

        internal struct Join
        {
            internal Type Type;
            internal string Method, Prefix, Postfix, Finalizer;
            internal Join(Type type, string method, string prefix, string postfix = null, string finalizer = null)
            { Type = type; Method = method; Prefix = prefix; Postfix = postfix; Finalizer = finalizer; }
        }

        /// <summary>
        /// The finalizer runs after FixedUpdate even when it throws, and Harmony rethrows whatever
        /// EndTick returns, so null swallows the game's exception and __exception passes it on.
        /// </summary>
        private static void TickPrefix(Character __instance) => GrappleController.BeginTick(__instance);
        private static Exception TickFinalizer(Character __instance, Exception __exception)
            => GrappleController.EndTick(__instance, __exception);
        private static void MotionPrefix(Character __instance) => GrappleController.PrepareMotion(__instance);
        /// <summary>
        /// Harmony hands the __state filled here to WalkingPostfix for the same call, so air
        /// control changed before walking is restored after it, even when returning false skipped
        /// UpdateWalking.
        /// </summary>
        private static bool WalkingPrefix(Character __instance, out GrappleController.AirControlScope __state)
            => GrappleController.BeforeWalking(__instance, out __state);
        private static void WalkingPostfix(Character __instance, GrappleController.AirControlScope __state)
            => GrappleController.RestoreAirControl(__instance, __state);
        private static void SyncPrefix(Character __instance) => GrappleController.BeforeSync(__instance);
        // Input is taken once a frame, after the local player's own update.
        private static void PlayerUpdatePostfix(Player __instance)
        { if (__instance == Player.m_localPlayer) GrappleController.CaptureInput(); }
        private static bool HookFramePrefix(GrapplingPoint __instance) => GrappleController.GrappleFrame(__instance);
        private static void BreakPrefix(GrapplingPoint __instance) => GrappleController.ObserveBreak(__instance);
        private static bool JumpPrefix(Character __instance) => GrappleController.AllowVanillaJump(__instance);
        /// <summary>
        /// BeforeImpact's result reaches ImpactPostfix through __state. The postfix gets OnHit's
        /// collider by parameter name and derives the hit object again, since OnHit's locals are
        /// out of reach.
        /// </summary>
        private static void ImpactPrefix(Projectile __instance, out GrappleController.ImpactScope __state)
            => __state = GrappleController.BeforeImpact(__instance);
        private static void ImpactPostfix(Projectile __instance, Collider collider, GrappleController.ImpactScope __state)
            => GrappleController.AfterImpact(__instance, Projectile.FindHitObject(collider), collider, __state);
        private static bool LoadingPrefix(Player __instance, ItemDrop.ItemData weapon)
            => GrappleController.HookLoading(__instance, weapon);
        private static void CrosshairPostfix(Hud __instance, Player player) => GrappleController.UpdateDot(__instance, player);
        /// <summary>
        /// __result is the cost GetAttackStamina returned; AttackCost may replace it before the
        /// caller sees it.
        /// </summary>
        private static void AttackCostPostfix(Attack __instance, ref float __result)
            => GrappleController.AttackCost(__instance, ref __result);
        /// <summary>
        /// This sees damage after ModifyFallDamage ran and, through the ref, changes what Character
        /// then applies.
        /// </summary>
        private static void FallDamagePostfix(SEMan __instance, ref float damage) => GrappleController.FallDamage(__instance, ref damage);
        /// <summary>
        /// Death, teleport and destruction each reset the controller for that character, told apart
        /// by Reason.
        /// </summary>
        private static void DeathPrefix(Character __instance)
            => GrappleController.ResetLocal(__instance, GrappleController.Reason.Death);
        private static void TeleportPrefix(Player __instance)
            => GrappleController.ResetLocal(__instance, GrappleController.Reason.Teleport);
        private static void DestroyPrefix(Character __instance)
            => GrappleController.ResetLocal(__instance, GrappleController.Reason.Destroyed);
    }
}
