/*
 * Checks that FishingAnimator state reaches a second copy of the player made from the same ZDO.
 * This covers the current clip and its time, pause and stop, and the held catch model placed at
 * the right hand. A second test swaps in a one-second clip not authored as looping: with repeat on
 * its time wraps, with repeat off it stays past the end.
 */
using System.Collections.Generic;
using HarmonyLib;
using IxleLio;
using UnityEngine;
using UnityEngine.Animations;
using Xunit;

namespace CoastalFishing.Tests
{
    public class ReplayTests : HostTest
    {
        [Fact]
        public void ClipsAndTheHeldCatchAreSeenOnAnotherCopy()
        {
            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            var copy = ZNetScene.instance.CreateObject(p.GetComponent<ZNetView>().GetZDO());
            var mine = p.GetComponent<FishingAnimator>();
            var theirs = copy.GetComponent<FishingAnimator>();
            Run(0.5f);

            mine.Play(Clips.PotLoop, true);
            Run(0.5f);
            Assert.Equal(Clips.PotLoop, theirs.CurrentClip);
            Assert.Equal(mine.ClipTime, theirs.ClipTime, 3);
            mine.SetPaused(true);
            Run(0.1f);
            // _paused is private, so it is read on the copy by reflection.
            Assert.True((bool)AccessTools.Field(typeof(FishingAnimator), "_paused").GetValue(theirs));
            mine.Stop();
            Run(0.1f);
            Assert.Null(theirs.CurrentClip);

            mine.SetHeldItem("Mackerel_T2");
            Run(0.1f);
            foreach (var who in new[] { p.transform, copy.transform })
            {
                var held = who.Find("mf_held_Mackerel_T2");
                Assert.NotNull(held);
                var hand = who.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
                Assert.True(Vector3.Distance(hand.position, held.position) < 0.2f);
            }
            // Switching the held item replaces the old model on the copy; for a V_ key the model
            // sits under Fish3/model.
            mine.SetHeldItem("V_Fish3");
            Run(0.1f);
            Assert.Null(copy.transform.Find("mf_held_Mackerel_T2"));
            Assert.NotNull(copy.transform.Find("mf_held_V_Fish3/Fish3/model"));
            mine.SetHeldItem(null);
            Run(0.1f);
            Assert.Null(copy.transform.Find("mf_held_V_Fish3"));
        }

        [Fact]
        public void ARepeatedClipNotAuthoredAsLoopingStartsOverAtItsEnd()
        {
            // The private ClipsByName registry is edited directly; finally removes the entry so
            // later tests do not see it.
            var clips = (Dictionary<string, AnimationClip>)AccessTools.Field(typeof(ModAssets), "ClipsByName").GetValue(null);
            clips[Clips.PotLoop] = new AnimationClip { name = Clips.PotLoop, length = 1f, humanMotion = true };
            try
            {
                var fa = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f)).GetComponent<FishingAnimator>();
                Run(0.1f);
                // Returns the playable in the active slot, read through the private fields _slot
                // and _activeSlot.
                AnimationClipPlayable Playing() => ((AnimationClipPlayable[])AccessTools.Field(typeof(FishingAnimator), "_slot").GetValue(fa))
                    [(int)AccessTools.Field(typeof(FishingAnimator), "_activeSlot").GetValue(fa)];
                // With the time set to 1.25 s on a 1 s clip, repeat wraps it to 0.25 and no repeat
                // leaves it at 1.25.
                foreach (var (repeat, time) in new[] { (true, 0.25), (false, 1.25) })
                {
                    fa.Play(Clips.PotLoop, repeat);
                    Playing().SetTime(1.25); // as the graph has played it for 1.25 s
                    Run(0.03f);
                    Assert.Equal(time, Playing().GetTime(), 3);
                }
            }
            finally { clips.Remove(Clips.PotLoop); }
        }
    }
}
