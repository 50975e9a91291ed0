// The game's part: lights the simulated laptop through the plug-in as a Unity game would.
using System;
using System.Threading;
using MelbeTec;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            AuraLighting.init();
            Thread.Sleep(1000);

            AuraLighting.SetAllLightToColor(new Color(0, 0, 1, 1));
            Thread.Sleep(1000);

            AuraLighting.service.UpdateDevKeyLightRGBToKeyCodeArray(AuraLighting.DEVTYPE_NBKEYBOARD,
                new KeyCode[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D }, 255, 255, 0, 255);
            Thread.Sleep(1000);

            AuraLighting.KeepLightingToColor(new Color(1, 0, 0, 1), 1000);
            Thread.Sleep(1500);

            AuraLighting.FlickLightingToColor(Color.white, 300, 3, 300);
            Thread.Sleep(2500);

            AuraLighting.PlayGIF(AuraLighting.DEVTYPE_NBKEYBOARD, "blink", 1000);
            Thread.Sleep(1500);

            AuraLighting.deinit();
            // The plug-in's apply threads run until the process ends, as Unity ends them at quit.
            Environment.Exit(0);
        }
    }
}
