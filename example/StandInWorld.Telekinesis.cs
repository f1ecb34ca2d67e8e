// The host's part for telekinesis: a stone and some wood lying in front of the spawn point to grab and
// throw, a deer further on to hit, and the game's effect whose material the throw's shockwave borrows.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        public ItemDrop Stone { get; private set; }
        public ItemDrop Wood { get; private set; }
        public Character Deer { get; private set; }

        partial void AddTelekinesisPrefabs()
        {
            Stone = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), new Vector3(0f, 0.15f, 4f), Quaternion.identity)
                .GetComponent<ItemDrop>();
            Wood = Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), new Vector3(2f, 0.15f, 3f), Quaternion.identity)
                .GetComponent<ItemDrop>();
            Deer = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), new Vector3(0f, 0f, 12f), Quaternion.identity)
                .GetComponent<Character>();

            // The staff's shield effect, whose shard material (on the game's distortion shader, with its properties) the
            // throw's shockwave clones; a blank normal map.
            var shard = new Material(Shader.Find("Custom/Distortion")) { name = "staff_shield_shard" };
            shard.SetTexture("_NormalTex", new Texture2D(4, 4));
            foreach (string property in new[] { "_RefractionIntensity", "_NormalScale", "_DepthFade", "_WaveVel" }) shard.SetFloat(property, 0f);
            var shield = Prefab("vfx_StaffShield");
            shield.AddComponent<ParticleSystem>();
            shield.AddComponent<ParticleSystemRenderer>().sharedMaterial = shard;
            Register(shield);
        }
    }
}
