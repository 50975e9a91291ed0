using AuraServiceLib;
using AsusAuraAnimation;
using UnityEngine;

namespace MelbeTec
{   
    public class KeyColor 
    {
        public KeyCode key = KeyCode.None;
        public uint uColor = 0;
    }
}
