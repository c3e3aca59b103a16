/*
 * Tests GrappleController's static rules in isolation with plain vectors, with no world and no
 * plug-in, which is why the class does not derive from GameTest. Each rule gets an ordinary case
 * and a boundary, plus a NaN or zero input where the rule guards against one. Its returned vector
 * or flag is compared with a hand-computed value.
 */
using UnityEngine;
using Xunit;
using static GrappleMomentum.GrappleController;

namespace GrappleMomentum.Tests
{
    /// <summary>The rules that the pull, the rope, arrival and the jump rest on.</summary>
    public class RuleTests
    {
        private static readonly Vector3 Nan = new Vector3(float.NaN, 0, 0);

        [Fact]
        public void TryLimitVelocity_ScalesDownAndRefusesBadInput()
        {
            // (6, 8, 0) has length 10, so limiting it to 5 halves it to (3, 4, 0), while (1, 2, 2)
            // has length 3 and passes through unchanged.
            Assert.True(TryLimitVelocity(new Vector3(6, 8, 0), 5, out Vector3 limited));
            Assert.Equal(new Vector3(3, 4, 0), limited);
            Assert.True(TryLimitVelocity(new Vector3(1, 2, 2), 5, out limited));
            Assert.Equal(new Vector3(1, 2, 2), limited);
            // A NaN velocity, a zero limit or a NaN limit each make it return false.
            Assert.False(TryLimitVelocity(Nan, 5, out _));
            Assert.False(TryLimitVelocity(Vector3.up, 0, out _));
            Assert.False(TryLimitVelocity(Vector3.up, float.NaN, out _));
        }

        [Fact]
        public void RampSpeed_RunsFromStartToEnd_AndZeroRampJumpsToEnd()
        {
            // A quarter of a 1 s ramp from 8 to 20 gives 8 + 0.25 × 12 = 11. Past the ramp the end
            // value holds, and a zero ramp gives the end value at once.
            Assert.Equal(11, RampSpeed(0.25f, 1, 8, 20), 3);
            Assert.Equal(20, RampSpeed(3, 1, 8, 20));
            Assert.Equal(20, RampSpeed(0.001f, 0, 8, 20));
        }

        [Fact]
        public void StepPull_AcceleratesTowardTheAnchorUpToTheTarget_SwingsWhenLookingAway()
        {
            Vector3 offset = new Vector3(0, 0, -10);   // the body 10 m short of the anchor along z
            // From rest, an acceleration of 25 over 0.1 s gives 2.5 m/s toward the anchor.
            // Starting at 9, the same step stops at the target of 10.
            Vector3 pulled = StepPull(Vector3.zero, offset, Vector3.zero, Vector3.forward, 10, 25, 0, 0.3f, 0.1f);
            Assert.Equal(new Vector3(0, 0, 2.5f), pulled);
            Assert.Equal(10, StepPull(new Vector3(0, 0, 9), offset, Vector3.zero, Vector3.forward, 10, 25, 0, 0.3f, 0.1f).z, 4);
            // Looking away caps the pull at SwingPullFactor of the target; moving away owes nothing.
            Assert.Equal(3, StepPull(new Vector3(0, 0, 2), offset, Vector3.zero, -Vector3.forward, 10, 25, 0, 0.3f, 0.1f).z, 4);
            // With no acceleration, a body already moving away at 5 m/s keeps that speed.
            Assert.Equal(-5, StepPull(new Vector3(0, 0, -5), offset, Vector3.zero, -Vector3.forward, 10, 0, 0, 0.3f, 0.1f).z);
            // Only the steer across the rope is kept.
            Assert.Equal(new Vector3(0.6f, 0, 0), StepPull(Vector3.zero, offset, new Vector3(1, 0, 1), Vector3.forward, 0, 25, 6, 0.3f, 0.1f));
            // A zero offset gives no rope direction, and the velocity comes back unchanged.
            Assert.Equal(Vector3.one, StepPull(Vector3.one, Vector3.zero, Vector3.right, Vector3.forward, 10, 25, 6, 0.3f, 0.1f));
        }

