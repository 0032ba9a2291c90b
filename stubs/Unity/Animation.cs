// Engine stand-in: Animator and its humanoid Avatar (no animation runs; no humanoid bone is mapped).
namespace UnityEngine
{
    public enum HumanBodyBones { Head }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
