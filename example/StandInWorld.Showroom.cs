// The host's part for the dream showroom: the game's dungeon rooms that the dream room catalog
// (src/Assets/UtilitySorcery.Dreams.Rooms) names, soft-referenced as the game ships them, and the
// piece look of wood_floor that the showroom's landings and marker tool borrow, and the Vegvisir's
// stone that the catalog copies.
using SoftReferenceableAssets;
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        partial void AddShowroomPrefabs()
        {
            var floor = ZNetScene.instance.GetPrefab("wood_floor");
            if (!floor.GetComponent<Piece>())
            {
                floor.AddComponent<Piece>().m_name = "$piece_woodfloor";
                floor.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
            }
            if (!floor.GetComponentInChildren<Renderer>(true))
            {
                floor.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "wood_floor", bounds = new Bounds(Vector3.zero, new Vector3(2f, .2f, 2f)) };
                floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "wood" };
                floor.AddComponent<BoxCollider>().size = new Vector3(2f, .2f, 2f);
            }

            // The catalog keeps a copy of the Vegvisir's stone for the dream's exits.
            var vegvisir = ZNetScene.instance.GetPrefab("Vegvisir_Bonemass");
            if (!vegvisir.GetComponentInChildren<MeshFilter>(true))
            {
                var stone = GameObject.CreatePrimitive(PrimitiveType.Cube);
                stone.name = "model";
                stone.transform.SetParent(vegvisir.transform, false);
                stone.transform.localPosition = new Vector3(0f, 1f, 0f);
                stone.transform.localScale = new Vector3(.6f, 2f, .3f);
            }

            // A hall with a door at each end, and the thin wall that closes a door.
            DungeonRoom("forestcrypt_hall", Room.Theme.ForestCrypt, new Vector3Int(8, 4, 8), false,
                (new Vector3(0f, -2f, 4f), 0), (new Vector3(0f, -2f, -4f), 2));
            DungeonRoom("forestcrypt_cap", Room.Theme.ForestCrypt, new Vector3Int(2, 4, 0), true,
                (new Vector3(0f, -2f, 0f), 0));
        }

        /// <summary>A dungeon room as the game ships it: centred on its origin, floor at the bottom, a
        /// connection at each door whose forward points into the room.</summary>
        private void DungeonRoom(string name, Room.Theme theme, Vector3Int size, bool endCap, params (Vector3 Point, int Outward)[] doors)
        {
            foreach (var asset in AssetRegistry.All)
                if (asset.Value && asset.Value.name == name) return;
            var prefab = Prefab(name);
            var room = prefab.AddComponent<Room>();
            room.m_size = size;
            room.m_theme = theme;
            room.m_endCap = endCap;
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "floor";
            ground.transform.SetParent(prefab.transform, false);
            ground.transform.localPosition = new Vector3(0f, -size.y / 2f - .1f, 0f);
            ground.transform.localScale = new Vector3(Mathf.Max(size.x, 2), .2f, Mathf.Max(size.z, .2f));
            for (int i = 0; i < doors.Length; i++)
            {
                var door = new GameObject("door" + i);
                door.transform.SetParent(prefab.transform, false);
                door.transform.localPosition = doors[i].Point;
                door.transform.localRotation = Quaternion.Euler(0f, doors[i].Outward * 90f + 180f, 0f);
                door.AddComponent<RoomConnection>().m_type = theme.ToString().ToLowerInvariant();
            }
            AssetRegistry.Register(new AssetID((uint)name.GetStableHashCode(), 0x44554e47u, 0u, 1u), prefab);
        }
    }
}
