// The host's part for the trance: a chair beside the spawn point to sit on (look at it, press the game's Use), the
// player's body, and the game's mist whose texture the trance borrows.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        public Chair Chair { get; private set; }

        partial void AddTrancePrefabs()
        {
            var chair = new GameObject("chair");
            chair.transform.SetParent(Host.transform, false);
            chair.transform.position = new Vector3(-3f, 0.25f, 0f);
            chair.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.5f, 0.6f);
            Chair = chair.AddComponent<Chair>();
            Chair.m_name = "$piece_chair";

            // The player's body: a skinned model whose Spine2 bone carries the Sorcerer's Mark.
            var player = ZNetScene.instance.GetPrefab("Player");
            if (!player.GetComponent<VisEquipment>())
            {
                var body = new GameObject("body");
                body.transform.SetParent(player.transform, false);
                Transform bone = body.transform;
                var bones = new System.Collections.Generic.List<Transform>();
                foreach (var (name, height) in new[] { ("Hips", 1f), ("Spine", 0.1f), ("Spine1", 0.15f), ("Spine2", 0.15f) })
                {
                    var next = new GameObject(name).transform;
                    next.SetParent(bone, false);
                    next.localPosition = new Vector3(0f, height, 0f);
                    bones.Add(bone = next);
                }
                var equipment = player.AddComponent<VisEquipment>();
                equipment.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
                equipment.m_bodyModel.bones = bones.ToArray();
                // The right hand, at the side of the chest, where a held or recalled weapon sits.
                equipment.m_rightHand = Child(bone, "RightHand").transform;
                equipment.m_rightHand.localPosition = new Vector3(0.35f, -0.1f, 0.25f);
            }

            // The mist's particles draw with a material whose albedo map (a blank texture) the trance's mist borrows.
            var mist = new Material(Shader.Find("Custom/LitParticles")) { name = "mistlands_mist" };
            mist.SetTexture("_AlbedoMap", new Texture2D(4, 4));
            var mistlandsMist = ZNetScene.instance.GetPrefab("vfx_mistlands_mist");
            mistlandsMist.AddComponent<ParticleSystem>();
            mistlandsMist.AddComponent<ParticleSystemRenderer>().sharedMaterial = mist;
        }
    }
}
