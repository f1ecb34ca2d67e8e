// The host's part for the dream showroom: the piece look of wood_floor that the showroom's landings and
// marker tool borrow, the Vegvisir's stone that the catalog copies, and a hammer lying by the spawn point
// for the marker piece.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        public static readonly Vector3 Hammer = new Vector3(-3.5f, 0.15f, 2.5f);

        partial void AddShowroomPrefabs()
        {
            // Beside the spawn point: a hammer to pick up (E) and take in hand from the hotbar.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Hammer"), Hammer, Quaternion.identity);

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
        }
    }
}
