/*
 * Tests BepInEx keyboard shortcuts through caller-supplied key predicates, so any input source can
 * answer. A shortcut with no main key never counts as down, and every modifier must be held.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ElbeTec.Input;

public static class GameplayShortcut
{
    public static bool ModifiersHeld(KeyboardShortcut shortcut, System.Func<KeyCode, bool> keyHeld)
    {
        foreach (KeyCode key in shortcut.Modifiers)
            if (!keyHeld(key)) return false;
        return true;
    }

    public static bool IsDown(KeyboardShortcut shortcut, System.Func<KeyCode, bool> keyDown, System.Func<KeyCode, bool> keyHeld)
    {
        if (shortcut.MainKey == KeyCode.None || !keyDown(shortcut.MainKey)) return false;
        return ModifiersHeld(shortcut, keyHeld);
    }
}
