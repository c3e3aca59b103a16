/*
 * Checks the plug-in's jobs end to end: patch installation and removal on load and unload,
 * settings that apply mid-attachment, the pull, release, arrival and jump, offhand shots with
 * their stamina and cooldown, fall grace, the crosshair dot and the resets. The tests share
 * GameTest's setup. They read results from player fields, the hook static, the log and Harmony's
 * patch records.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace GrappleMomentum.Tests
{
    /// <summary>One test a job of the plug-in, loaded as the loader loads it, on the stand-in world.</summary>
    public class JobTests : GameTest
    {
        /// <summary>
        /// A method counts as patched only when Harmony lists this plug-in's Id among its owners,
        /// so patches from other owners are ignored. GetPatchInfo returns null for an unpatched
        /// method, and the null check turns that into false.
        /// </summary>
        private static bool Patched(System.Reflection.MethodBase method)
            => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Id) == true;

        [Fact]
        public void Load_PatchesEveryTarget()
        {
            Assert.Contains("0.3.2 loaded", Log);
            // Each entry in Patches.Joins names a declared method on a type, and the failing
            // join's method name becomes the assertion message.
            Assert.All(Patches.Joins, join => Assert.True(Patched(AccessTools.DeclaredMethod(join.Type, join.Method)), join.Method));
        }

        [Fact]
        public void Load_MissingTargetDisablesWithNoPatchLeft()
        {
            // Destroying the loader unloads the first plug-in, so the new one starts with no
            // patches of its own.
            Object.Destroy(Loader);
            // Joins is shared static state, so the altered last entry is put back in finally
            // whatever the load does; otherwise later tests would load against a missing target.
            Patches.Join saved = Patches.Joins[^1];
            Patches.Joins[^1].Method = "Missing";
            try { new GameObject("Loader").AddComponent<Plugin>(); }
            finally { Patches.Joins[^1] = saved; }
            Assert.Contains("Disabled: target validation or patch installation failed", Log);
            Assert.Contains("Missing", Log);
            // No method may keep a patch from this plug-in, so joins patched before the failing
            // one must have been removed too.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), Patched);
        }

        [Fact]
        public void Settings_TakeEffectAtOnce_AndOffGivesTheStepsBack()
        {
            Attach(new Vector3(0, 8, 14));
            Set("General.Enabled", "false");
            Run(0.1f);
            // The vanilla hook pulls at its own 12 m/s again, and the dot is gone.
            Assert.InRange(Velocity.magnitude, 11.9f, 12.1f);
            // Dot would throw if the dot object were gone, so this also checks that the dot is
            // hidden rather than destroyed.
            Assert.False(Dot.gameObject.activeSelf);
        }

        [Fact]
        public void Attach_PullsTowardTheAnchorUpToMaxSpeed()
        {
            // A 10 m/s cap makes the later checks near 10 m/s test the limit itself.
            Set("Inertia.MaxSpeed", "10");
            Attach(new Vector3(0, 1, 20));
            SE_Stats effect = Hook.m_se;
            Assert.Contains("effect vfx_HitSparks at", Log);
            Assert.Equal(0.75f, Hook.m_lineRenderer.startColor.g);
            UnityEngine.Host.Frame(0.02f);
            // InitialImpulse toward the level anchor, GroundLift upward, less one step of gravity.
            Assert.Equal(8, Velocity.z, 1);
            Assert.Equal(1.5f - 9.81f * 0.02f, Velocity.y, 2);
            // The hook's status effect has a maximum fall speed of 0 while attached and 5 after
            // the Block release below.
            Assert.Equal(0, effect.m_maxMaxFallSpeed);
            Run(1);
            Assert.InRange(Velocity.z, 9.5f, 10.3f);
            // The forward-speed animation value is held at 0 while the body is pulled.
            Assert.Equal(0, Player.m_zanim.m_floats[Character.s_forwardSpeed]);
            Assert.Equal(1, Hook.m_lineRenderer.startColor.g);
            // With DebugTransitions left off, no transition line is logged.
            Assert.DoesNotContain("->", Log);
            ZInput.Hold("Block");
            Run(0.05f);
            Assert.Equal(5, effect.m_maxMaxFallSpeed);
        }

        [Fact]
        public void Release_KeepsMomentum_AndSteeringAddsAirAcceleration()
        {
            Set("Diagnostics.DebugTransitions", "true");
            // A FallGraceSeconds of 3 keeps the body in Inertia long enough for the steering check
            // before landing ends it.
            Set("Control.AirAcceleration", "10");
            Set("Inertia.FallGraceSeconds", "3");
            Attach(new Vector3(0, 12, 18));
            Run(0.8f);
            Vector3 before = Velocity;
            ZInput.Hold("Block");
            Run(0.05f);
            Assert.False(Hook);
            // Release keeps the velocity it had, within 0.5 m/s along z.
            Assert.InRange(Velocity.z, before.z - 0.5f, before.z + 0.5f);
            ZInput.Hold("Forward");
            Run(0.05f);
            float z = Velocity.z;
            // Ten 0.02 s ticks make 0.2 s, and at 10 m/s² that adds 2 m/s, hence the ±0.05 range.
            for (int tick = 0; tick < 10; tick++) UnityEngine.Host.Frame(0.02f);
            // AirAcceleration over 0.2 s; vanilla air control, set to 0 meanwhile, adds nothing.
            Assert.InRange(Velocity.z, z + 1.95f, z + 2.05f);
            Assert.Equal(0.1f, Player.m_airControl);
            Run(3);
            Assert.Contains("Attached -> Inertia (Release)", Log);
            Assert.Contains("Inertia -> Idle (Ground)", Log);
        }

        [Fact]
        public void Arrival_NearTheAnchorKeepsMomentum()
        {
            Set("Diagnostics.DebugTransitions", "true");
            // An anchor only 10 m ahead and 6 m up is reached within 2 s, which ends the
            // attachment by Arrival rather than Release.
            Attach(new Vector3(0, 6, 10));
            Run(2);
            Assert.Contains("Attached -> Inertia (Arrival)", Log);
            Assert.False(Hook);
        }

        [Fact]
        public void Jump_WithinTheWindowIsMultipliedAndCostsStaminaOnce()
        {
            Attach(new Vector3(0, 10, 20));
            Press("Jump");
            UnityEngine.Host.Frame(0.02f);
            // (1 + skill 0 × 0.4) × JumpMultiplier 1.5 × jump force 8; the vanilla jump stays blocked.
            Assert.InRange(Velocity.y, 11.5f, 13);
            // The shot cost 5 and the jump 10, so 85 shows the jump was charged once.
            Assert.Equal(100 - 5 - 10, Player.m_stamina);
            Assert.Equal(1, Player.m_skills.GetLevel(Skills.SkillType.Jump));
        }

        [Fact]
        public void Offhand_CostsStaminaPerShot_WithinCooldownFiresNothing()
        {
            Player.m_rightItem = null;
            // With stamina at 5, a press records a single stamina flash.
            Player.m_stamina = 5;
            Press("Mouse4");
            Assert.Equal(1, Hud.instance.m_staminaFlashes);
            Player.m_stamina = 50;
            // Two presses inside one cooldown take 5 only once, so 50 becomes 45.
            Press("Mouse4");
            Press("Mouse4");
            Assert.Equal(45, Player.m_stamina);
            // Equipping the loaded hook and waiting 0.3 s lets the next press fire from the hand,
            // which uses up the loaded weapon and another 5 stamina.
            Player.m_rightItem = Player.m_weaponLoaded = Player.m_inventory.m_inventory[0];
            Run(0.3f);
            Press("Mouse4");
            Assert.Equal(40, Player.m_stamina);
            Assert.Null(Player.m_weaponLoaded);
        }

        [Fact]
        public void Reload_LoadsTheHookCooldownSecondsAfterTheShot()
        {
            Press("Attack");
            Assert.Null(Player.m_weaponLoaded);
            // The hook is still unloaded at 0.15 s and loaded by 0.25 s, which brackets the
            // cooldown.
            Run(0.15f);
            Assert.Null(Player.m_weaponLoaded);
            Run(0.1f);
            Assert.NotNull(Player.m_weaponLoaded);
        }

        [Fact]
        public void StaminaPerShot_OnlyForTheHook()
        {
            Press("Attack");
            Assert.Equal(95, Player.m_stamina);
            // A bow attack costing 10 stamina keeps its own cost, so the per-shot cost applies
            // only to the hook.
            var bow = new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = "$item_bow" } };
            Assert.Equal(10, new Attack { m_attackStamina = 10, m_character = Player, m_weapon = bow }.GetAttackStamina());
        }

        [Fact]
        public void FallGrace_CancelsFallDamageInInertia()
        {
            // The same flight runs with a grace of 3 and of 0; only the health outcome differs.
            foreach (string grace in new[] { "3", "0" })
            {
                Set("Inertia.FallGraceSeconds", grace);
                Attach(new Vector3(0, 16, 8));
                // Waits up to 300 frames for the pull to lift the body to 5 m before releasing.
                for (int frames = 0; frames < 300 && Player.m_body.position.y < 5; frames++) Run(1 / 60f);
                ZInput.Hold("Block");
                Run(0.1f);
                ZInput.Release("Block");
                Run(4);
                Assert.True(Player.IsOnGround());
                if (grace == "3") Assert.Equal(100, Player.GetHealth());
                else Assert.True(Player.GetHealth() < 100);
                // Moving the body back and facing forward gives the next pass the same start.
                Player.m_body.position = Vector3.zero;
                Player.m_lookDir = Vector3.forward;
                Run(0.5f);
            }
        }

        [Fact]
        public void Dot_BlueInReach_GreyBeyond_HiddenWithoutHook_RebuiltUnderNewCrosshair()
        {
            World.Box(new Vector3(0, 2, 15), Vector3.one);
            World.Box(new Vector3(5, 2, 60), Vector3.one);
            Aim(new Vector3(0, 2, 15));
            Run(0.1f);
            // A box 15 m off is in reach and colours the dot blue, while one about 60 m off turns
            // it grey.
            Assert.Equal(new Color(0.25f, 0.6f, 1, 1), Dot.color);
            Aim(new Vector3(5, 2, 60));
            Run(0.1f);
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 0.9f), Dot.color);
            // Replacing the crosshair image makes the plug-in build the dot again under the new
            // parent within 0.05 s.
            Hud.instance.m_crosshair = new GameObject("Crosshair2").AddComponent<Image>();
            Run(0.05f);
            Assert.Equal("Crosshair2", Dot.transform.parent.gameObject.name);
            // Emptying the inventory leaves no hook to shoot, so the dot is hidden.
            Player.m_inventory.m_inventory.Clear();
            Run(0.05f);
            Assert.False(Dot.gameObject.activeSelf);
        }

        [Fact]
        public void HardResets_TeleportDestructionDeath_RemoveTheHook()
        {
            Attach(new Vector3(0, 8, 14));
            Player.TeleportTo(new Vector3(0, 0, 5));
            Assert.False(Hook);
            Attach(new Vector3(0, 8, 14));
            // Destroying the player object also removes the hook, so a fresh player is spawned for
            // the death case.
            Object.Destroy(Player.gameObject);
            Assert.False(Hook);
            Player = World.SpawnPlayer(Vector3.zero);
            Attach(new Vector3(0, 8, 14));
            Run(0.2f);
            Player.Damage(1000);
            Assert.False(Hook);
            Assert.Equal(0, Player.m_grappling);
        }

        [Fact]
        public void Diagnostics_TraceAttachmentAndJumpDecisions()
        {
            Set("Diagnostics.DebugTransitions", "true");
            Attach(new Vector3(0, 10, 20));
            // Waiting 0.6 s before jumping closes the jump window, so the jump is rejected with
            // the margin-closed trace.
            Run(0.6f);
            Press("Jump");
            Run(0.1f);
            Assert.Contains("trace +0.00 s attached: distance", Log);
            Assert.Contains("Idle -> Attached (Hook)", Log);
            Assert.Contains("s Attached height", Log);
            Assert.Contains("jump rejected: margin closed", Log);
        }

        [Fact]
        public void Unload_RemovesPatchesAndDot()
        {
            Attach(new Vector3(0, 8, 14));
            Run(0.1f);
            Assert.True(Dot);
            // Destroying the loader must remove this plug-in's patches and destroy the dot, so Dot
            // turns null.
            Object.Destroy(Loader);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), Patched);
            Assert.Null(Dot);
        }
    }
}
