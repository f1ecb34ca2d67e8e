// The host's part for the dream's merchant and craftsman: the rig their creature prefabs carry (the model under an
// animator with its avatar, controller and looping idle clip), which the dreams project as the NPCs' bodies.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        partial void AddDreamNpcPrefabs()
        {
            foreach (var (name, idle, height) in new[] { ("Skeleton", "Idle", 1.9f), ("Troll", "Idle_Breathing", 3.7f) })
            {
                var visual = Child(ZNetScene.instance.GetPrefab(name).transform, "Visual");
                var animator = visual.AddComponent<Animator>();
                animator.avatar = new Avatar { name = name + "Avatar" };
                animator.runtimeAnimatorController = new RuntimeAnimatorController
                {
                    name = name,
                    animationClips = new[]
                    {
                        new AnimationClip { name = "Walk", length = 1f, isLooping = true },
                        new AnimationClip { name = idle, length = 2f, isLooping = true },
                    },
                };
                var body = Child(visual.transform, "Body");
                body.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
                body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = Corners(new Vector3(0.8f, height, 0.5f)) };
                body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            }
        }
    }
}
