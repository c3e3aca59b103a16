/*
 * Drives the plug-in through bad settings, a rejected jump and the ways an attachment ends early,
 * and checks each outcome through the captured console log, the hook static and player fields.
 * Each test inherits GameTest's fresh world and plug-in. Tests that assert a log line about a
 * state change first turn on DebugTransitions.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GrappleMomentum.Tests
{
    /// <summary>The range checks, resets and faults that the jobs rest on.</summary>
    public class ErrorPathTests : GameTest
    {
        [Fact]
        public void Settings_OutOfRangeClamped_NonFiniteTakesTheDefault()
        {
            // Out-of-range values are clamped: 200 lands on the upper bound 150, and a ramp of 0
            // lands on the lower bound 0.05, as the asserts below show.
            Set("Inertia.MaxSpeed", "200");
            Set("Pull.RampSeconds", "0");
            // Non-finite text is not clamped but replaced by the entry's default, which is 5 for
            // stamina per shot and 24 for pull speed.
            Set("General.StaminaPerShot", "NaN");
            Set("Pull.TargetSpeed", "Infinity");
            Assert.Equal(150, Plugin.Cached.MaxSpeed);
            Assert.Equal(0.05f, Plugin.Cached.RampSeconds);
            Assert.Equal(5, Plugin.Cached.Stamina);
            Assert.Equal(24, Plugin.Cached.PullSpeed);
        }

        [Fact]
        public void Jump_RejectedAfterAnAirAttachment()
        {
            Set("Diagnostics.DebugTransitions", "true");
            // Lifting the body to 30 m and letting it fall for 0.1 s makes the shot an air
            // attachment.
            Player.m_body.position = new Vector3(0, 30, 0);
            Run(0.1f);
            Attach(new Vector3(0, 40, 8));
            Press("Jump");
            UnityEngine.Host.Frame(0.02f);
            Assert.Contains("jump rejected: air attachment", Log);
            // 95 is 100 less the 5 the shot cost, so the rejected jump charges no stamina.
            Assert.Equal(95, Player.m_stamina);
        }

        [Fact]
        public void SoftResets_HookBroken_AnchorGone_RopeTooLong_OwnershipLost_Sitting()
        {
            Set("Diagnostics.DebugTransitions", "true");
            Attach(new Vector3(0, 8, 18));
            // Breaking the hook from outside lands in Idle with HookLost as its reason.
            Hook.Break(false);
            Assert.Contains("Attached -> Idle (HookLost)", Log);
            Run(0.3f);
            // Each block from here attaches again and then takes away one condition the attachment
            // needs, and a tenth of a second is enough for the controller to drop the hook.
            GameObject anchor = Attach(new Vector3(0, 8, 14));
            Object.Destroy(anchor);
            Run(0.1f);
            Assert.False(Hook);
            Attach(new Vector3(0, 8, 14));
            // A maximum length of 1 m is shorter than the rope already out.
            Hook.m_maxLength = 1;
            Run(0.1f);
            Assert.False(Hook);
            Attach(new Vector3(0, 8, 14));
            Player.m_sitting = true;
            Run(0.1f);
            Assert.False(Hook);
            Player.m_sitting = false;
            Attach(new Vector3(0, 8, 14));
            Player.m_nview.m_owner = false;
            Run(0.1f);
            // Ownership lost is a hard reset: the vanilla hook is cleaned up too.
            Assert.False(Hook);
        }

        [Fact]
        public void MissingSparkPrefab_LoggedOnce_TheHookStillAttaches()
        {
            // With no prefabs registered, the spark lookup fails.
            ZNetScene.instance.m_prefabs.Clear();
            // The effect list is built once a process; it is dropped so that the lookup runs again.
            typeof(GrappleController).GetField("_spark", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Attach(new Vector3(0, 8, 14));
            // Teleporting clears the first hook so the second Attach shoots anew, and the
            // missing-prefab message must still appear only once across both shots.
            Player.TeleportTo(Vector3.zero);
            Attach(new Vector3(0, 8, 14));
            Assert.Single(Regex.Matches(Log, "vfx_HitSparks not found"));
        }

        [Fact]
        public void NonFiniteVelocity_ResetsAndIsLoggedOnce()
        {
            Attach(new Vector3(0, 8, 14));
            // A NaN velocity on an attached body must reset the hook within a single physics
            // frame.
            Player.m_body.linearVelocity = new Vector3(float.NaN, 0, 0);
            UnityEngine.Host.Frame(0.02f);
            Assert.False(Hook);
            Assert.Single(Regex.Matches(Log, "Non-finite velocity detected"));
        }

        [Fact]
        public void ExceptionInTheTick_DisablesThePluginOnce_VanillaGoesOn()
        {
            Attach(new Vector3(0, 8, 14));
            ZSyncAnimation animator = Player.m_zanim;
            // A null animator makes the controller's tick throw.
            Player.m_zanim = null;
            Run(0.1f);
            Player.m_zanim = animator;
            Assert.False(Plugin.Operational);
            Assert.Single(Regex.Matches(Log, "Disabled after a runtime failure"));
            Run(0.1f);
            // About 12 m/s is the unmodified hook's pull, showing the game keeps running after the
            // plug-in disables itself.
            Assert.InRange(Velocity.magnitude, 11.9f, 12.1f);
        }
    }
}
