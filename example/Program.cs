// The start: runs the stand-in game with the plug-in loaded and passes typed lines on, as the host would.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace UtilitySorcery.Example
{
    public static class Program
    {
        private const string Verbs =
            "Host verbs: press KEY | hold KEY | release KEY | scroll DELTA | look X Y Z | wait SECONDS | where | screen | click N | use ITEM | craft ITEM | drag ITEM X Y. " +
            "Any other line is typed into the game console (e.g. `sorcery`, `sorcery config reload`).";

        public static int Main(string[] args)
        {
            string data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data");
            using var world = StandInWorld.Start(data);
            System.Console.WriteLine(Verbs);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                System.Console.WriteLine("> " + line);
                if (!Verb(world, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                    world.Type(line);
            }
            return 0;
        }

        /// <summary>The host's keyboard, mouse and clock; false when the line is not a host verb.</summary>
        private static bool Verb(StandInWorld world, string[] words)
        {
            switch (words[0].ToLowerInvariant())
            {
                case "press" when words.Length == 2:
                    UnityEngine.Input.Press(Key(words[1]));
                    break;
                case "hold" when words.Length == 2:
                    UnityEngine.Input.Hold(Key(words[1]), true);
                    break;
                case "release" when words.Length == 2:
                    UnityEngine.Input.Hold(Key(words[1]), false);
                    break;
                case "scroll" when words.Length == 2:
                    UnityEngine.Input.Scroll(Number(words[1]));
                    break;
                case "look" when words.Length == 4:
                    var point = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    world.Player.SetLookDir(point - world.Player.m_eye.position);
                    break;
                case "wait" when words.Length == 2:
                    EngineLoop.RunSeconds(Number(words[1]), StandInWorld.FrameTime);
                    return true;
                case "screen" when words.Length == 1:
                    foreach (string text in ScreenText.Describe(out _)) System.Console.WriteLine(text);
                    return true;
                case "click" when words.Length == 2:
                    string refused = ScreenText.Click(int.Parse(words[1], CultureInfo.InvariantCulture));
                    if (refused != null) System.Console.WriteLine(refused);
                    break;
                case "where" when words.Length == 1:
                    // What the screen shows of the player: where it stands and faces, its bars and status effects.
                    Player player = world.Player;
                    System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "Player at {0} facing {1}; health {2:0.#}, stamina {3:0.#}; effects: {4}", player.transform.position,
                        player.transform.forward, player.GetHealth(), player.GetStamina(),
                        string.Join(", ", player.GetSEMan().GetStatusEffects().ConvertAll(effect => effect.name))));
                    // And the inventory as its screen shows it: each item's prefab, stack, grid cell and whether it is equipped.
                    var items = player.GetInventory().GetAllItems().ConvertAll(i => string.Format(CultureInfo.InvariantCulture, "{0} x{1} at {2},{3}{4}",
                        i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name, i.m_stack, i.m_gridPos.x, i.m_gridPos.y, i.m_equipped ? " equipped" : ""));
                    System.Console.WriteLine("Inventory: " + (items.Count == 0 ? "empty" : string.Join("; ", items)));
                    // And the living creatures in sight around it.
                    foreach (Character other in Character.GetAllCharacters())
                        if (other != player && !other.IsDead() && Vector3.Distance(other.transform.position, player.transform.position) < 30f)
                            System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Near: {0} at {1}; health {2:0.#}",
                                Utils.GetPrefabName(other.gameObject), other.transform.position, other.GetHealth()));
                    return true;
                case "use" when words.Length == 2:
                    // The inventory screen's right click on the first item of that prefab.
                    var item = world.Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == words[1]);
                    if (item != null) world.Player.UseItem(null, item, true);
                    break;
                case "drag" when words.Length == 4:
                    // The inventory screen's drag of the first item of that prefab onto grid cell X Y.
                    Inventory inventory = world.Player.GetInventory();
                    var dragged = inventory.GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == words[1]);
                    int x = int.Parse(words[2], CultureInfo.InvariantCulture), y = int.Parse(words[3], CultureInfo.InvariantCulture);
                    if (dragged == null || !inventory.MoveItemToThis(inventory, dragged, dragged.m_stack, x, y))
                        System.Console.WriteLine("Cannot drag " + words[1] + " to " + words[2] + "," + words[3]);
                    break;
                case "craft" when words.Length == 2:
                    // The open crafting panel's click on the recipe of that item, then on Craft.
                    if (InventoryGui.instance.SelectRecipe(words[1])) InventoryGui.instance.PressCraft();
                    else System.Console.WriteLine("No recipe for " + words[1]);
                    break;
                default:
                    return false;
            }
            EngineLoop.RunFrames(3, StandInWorld.FrameTime);
            return true;
        }

        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
