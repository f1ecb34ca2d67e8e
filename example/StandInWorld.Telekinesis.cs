// The host's part for telekinesis: a stone and some wood lying in front of the spawn point to grab and
// throw, and a deer further on to hit.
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
        }
    }
}
