/*
 * Pairs a Unity KeyCode with a uint color, defaulting to None and zero.
 */
using AuraServiceLib;
using BriveriaAuraAnimation;
using UnityEngine;

namespace MelbeTec
{   
    public class KeyColor 
    {
        public KeyCode key = KeyCode.None;
        public uint uColor = 0;
    }
}
