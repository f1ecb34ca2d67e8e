// Stand-in for the game's ZInput and Utils: named buttons read from the keyboard state, and small static helpers.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance { get; private set; } = new ZInput();

    // Button name -> key; names without a key (the gamepad's "Joy..." buttons) are never pressed.
    public readonly Dictionary<string, KeyCode> m_buttons = new()
    {
        ["Use"] = KeyCode.E,
        ["Crouch"] = KeyCode.LeftControl,
        ["Jump"] = KeyCode.Space,
        ["Attack"] = KeyCode.Mouse0,
        ["AltPlace"] = KeyCode.LeftShift,
        ["Remove"] = KeyCode.Mouse2,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Block"] = KeyCode.Mouse1,
        ["Run"] = KeyCode.LeftShift,
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
    };

    public void AddButton(string name, KeyCode key) => m_buttons[name] = key;

    private static KeyCode Key(string name) =>
        instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;

    public static bool GetButton(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    public static bool GetButtonUp(string name)
    {
        KeyCode key = Key(name);
        return key != KeyCode.None && Input.GetKeyUp(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    // The prefab name of an instance: its name without "(Clone)" or anything after the first space or parenthesis.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
