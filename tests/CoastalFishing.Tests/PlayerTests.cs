/*
 * Checks what the plugin adds to every player: a FishingAnimator and LocalFishingInput on spawn,
 * and a non-local animator on a copy made from the same ZDO. It also checks how locking and
 * carrying limit movement, measured by how far the player runs in one second.
 */
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class PlayerTests : HostTest
    {
        /// <summary>
        /// Holds Forward and Run for the given time and returns the straight-line distance covered.
        /// ReleaseAll afterwards keeps held buttons from leaking into later presses.
        /// </summary>
        private static float RunFor(Player p, float seconds)
        {
            var from = p.transform.position;
            ZInput.SetButton("Forward", true);
            ZInput.SetButton("Run", true);
            Run(seconds);
            ZInput.ReleaseAll();
            return Vector3.Distance(from, p.transform.position);
        }

        [Fact]
        public void EveryPlayerGetsTheAnimatorAndInput()
        {
            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            Assert.NotNull(p.GetComponent<FishingAnimator>());
            Assert.NotNull(p.GetComponent<LocalFishingInput>());
            var copy = ZNetScene.instance.CreateObject(p.GetComponent<ZNetView>().GetZDO());
            Assert.NotNull(copy.GetComponent<FishingAnimator>());
            Assert.False(copy.GetComponent<FishingAnimator>().IsLocal);
        }

        [Fact]
        public void LockedPlayerStandsStillFacingTheLockedFacing()
        {
            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            var fa = p.GetComponent<FishingAnimator>();
            fa.Lock();
            Util.Face(p, Vector3.right);
            // While locked, a second of running moves under 1 cm and the facing set before running
            // is kept.
            Assert.True(RunFor(p, 1f) < 0.01f);
            Assert.True(Vector3.Distance(p.transform.forward, Vector3.right) < 0.01f);

            fa.ClearLocks();
            Assert.True(RunFor(p, 1f) > 6.5f);
        }

        [Fact]
        public void CarryingRunsSlowerAndCannotJump()
        {
            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            // Free running covers about 7 m in a second; carrying a fish box drops it to about 6
            // m, and Jump no longer starts a jump.
            Assert.InRange(RunFor(p, 1f), 6.8f, 7.2f);

            var gear = Object.Instantiate(PrefabFactory.Get(Ids.FishBoxGear), p.transform.position, Quaternion.identity);
            gear.GetComponent<GearBase>().SetCarrier(p);
            Run(0.1f);
            Assert.NotNull(p.GetComponent<FishingAnimator>().Carried);
            Assert.InRange(RunFor(p, 1f), 5.8f, 6.2f);
            ZInput.SetButton("Jump", true);
            Run(0.1f);
            Assert.False(p.IsJumping());
        }
    }
}