        [Fact]
        public void ConstrainRope_RemovesOnlyOutwardMotionAtTheRopeLength()
        {
            Vector3 hanging = new Vector3(0, -10, 0);
            // The body hangs 10 m below the anchor. At rope length 10 the downward −3 is outward
            // and removed, the upward 3 is kept, and at length 12 the rope is slack.
            Assert.Equal(new Vector3(2, 0, 0), ConstrainRope(new Vector3(2, -3, 0), hanging, 10));
            Assert.Equal(new Vector3(2, 3, 0), ConstrainRope(new Vector3(2, 3, 0), hanging, 10));
            Assert.Equal(new Vector3(2, -3, 0), ConstrainRope(new Vector3(2, -3, 0), hanging, 12));
        }

        [Fact]
        public void RopeCorrection_PullsBackAtMostMaxStep()
        {
            // Being 0.2 m over the length with a 0.05 cap gives 0.05 upward toward the anchor, and
            // 0.1 m over with a 0.5 cap gives the full 0.1. Being inside the length, or a NaN
            // offset, gives zero.
            Assert.Equal(0.05f, RopeCorrection(new Vector3(0, -10.2f, 0), 10, 0.05f).y, 5);
            Assert.Equal(0.1f, RopeCorrection(new Vector3(0, -10.1f, 0), 10, 0.5f).y, 4);
            Assert.Equal(Vector3.zero, RopeCorrection(new Vector3(0, -9, 0), 10, 0.05f));
            Assert.Equal(Vector3.zero, RopeCorrection(Nan, 10, 0.05f));
        }

        [Fact]
        public void PassedAnchor_OnlyBeyondTheAnchorAndMovingAway()
        {
            Vector3 approach = new Vector3(0, 0, 10);
            // The approach runs along +z. An offset 1 m past the anchor, which is beyond 0.5,
            // counts as passed while the body still moves along +z. Being short of the anchor,
            // moving back, or sitting at the anchor does not count.
            Assert.True(PassedAnchor(new Vector3(0, 1, 1), new Vector3(0, 1, 2), approach, 0.5f));
            Assert.False(PassedAnchor(new Vector3(0, 1, -1), new Vector3(0, 1, 2), approach, 0.5f));
            Assert.False(PassedAnchor(new Vector3(0, 1, 1), new Vector3(0, -1, -2), approach, 0.5f));
            Assert.False(PassedAnchor(Vector3.zero, Vector3.up, approach, 0.5f));
        }

        [Fact]
        public void AddJump_AddsAcrossAndKeepsTheHigherRise()
        {
            // Horizontal parts add (1 + 2 = 3), while the vertical part takes the larger value: 12
            // over 5, and 15 over 12.
            Assert.Equal(new Vector3(3, 12, 1), AddJump(new Vector3(1, 5, 1), new Vector3(2, 12, 0)));
            Assert.Equal(new Vector3(1, 15, 1), AddJump(new Vector3(1, 15, 1), new Vector3(0, 12, 0)));
        }

        [Fact]
        public void JumpEligible_GroundedOrGroundAttachmentWithinTheWindow()
        {
            // The second flag alone suffices even with 9 over 1. The third flag needs the fourth
            // value to be at most the fifth: 1 is inside and 1.1 is outside. The first flag
            // refuses even when the others are true.
            Assert.True(JumpEligible(false, true, false, 9, 1));
            Assert.True(JumpEligible(false, false, true, 1, 1));
            Assert.False(JumpEligible(false, false, true, 1.1f, 1));
            Assert.False(JumpEligible(false, false, false, 0, 1));
            Assert.False(JumpEligible(true, true, true, 0, 1));
        }
    }
}
