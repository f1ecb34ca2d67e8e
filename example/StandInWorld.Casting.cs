// The host's part for casting Shift: scenery east and south of the spawn point. A training dummy to shift
// behind, a gentle ramp and a steep slope, a wall, and the player's bare fists for the next melee attack.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        /// <summary>Stands 6 m east of the spawn point, facing it.</summary>
        public Character Dummy { get; private set; }

        public static readonly Vector3 DummyPosition = new Vector3(6f, 0f, 0f);
        /// <summary>Foot of a 25 degree ramp north-east of the spawn point, rising to the east.</summary>
        public static readonly Vector3 GentleRampFoot = new Vector3(5f, 0f, 4.5f);
        /// <summary>Foot of a 60 degree slope south-east of the spawn point, rising to the east.</summary>
        public static readonly Vector3 SteepSlopeFoot = new Vector3(5f, 0f, -4.5f);
        /// <summary>Centre of the face of a 3 m high wall 6 m south of the spawn point, facing it.</summary>
        public static readonly Vector3 WallFace = new Vector3(0f, 1.5f, -6f);

        partial void AddCastingPrefabs()
        {
            // The game's player fights bare-handed with its unarmed weapon when nothing is equipped.
            var fists = Item("PlayerUnarmed", "$item_unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1)
                .GetComponent<ItemDrop>();
            fists.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
            fists.m_itemData.m_shared.m_damages.m_blunt = 10f;
            fists.m_itemData.m_shared.m_attack.m_attackStamina = 5f;
            var player = ZNetScene.instance.GetPrefab("Player");
            player.GetComponent<Player>().m_unarmedWeapon = fists;

            var dummy = Creature<Character>("TrainingDummy", Character.Faction.TrainingDummy);
            dummy.GetComponent<Character>().m_health = 1000f;
            Dummy = Object.Instantiate(dummy, DummyPosition, Quaternion.LookRotation(Vector3.left)).GetComponent<Character>();

            ShiftSlope("GentleRamp", GentleRampFoot, 25f, 6f);
            ShiftSlope("SteepSlope", SteepSlopeFoot, 60f, 6f);
            ShiftSolid("Wall", WallFace + new Vector3(0f, 0f, -0.2f), new Vector3(3f, 3f, 0.4f));
        }

        /// <summary>A 3 m wide, 1 m thick slab whose top rises from foot toward +x at the given angle.</summary>
        private static void ShiftSlope(string name, Vector3 foot, float angle, float length)
        {
            Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
            Vector3 center = foot + rotation * new Vector3(length * 0.5f, -0.5f, 0f);
            ShiftSolid(name, center, new Vector3(length, 1f, 3f)).transform.rotation = rotation;
        }

        private static GameObject ShiftSolid(string name, Vector3 center, Vector3 size)
        {
            var solid = new GameObject(name);
            solid.layer = LayerMask.NameToLayer("static_solid");
            solid.transform.position = center;
            solid.AddComponent<BoxCollider>().size = size;
            return solid;
        }
    }
}
