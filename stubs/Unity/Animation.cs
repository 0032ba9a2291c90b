// Engine stand-in: Animator and its humanoid Avatar (no animation runs; a humanoid bone is found only if a test maps it).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftEye = 21, RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55 }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid => true;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        public Avatar avatar { get; set; }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.isHuman && _bones.TryGetValue(humanBoneId, out var t) ? t : null;
        // Stand-in only: what the humanoid Avatar's mapping would give for a bone.
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) => _bones[humanBoneId] = bone;
    }
}
