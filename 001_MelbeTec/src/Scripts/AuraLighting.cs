/*
 * Runs lighting effects on a BriveriaAuraService from thread-pool work items. init enters SDK
 * mode, blacks out the lights and queues a background pass that preloads every top-level .gif in
 * the streaming assets folder. Each effect waits on LoadDone until that pass ends, then takes a
 * per-device-type lock. Before taking the lock it sets that device type's WaitSignal, so an effect
 * already running on the same type ends early and a newer request replaces an older one. init must
 * run before any other static method, since they all go through Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using UnityEngine;
using Object = System.Object;

namespace MelbeTec
{
    /// <summary>
    /// One lighting request passed to AuraLightingThread: LightingType 0 holds a colour, 1 flashes
    /// it and 2 plays a GIF, with times in milliseconds.
    /// </summary>
    public class AuraObject
    {
        public int LightingType = 0;
        /// <summary>
        /// The default DEVTYPE_ALL makes colour and flash requests share the ALL lock and signal,
        /// so they interrupt each other.
        /// </summary>
        public UInt32 DevType = AuraLighting.DEVTYPE_ALL;
        public int KeepTime = 1000;
        public Color KeepColor = Color.white;
        public string GifFile = null;
        public int Flicktimes = 5;
        public int FlickInterval = 50;
    }

    public class AuraLighting
    {
        #region DeviceType
        public const uint DEVTYPE_NBKEYBOARD = 0x81000;
        public const uint DEVTYPE_KEYBOARD = 0x80000;
        public const uint DEVTYPE_ALL = 0x0;
        public const uint DEVTYPE_MOTHERBOARD = 0x10000;
        public const uint DEVTYPE_MOTHERBOARDLEDSTRIP = 0x11000;
        public const uint DEVTYPE_AIOPC = 0x12000;
        public const uint DEVTYPE_VGA = 0x20000;
        public const uint DEVTYPE_DISPLAY = 0x30000;
        public const uint DEVTYPE_HEADSET = 0x40000;
        public const uint DEVTYPE_MICROPHONE = 0x50000;
        public const uint DEVTYPE_EXTHD = 0x60000;
        public const uint DEVTYPE_EXTBD = 0x61000;
        public const uint DEVTYPE_DRAM = 0x70000;
        public const uint DEVTYPE_NBKEYBOARD4ZONE = 0x81001;
        public const uint DEVTYPE_MOUSE = 0x90000;
        public const uint DEVTYPE_CHASSIS = 0xB0000;
        public const uint DEVTYPE_PROJECTOR = 0xC0000;
        #endregion

        /// <summary>
        /// One event per device type: a new request sets it to end the effect currently holding
        /// that type's lock.
        /// </summary>
        private Dictionary<uint, ManualResetEvent> WaitSignal;
        /// <summary>
        /// Any devtype used in a request must be a key here and in WaitSignal, or the Dictionary
        /// indexer throws KeyNotFoundException.
        /// </summary>
        private Dictionary<uint, Object> DevTypeLock;

        private static AuraLighting Instance;
        private static readonly Object AllLock = new Object();
        private static readonly Object NBKBLock = new Object();
        private static readonly Object KBLock = new Object();
        /// <summary>
        /// Static, so each new AuraLighting replaces it; effects block on it until PrepareGIFs has
        /// finished.
        /// </summary>
        private static ManualResetEvent LoadDone;
        public static BriveriaAuraService service { get; private set; }

        private BriveriaAuraService auraService = null;

        public AuraLighting()
        {
            WaitSignal = new Dictionary<uint, ManualResetEvent>();
            DevTypeLock = new Dictionary<uint, Object>();

            WaitSignal.Add(DEVTYPE_ALL, new ManualResetEvent(false));
            WaitSignal.Add(DEVTYPE_NBKEYBOARD, new ManualResetEvent(false));
            WaitSignal.Add(DEVTYPE_KEYBOARD, new ManualResetEvent(false));

            // These three types use the static lock objects, so they stay the same objects across
            // instances; the other types get new lock objects per instance.
            DevTypeLock.Add(DEVTYPE_ALL, AllLock);
            DevTypeLock.Add(DEVTYPE_NBKEYBOARD, NBKBLock);
            DevTypeLock.Add(DEVTYPE_KEYBOARD, KBLock);
            foreach (uint devtype in new uint[] { DEVTYPE_MOTHERBOARD, DEVTYPE_MOTHERBOARDLEDSTRIP, DEVTYPE_AIOPC, DEVTYPE_VGA, DEVTYPE_DISPLAY, DEVTYPE_HEADSET, DEVTYPE_MICROPHONE,
                                                  DEVTYPE_EXTHD, DEVTYPE_EXTBD, DEVTYPE_DRAM, DEVTYPE_NBKEYBOARD4ZONE, DEVTYPE_MOUSE, DEVTYPE_CHASSIS, DEVTYPE_PROJECTOR })
            {
                WaitSignal.Add(devtype, new ManualResetEvent(false));
                DevTypeLock.Add(devtype, new Object());
            }
            LoadDone = new ManualResetEvent(false);
            LoadDone.Reset();
        }

        public static int framerate = 30;

        public static void init()
        {
            Instance = new AuraLighting();
            Instance.auraService = new BriveriaAuraService();
            service = Instance.auraService;
            // SDK mode is entered before any light call; the lights are set to black with alpha
            // 255 before preloading starts.
            Instance.auraService.EnterSDKMode();
            Instance.auraService.SetAllLightsToColor(0, 0, 0, 255);
            // Preloading runs on the pool so init returns at once; effects queued meanwhile wait
            // on LoadDone.
            ThreadPool.QueueUserWorkItem(PrepareGIFs, Instance);
        }

        private static void PrepareGIFs(System.Object obj)
        {
            // Per-key support is checked once; each GIF is loaded only for the keyboard types that
            // report it.
            var isnbkb = Instance.auraService.IsPerkeyDevice(DEVTYPE_NBKEYBOARD);
            var iskb = Instance.auraService.IsPerkeyDevice(DEVTYPE_KEYBOARD);

            // A missing folder yields no files, so the loop is skipped and LoadDone is still set.
            var filesname = Directory.Exists(Application.streamingAssetsPath) ? Directory.GetFiles(Application.streamingAssetsPath, "*.gif", SearchOption.TopDirectoryOnly) : new String[0];
            foreach (var file in filesname)
            {
                if(isnbkb)
                    Instance.auraService.CreateDevAnimationFullFrameLayerWithGIF(DEVTYPE_NBKEYBOARD, file, true);
                if(iskb)
                    Instance.auraService.CreateDevAnimationFullFrameLayerWithGIF(DEVTYPE_KEYBOARD, file, true);
            }
            // The preloaded layers are cleared again, leaving no animation active when effects
            // start.
            Instance.auraService.ClearDevAnimationLayers(DEVTYPE_NBKEYBOARD);
            Instance.auraService.ClearDevAnimationLayers(DEVTYPE_KEYBOARD);
            LoadDone.Set();
        }

        public static void deinit()
        {
            Instance.auraService.ExitSDKMode();
        }

        public static void SetAllLightToColor(Color color)
        {
            // Unity channels in 0..1 are scaled to 0..255 and truncated, e.g. r = 0.5 gives 127;
            // alpha is always 255.
            Instance.auraService.SetAllLightsToColor((uint)(255 * color.r), (uint)(255 * color.g), (uint)(255 * color.b), 255);
        }

        public static void KeepLightingToColor(Color color, int time)
        {
            AuraObject lightObjt = new AuraObject();
            lightObjt.LightingType = 0; // keep color
            lightObjt.KeepColor = color;
            lightObjt.KeepTime = time;

            ThreadPool.QueueUserWorkItem(AuraLightingThread, lightObjt);
        }

        public static void FlickLightingToColor(Color color, int keeptime, int flicktimes, int flickInterval)
        {
            AuraObject lightObjt = new AuraObject();
            lightObjt.LightingType = 1; // flick
            lightObjt.KeepColor = color;
            lightObjt.KeepTime = keeptime;
            lightObjt.Flicktimes = flicktimes;
            lightObjt.FlickInterval = flickInterval;

            ThreadPool.QueueUserWorkItem(AuraLightingThread, lightObjt);
        }

        public static void PlayGIF(uint devtype, String filename, int keeptime)
        {
            AuraObject lightObjt = new AuraObject();
            lightObjt.DevType = devtype;
            lightObjt.LightingType = 2; // GIF
            lightObjt.KeepTime = keeptime;
            // The name is given without an extension, e.g. "intro" becomes
            // streamingAssetsPath/intro.gif.
            lightObjt.GifFile = Path.Combine(Application.streamingAssetsPath, filename + ".gif");

            ThreadPool.QueueUserWorkItem(AuraLightingThread, lightObjt);
        }

        #region Lighting Thread
        static void AuraLightingThread(System.Object obj)
        {
            LoadDone.WaitOne();
            AuraObject lightObjt = (AuraObject)obj;

            // Set before waiting for the lock, so the effect that holds it wakes from its WaitOne
            // and leaves.
            Instance.WaitSignal[lightObjt.DevType].Set();
            BriveriaAuraService.OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("{1} : DevType: 0x{0:X} signal set", lightObjt.DevType, Thread.CurrentThread.ManagedThreadId));
            var DevLock = Instance.DevTypeLock[lightObjt.DevType];
            Monitor.Enter(DevLock);
            try
            {
                BriveriaAuraService.OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("{1} : DevType: 0x{0:X} Lock entry", lightObjt.DevType, Thread.CurrentThread.ManagedThreadId));
                // Reset after the lock is taken, so this effect's own waits are not ended by its
                // own earlier Set.
                Instance.WaitSignal[lightObjt.DevType].Reset();
                switch (lightObjt.LightingType)
                {
                    case 1: // flick
                        // Each cycle shows the colour for KeepTime ms, then black for
                        // FlickInterval ms, so a normal finish leaves the lights black.
                        for (int i = 0; i < lightObjt.Flicktimes; i++)
                        {
                            SetAllLightToColor(lightObjt.KeepColor);
                            // A true result means a newer request arrived; the lights are left as
                            // they are for that request to set.
                            if (Instance.WaitSignal[lightObjt.DevType].WaitOne(lightObjt.KeepTime))
                            {
                                break;
                            }
                            else
                            {
                                SetAllLightToColor(Color.black);
                                if (Instance.WaitSignal[lightObjt.DevType].WaitOne(lightObjt.FlickInterval))
                                {
                                    break;
                                }
                            }

                        }
                        break;
                    case 2: // gif
                        Instance.auraService.CreateDevAnimationFullFrameLayerWithGIF(lightObjt.DevType, lightObjt.GifFile, true);
                        // Multiplying before dividing keeps short times from becoming zero:
                        // KeepTime 2000 at 30 fps gives 60 frames, each waiting 1000/30 = 33 ms,
                        // about 1980 ms in all.
                        for (int i = 0; i < lightObjt.KeepTime * framerate / 1000; i++)
                        {
                            Instance.auraService.UpdateDevAnimation(lightObjt.DevType);
                            if (Instance.WaitSignal[lightObjt.DevType].WaitOne(1000 / framerate))
                            {
                                BriveriaAuraService.OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("{1} : DevType: 0x{0:X} Signel been trigger", lightObjt.DevType, Thread.CurrentThread.ManagedThreadId));
                                break;
                            }
                        }
                        // Layers are cleared and the lights go black even when interrupted, unlike
                        // the colour and flash cases.
                        Instance.auraService.ClearDevAnimationLayers(lightObjt.DevType);
                        SetAllLightToColor(Color.black);
                        break;
                    default: // keep
                        SetAllLightToColor(lightObjt.KeepColor);
                        // If interrupted, the colour stays on for the newer request; otherwise it
                        // is turned off after KeepTime.
                        if (Instance.WaitSignal[lightObjt.DevType].WaitOne(lightObjt.KeepTime))
                        {
                            break;
                        }
                        SetAllLightToColor(Color.black);
                        break;
                }
            }
            finally
            {
                // Released in finally, so an exception from the service does not leave this device
                // type locked for later requests.
                Monitor.Exit(DevLock);
            }
            BriveriaAuraService.OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("{1} : DevType: 0x{0:X} Lock leave", lightObjt.DevType, Thread.CurrentThread.ManagedThreadId));
        }
        #endregion
    }
}
