// The game's part: lights the simulated laptop through the plug-in as a Unity game would.
using System;
using System.Threading;
using MelbeTec;
using TPLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // These objects serve only as the context argument of the log messages below, naming
            // which lights each step is aimed at.
            Object allLights = new Object { name = "All lights" };
            Object keyboard = new Object { name = "Keyboard" };

            TPDebug.Log("init: take the lights and turn them black", allLights);
            AuraLighting.init();
            // Each sleep keeps the current effect on view for a while before the next call changes
            // the lights.
            Thread.Sleep(1000);

            TPDebug.Log("blue", allLights);
            AuraLighting.SetAllLightToColor(new Color(0, 0, 1, 1));
            Thread.Sleep(1000);

            TPDebug.Log("W, A, S and D yellow", keyboard);
            // Calls the service directly to colour only these four keys; 255, 255, 0 are red,
            // green and blue, which gives yellow.
            AuraLighting.service.UpdateDevKeyLightRGBToKeyCodeArray(AuraLighting.DEVTYPE_NBKEYBOARD,
                new KeyCode[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D }, 255, 255, 0, 255);
            Thread.Sleep(1000);

            TPDebug.Log("red for 1 s, then black", allLights);
            AuraLighting.KeepLightingToColor(new Color(1, 0, 0, 1), 1000);
            // Sleeping 1500 ms, longer than the 1000 ms hold, lets the return to black show before
            // the next step.
            Thread.Sleep(1500);

            TPDebug.Log("white flicks 3 times", allLights);
            AuraLighting.FlickLightingToColor(Color.white, 300, 3, 300);
            // The 2500 ms pause leaves the three flicks time to finish before the GIF starts.
            Thread.Sleep(2500);

            TPDebug.Log("blink.gif for 1 s, then black", keyboard);
            AuraLighting.PlayGIF(AuraLighting.DEVTYPE_NBKEYBOARD, "blink", 1000);
            Thread.Sleep(1500);

            TPDebug.Log("deinit: hand the lights back", allLights);
            AuraLighting.deinit();
            // The plug-in's apply threads run until the process ends, as Unity ends them at quit.
            Environment.Exit(0);
        }
    }
}
