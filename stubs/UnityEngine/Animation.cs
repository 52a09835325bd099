// Stand-in of Unity's Animator and Playables for the Coastal Fishing mod: not the real engine.
// Nothing is animated: the Animator keeps its bones and IK goals, a graph keeps its playables and their values.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's isHuman tells whether the Animator's avatar is a humanoid rig; in this stub it is
    /// true as soon as SetBone has added one bone.
    /// </summary>
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, LeftHand = 17, RightHand = 18, UpperChest = 54 }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Animator : Behaviour
    {
        [System.Serializable]
        private class Bone { public HumanBodyBones bone; public Transform transform; }
        [SerializeField] private List<Bone> m_bones = new();
        private readonly Dictionary<AvatarIKGoal, (float posWeight, Vector3 pos, float rotWeight, Quaternion rot)> _ik = new();
        public AnimatorCullingMode cullingMode;

        /// <summary>Stand-in only: the host gives a humanoid its bones.</summary>
        public void SetBone(HumanBodyBones bone, Transform t) => m_bones.Add(new Bone { bone = bone, transform = t });

        public bool isHuman => m_bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => m_bones.Find(b => b.bone == bone)?.transform;

        private (float, Vector3, float, Quaternion) Ik(AvatarIKGoal g) => _ik.TryGetValue(g, out var v) ? v : default;
        public void SetIKPositionWeight(AvatarIKGoal g, float w) { var v = Ik(g); v.Item1 = w; _ik[g] = v; }
        public void SetIKPosition(AvatarIKGoal g, Vector3 p) { var v = Ik(g); v.Item2 = p; _ik[g] = v; }
        public void SetIKRotationWeight(AvatarIKGoal g, float w) { var v = Ik(g); v.Item3 = w; _ik[g] = v; }
        public void SetIKRotation(AvatarIKGoal g, Quaternion r) { var v = Ik(g); v.Item4 = r; _ik[g] = v; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class Data { public string Name; public bool Playing; public DirectorUpdateMode Mode; }
        internal Data m_data;

        public static PlayableGraph Create(string name) => new PlayableGraph { m_data = new Data { Name = name } };
        public bool IsValid() => m_data != null && m_data.Name != null;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => m_data.Mode = mode;
        public void Play() => m_data.Playing = true;
        /// <summary>
        /// Destroy only clears the name, so the graph's IsValid turns false while playables made
        /// from it stay valid, whereas Unity's Destroy also destroys every playable and output the
        /// graph created.
        /// </summary>
        public void Destroy() => m_data.Name = null;
        public bool Connect<U, V>(U source, int sourcePort, V destination, int destinationPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            destination.Node.Inputs[destinationPort] = source.Node;
            return true;
        }
        public void Disconnect<U>(U input, int port) where U : struct, IPlayable => input.Node.Inputs[port] = null;
    }

    public interface IPlayable { Animations.PlayableNode Node { get; } }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public sealed class PlayableNode
    {
        public AnimationClip Clip;
        public double Time, Speed = 1;
        public bool Valid = true;
        public PlayableNode[] Inputs = new PlayableNode[0];
        public float[] Weights = new float[0];
    }

    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableNode _node;
        public PlayableNode Node => _node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { _node = new PlayableNode { Clip = clip } };
        public bool IsValid() => _node != null && _node.Valid;
        public void Destroy() { if (_node != null) _node.Valid = false; }
        /// <summary>
        /// Both IK switches ignore their argument and store nothing, unlike Unity's clip playable,
        /// which keeps the setting.
        /// </summary>
        public void SetApplyFootIK(bool on) { }
        public void SetApplyPlayableIK(bool on) { }
        public AnimationClip GetAnimationClip() => _node.Clip;
        public double GetTime() => _node.Time;
        public void SetTime(double t) => _node.Time = t;
        public void SetSpeed(double s) => _node.Speed = s;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableNode _node;
        public PlayableNode Node => _node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) =>
            new AnimationMixerPlayable { _node = new PlayableNode { Inputs = new PlayableNode[inputCount], Weights = new float[inputCount] } };
        public void SetInputWeight(int input, float weight) => _node.Weights[input] = weight;
    }

    public struct AnimationPlayableOutput
    {
        private Animator _target;
        private PlayableNode _source;
        public float Weight { get; private set; }
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { _target = target };
        public Animator GetTarget() => _target;
        public void SetSourcePlayable<U>(U source) where U : struct, IPlayable => _source = source.Node;
        public void SetWeight(float w) => Weight = w;
    }
}
