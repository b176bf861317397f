using BepInEx.Configuration;
using UnityEngine;

namespace BazaarGauntlet
{
    internal sealed partial class GauntletHud
    {
        // True on the frame the shortcut's main key goes down.
        static bool Pressed(KeyboardShortcut shortcut) => Input.GetKeyDown(shortcut.MainKey);
    }
}
