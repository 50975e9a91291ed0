/*
 * Drives RGB lighting through an Aura SDK COM object for Unity code. At construction it reads a
 * debug level from the registry and builds a table from Unity KeyCode values to keyboard key
 * codes. It then creates the SDK object and, unless IsOldNBDrv reports an older notebook driver,
 * enumerates devices into per-device records holding lights, grid size, key positions, an
 * animation and a dedicated apply thread. Public setters change light colors by device type, grid
 * position, index, key, texture, bitmap or animation frame, then call ApplyKeyLight, which only
 * queues the device; that device's thread performs the actual Apply. Colors reach hardware only
 * between EnterSDKMode and ExitSDKMode, because both the queueing and the worker threads check the
 * shared IsTakeSDKToken flag through the static Instance.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using AuraServiceLib;
using Microsoft.Win32;
using UnityEngine;

namespace MelbeTec
{
    /// <summary>
    /// The constructor stores each new object in the static Instance field. The static apply
    /// threads and ApplyKeyLight read IsTakeSDKToken through that field, so the most recently
    /// constructed object decides whether any queued apply reaches hardware.
    /// </summary>
    public class BriveriaAuraService
    {
        /// <summary>
        /// Levels for OUTPUT_LOG: a message is written only when its level is at or above
        /// DEBUG_LEVEL. With DEBUG_LEVEL 3, DEBUG_DEBUG and DEBUG_CRITICAL messages appear and
        /// DEBUG_INFO ones do not.
        /// </summary>
        public const int DEBUG_CRITICAL = 5;
        public const int DEBUG_DEBUG = 3;
        public const int DEBUG_INFO = 1;

        /// <summary>
        /// The only route from the static ApplyThread back to the owning object's IsTakeSDKToken
        /// flag.
        /// </summary>
        private static BriveriaAuraService Instance;

        private const String OBJECT_STRING = "AsRogAuraService.ServiceMediator";
        private const String AURASDK_CLSID = "{05921124-5057-483E-A037-E9497B523590}";
        private const String AURASDK_PROGID = "aura.sdk.1";
        private const String SET_LUA_SCRIPT_PATH = "set_Lua_Script";
        private const String SET_XML_SCRIPT_FUNC = "set_XmlGameScript";
        private const String SET_EXTERNAL_SIGNAL = "set_Lua_ExternalSignal";

        /// <summary>
        /// These command numbers equal the &lt;cmd&gt; values embedded in the AURA_MSG_* command
        /// strings below.
        /// </summary>
        private const int AURA_CMD_EXIT_GAME = 0;
        private const int AURA_CMD_INIT_GAME = 1;
        private const int AURA_CMD_SET_SCRIPT = 2;

        /// <summary>
        /// Concatenated as head, one command string, script text, then AURA_MSG_END, the pieces
        /// form one well-formed root element: each command string opens the script element and
        /// AURA_MSG_END closes it together with root.
        /// </summary>
        private const String AURA_MSG_HEAD = "<root><header>BRIVERIA_AURA</header><version>1.0</version>";
        private const String AURA_MSG_QUIT_GAME = "<cmd>0</cmd><script>";
        private const String AURA_MSG_INIT_ENGINE = "<cmd>1</cmd><script>";
        private const String AURA_MSG_SEND_SCRIPT = "<cmd>2</cmd><script>";
        private const String AURA_MSG_END = "</script></root>";


        // LED device types
        public const uint DEVTYPE_NBKEYBOARD = 0x00081000;
        public const uint DEVTYPE_KEYBOARD = 0x00080000;
        /// <summary>
        /// DEVTYPE_ALL is 0 and is what EnumerateDev passes to Enumerate. Device types are compared
        /// by exact equality throughout, so a subtype differing only in low bits, such as
        /// DEVTYPE_KEYBOARD_5ZONE_RGB_LIGHTING against DEVTYPE_KEYBOARD, is not handled by the
        /// keyboard-only methods.
        /// </summary>
        public const uint DEVTYPE_ALL = 0x00000000;
        public const uint DEVTYPE_MOTHERBOARD = 0x00010000;
        public const uint DEVTYPE_MOTHERBOARDLEDSTRIP = 0x00011000;
        public const uint DEVTYPE_AIOPC = 0x00012000;
        public const uint DEVTYPE_NOTEBOOK_CHASSIS_RGB_LIGHTING = 0x00013000;
        public const uint DEVTYPE_MIDIBOX_RGB_LIGHTING = 0x00014000;
        public const uint DEVTYPE_VGA = 0x00020000;
        public const uint DEVTYPE_DISPLAY = 0x00030000;
        public const uint DEVTYPE_HEADSET = 0x00040000;
        public const uint DEVTYPE_HEADSETSTAND_RGB_LIGHTING = 0x00041000;
        public const uint DEVTYPE_AUDIO_ADAPTER_RGB_LIGHTING = 0x00042000;
        public const uint DEVTYPE_MICROPHONE = 0x00050000;
        public const uint DEVTYPE_EXTHD = 0x00060000;
        public const uint DEVTYPE_EXTBD = 0x00061000;
        public const uint DEVTYPE_EXT_SSD_DRIVER_RGB_LIGHTING = 0x00062000;
        public const uint DEVTYPE_M2_SSD_DRIVER_RGB_LIGHTING = 0x00062100;
        public const uint DEVTYPE_EXTERNAL_GENERAL_RGB_LIGHTING = 0x00063000;
        public const uint DEVTYPE_DRAM = 0x00070000;
        public const uint DEVTYPE_NBKEYBOARD4ZONE = 0x00081001;
        public const uint DEVTYPE_KEYBOARD_5ZONE_RGB_LIGHTING = 0x00080001;
        public const uint DEVTYPE_MOUSE = 0x00090000;
        public const uint DEVTYPE_MOUSEPAD_RGB_LIGHTING = 0x00091000;
        public const uint DEVTYPE_HUE_RGB_LIGHTING = 0x000A0000;
        public const uint DEVTYPE_PHONE_RGB_LIGHTING = 0x000A1000;
        public const uint DEVTYPE_CHASSIS = 0x000B0000;
        public const uint DEVTYPE_PROJECTOR = 0x000C0000;
        public const uint DEVTYPE_LAMP_RGB_LIGHTING = 0x000C1000;
        public const uint DEVTYPE_WATER_COOLER_RGB_LIGHTING = 0x000D1000;
        public const uint DEVTYPE_ADDRESSABLE_LIGHTING_BOX = 0x000E0000;
        public const uint DEVTYPE_ADDRESSABLE_LIGHTING_CARD = 0x000E0001;
        public const uint DEVTYPE_EXT_HEADER_RGB_LIGHTING = 0x000F0000;

        /// <summary>
        /// Length of AuraKeyTable and of each device's keyLocation array. Both are indexed by the
        /// integer value of a Unity KeyCode, and the public key methods reject values of 1024 or
        /// more before indexing.
        /// </summary>
        private const int MAX_KEY_DEFINE = 1024;

        /// <summary>
        /// Created in the constructor. EnterSDKMode calls SwitchMode on it, and ExitSDKMode casts
        /// it to IAuraSdk2 to release control.
        /// </summary>
        private IAuraSdk m_sdk;
        /// <summary>
        /// Collection returned by Enumerate; each AuraDev in devList keeps a reference to one of
        /// its devices.
        /// </summary>
        private IAuraSyncDeviceCollection m_syncdevices;
        /// <summary>
        /// devList and simpledevList are filled together in enumeration order, one entry each per
        /// device. simpledevList holds only type and grid size and is handed out by
        /// GetEnumerateDevice.
        /// </summary>
        private List<AuraDev> devList;
        private List<AuraEnumerateDev> simpledevList;
        /// <summary>
        /// Maps a Unity KeyCode integer to the key code used with IAuraSyncKeyboard and
        /// IAuraRgbKey.Code; 0 marks a KeyCode with no mapping.
        /// </summary>
        private UInt16[] AuraKeyTable;
        /// <summary>
        /// True between EnterSDKMode and ExitSDKMode. While false, ApplyKeyLight queues nothing and
        /// the worker threads discard their queues instead of applying.
        /// </summary>
        private bool IsTakeSDKToken;

        /// <summary>
        /// Static so the static OUTPUT_LOG can read it. The constructor replaces this default with
        /// the registry value before it logs anything.
        /// </summary>
        private static int DEBUG_LEVEL = DEBUG_DEBUG;

        /// <summary>
        /// Frees the GDI bitmap handle that UpdateDevAnimation gets from the animation, once its
        /// pixels are copied into a managed Bitmap.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Each accepted message goes to both the Unity console and the debugger output with the
        /// same prefix.
        /// </summary>
        public static void OUTPUT_LOG(int debuglevel, String msg)
        {
            if (debuglevel >= DEBUG_LEVEL)
            {
                UnityEngine.Debug.Log("[Aura Unity Plugin] " + msg);
                System.Diagnostics.Debug.WriteLine("[Aura Unity Plugin] " + msg);
            }
        }

        /// <summary>
        /// Order matters: the debug level is read first so later logging honors it, and the key
        /// table is built before EnumerateDev looks up key positions through it. A failure to
        /// create the COM object is logged as critical and rethrown, so no object results. When
        /// IsOldNBDrv reports an older driver, enumeration is skipped and devList stays empty, so
        /// every per-device setter finds nothing to change.
        /// </summary>
        public BriveriaAuraService()
        {
            Instance = this;
            DEBUG_LEVEL = GetDebugLevel();
            IsTakeSDKToken = false;

            AuraKeyTable = new UInt16[MAX_KEY_DEFINE];
            ConstructAuraKeyTable();

            try
            {
                m_sdk = new AuraSdkClass();
            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "BriveriaAuraService new exception: " + ex.ToString());
                throw;
            }
            devList = new List<AuraDev>();
            simpledevList = new List<AuraEnumerateDev>();
            if (!IsOldNBDrv())
                EnumerateDev();
        }

        /// <summary>
        /// Tries the 32-bit registry view path first and falls back to the plain Software path;
        /// each attempt throws, and is logged, if a key is missing or the value does not parse. If
        /// both attempts fail, the result is DEBUG_CRITICAL, so only critical messages are logged.
        /// </summary>
        private int GetDebugLevel()
        {
            RegistryKey regKey;
            int ret;

            try
            {
                regKey = Registry.LocalMachine.OpenSubKey("Software\\WOW6432Node\\BRIVERIA", false);
                regKey = regKey.OpenSubKey("AURAUnityPlugin", false);
                // An absent DEBUG_LEVEL value under an existing key gives the default string "5".
                // A value that is not a string becomes null through the as cast, and Int32.Parse
                // then throws, which sends control to the fallback.
                ret = Int32.Parse(regKey.GetValue("DEBUG_LEVEL", "5") as String);
            }
            catch (Exception ex)
            {
                // Written directly, not through OUTPUT_LOG, so the failure is reported whatever
                // DEBUG_LEVEL holds.
                UnityEngine.Debug.Log("[Aura Unity Plugin] " + ex.ToString());
                System.Diagnostics.Debug.WriteLine("[Aura Unity Plugin] " + ex.ToString());

                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey("Software\\BRIVERIA", false);
                    regKey = regKey.OpenSubKey("AURAUnityPlugin", false);
                    ret = Int32.Parse(regKey.GetValue("DEBUG_LEVEL", "5") as String);
                }
                catch (Exception ex2)
                {
                    UnityEngine.Debug.Log("[Aura Unity Plugin] " + ex2.ToString());
                    System.Diagnostics.Debug.WriteLine("[Aura Unity Plugin] " + ex2.ToString());
                    ret = DEBUG_CRITICAL;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the Version string of a fixed registry entry and splits it on dots. The result is
        /// true only when the first three parts are at most 2, 3 and 14 respectively: "2.3.14" and
        /// "1.0.0" give true, while "2.4.0" and "2.3.15" give false. Any failure, such as a missing
        /// key, fewer than three parts or a non-numeric part, is logged and yields false. The
        /// registry is read again on every call.
        /// </summary>
        private bool IsOldNBDrv()
        {
            bool result = false;
            try
            {
                RegistryKey regKey = Registry.ClassesRoot.OpenSubKey("CLSID\\{9C9E903E-BBC7-4A0E-8326-ED6AC85B9FCC}\\Instance\\{E9BBD754-6CF4-492E-BA89-782177A2771B}\\Instance\\{3F49AD29-52D9-46A5-A608-203D54E7D12A}", false);

                String nb_halVersion;

                nb_halVersion = regKey.GetValue("Version", "") as String;

                var ver = nb_halVersion.Split('.');

                UnityEngine.Debug.Log("[Aura Unity Plugin] nb hal version = " + nb_halVersion);

                if (Int32.Parse(ver[0]) <= 2 && Int32.Parse(ver[1]) <= 3 && Int32.Parse(ver[2]) <= 14)
                    result = true;

                return result;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[Aura Unity Plugin] " + ex.ToString());
                System.Diagnostics.Debug.WriteLine("[Aura Unity Plugin] " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Body of each device's background thread, started once per device in EnumerateDev. Each
        /// pass dequeues one entry; an empty Queue throws InvalidOperationException, which is
        /// caught, so an idle thread polls with a 1 ms sleep. The dequeued item is only a signal,
        /// since the thread always applies its own device. Exceptions from Apply are caught the
        /// same way.
        /// </summary>
        private static void ApplyThread(object obj)
        {
            AuraDev auraDev = (AuraDev)obj;

            while (true)
            {
                try
                {
                    auraDev.ApplyQueue.Dequeue();

                    // Once the SDK token has been given up, everything still queued is discarded
                    // and allDone is set. This releases the ExitSDKMode call that is waiting on
                    // this device.
                    if (!Instance.IsTakeSDKToken)
                    {
                        auraDev.ApplyQueue.Clear();
                        auraDev.allDone.Set();
                        continue;
                    }

                    auraDev.device.Apply();
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(1);
                }

            }
        }

        /// <summary>
        /// Builds one AuraDev and one AuraEnumerateDev per SDK device. It starts each device's
        /// apply thread only after both records are in their lists. A second call clears both lists
        /// before refilling them.
        /// </summary>
        private void EnumerateDev()
        {
            OUTPUT_LOG(DEBUG_DEBUG, "EnumerateDev: Before m_sdk.Enumerate(0)");
            this.m_syncdevices = this.m_sdk.Enumerate(DEVTYPE_ALL);
            OUTPUT_LOG(DEBUG_DEBUG, "EnumerateDev: After m_sdk.Enumerate(0)");

            devList.Clear();
            simpledevList.Clear();

            foreach (IAuraSyncDevice dev in this.m_syncdevices)
            {
                OUTPUT_LOG(DEBUG_DEBUG, "dev.Type: " + dev.Type);
                OUTPUT_LOG(DEBUG_DEBUG, "dev.Name: " + dev.Name);
                OUTPUT_LOG(DEBUG_DEBUG, "dev.Width: " + dev.Width);
                OUTPUT_LOG(DEBUG_DEBUG, "dev.Height: " + dev.Height);
                OUTPUT_LOG(DEBUG_DEBUG, "dev.Lights.Count: " + dev.Lights.Count);

                AuraDev auraDev = new AuraDev();
                AuraEnumerateDev enumAuraDev;

                auraDev.devType = dev.Type;
                auraDev.device = dev;
                // When the SDK reports no grid (width or height 0), the device is treated as one
                // row holding all its lights: a strip with Width 0 and 60 lights becomes 60 by 1.
                // The same rule sizes animationBitmap and the AuraEnumerateDev entry.
                auraDev.width = dev.Width == 0x0 || dev.Height == 0x0 ? (int)dev.Lights.Count : (int)dev.Width;
                auraDev.height = dev.Width == 0x0 || dev.Height == 0x0 ? 1 : (int)dev.Height;
                auraDev.lightArray = new IAuraRgbLight[dev.Lights.Count];
                auraDev.lightArrayLength = 0x0;
                auraDev.animation = new BriveriaAuraAnimation.AuraAnimation();
                auraDev.animationBitmap = new Bitmap(dev.Width == 0x0 || dev.Height == 0x0 ? (int)dev.Lights.Count : (int)dev.Width,
                                                     dev.Width == 0x0 || dev.Height == 0x0 ? 1 : (int)dev.Height);
                auraDev.keyLocation = new System.Drawing.Point[MAX_KEY_DEFINE];
                // Only keyboard types with more than 10 lights count as per-key. A keyboard type
                // with, say, 4 lights keeps IsPerkey false, and the per-key color methods skip it.
                auraDev.IsPerkey = (dev.Type == DEVTYPE_KEYBOARD || dev.Type == DEVTYPE_NBKEYBOARD) && dev.Lights.Count > 10;
                auraDev.LayerTable = new Dictionary<string, BriveriaAuraAnimation.IAuraLayer>();
                auraDev.ApplyLock = new object();
                auraDev.ApplyThread = new Thread(ApplyThread);
                // This is only an initial capacity; the Queue grows past 4096 entries if applies
                // are queued faster than the thread drains them.
                auraDev.ApplyQueue = new Queue<AuraDev>(4096);




                enumAuraDev = new AuraEnumerateDev();
                enumAuraDev.devType = dev.Type;
                enumAuraDev.width = dev.Width == 0x0 || dev.Height == 0x0 ? (int)dev.Lights.Count : (int)dev.Width;
                enumAuraDev.height = dev.Width == 0x0 || dev.Height == 0x0 ? 1 : (int)dev.Height;

                // Keys that are never found keep (0,0), and GetKeyCodeX and GetKeyCodeY then
                // return those zeros.
                for (int y = 0; y < MAX_KEY_DEFINE; y++)
                    auraDev.keyLocation[y] = new System.Drawing.Point(0, 0);

                auraDev.animation.init(auraDev.width, auraDev.height);

                UInt32 lightcount = 0;

                // lightArray is filled in the SDK's light order. The setters index it row-major as
                // width * y + x, so grid positions depend on that order.
                foreach (IAuraRgbLight light in dev.Lights)
                {
                    auraDev.lightArray[lightcount++] = light;
                }

                auraDev.lightArrayLength = lightcount;

                // For keyboards, each mapped KeyCode is searched among the keyboard's Keys, and
                // the matching key's X and Y are stored at keyLocation[KeyCode]. If several keys
                // carry the same code, the last one found wins.
                if (dev.Type == DEVTYPE_KEYBOARD || dev.Type == DEVTYPE_NBKEYBOARD)
                {
                    IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)dev;

                    for (int i = 0; i < MAX_KEY_DEFINE; i++)
                    {

                        if (AuraKeyTable[i] == 0)
                            continue;

                        foreach (IAuraRgbKey k in keyboard.Keys)
                        {
                            if (k.Code == AuraKeyTable[i])
                            {
                                auraDev.keyLocation[i].X = k.X;
                                auraDev.keyLocation[i].Y = k.Y;

                                OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("AuraWrapper: auraDev.keyLocation[{0}] =>({1},{2})", i, k.X, k.Y));

                            }
                        }
                    }
                }


                devList.Add(auraDev);
                simpledevList.Add(enumAuraDev);

                // Started after the record is in devList, so the thread and the setters work on
                // the same AuraDev object.
                auraDev.ApplyThread.Start(auraDev);
            }


        }

        /// <summary>
        /// Returns the live list rather than a copy, so a caller that changes it changes what later
        /// calls return.
        /// </summary>
        public List<AuraEnumerateDev> GetEnumerateDevice()
        {
            return simpledevList;
        }



        /// <summary>
        /// Packs red into the lowest byte, then green, blue, and the a argument in the top byte.
        /// Example: r=255, g=128, b=0, a=0 gives 0x000080FF. Channels are not masked, so a value
        /// above 255 spills into the next byte. The picture-based callers pass a as 0.
        /// </summary>
        private UInt32 RGBToUInt(UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            UInt32 value = r | a << 24 | g << 8 | b << 16;
            return value;
        }

        /// <summary>
        /// Calls SwitchMode on the SDK before setting IsTakeSDKToken. Until the flag is set,
        /// ApplyKeyLight queues nothing, so colors set earlier reach hardware only with the next
        /// apply after this call. On an older notebook driver nothing happens.
        /// </summary>
        public void EnterSDKMode()
        {
            if (!IsOldNBDrv())
            {
                OUTPUT_LOG(DEBUG_DEBUG, "AuraWrapper: EnterSDKMode()");
                this.m_sdk.SwitchMode();
                IsTakeSDKToken = true;
            }
        }

        /// <summary>
        /// Clears the flag first so new ApplyKeyLight calls stop queueing, then waits 200 ms. For
        /// each device it resets allDone, queues one entry and blocks until that device's thread
        /// sees the cleared flag, drops its queue and sets allDone. Only after every device has
        /// passed this point does ReleaseControl(0) run, so each thread has finished any Apply it
        /// was running. On an older notebook driver nothing happens.
        /// </summary>
        public void ExitSDKMode()
        {
            if (!IsOldNBDrv())
            {
                OUTPUT_LOG(DEBUG_DEBUG, "AuraWrapper: ExitSDKMode() start");
                IsTakeSDKToken = false;
                Thread.Sleep(200);
                foreach (AuraDev d in devList)
                {

                    d.allDone.Reset();
                    d.ApplyQueue.Enqueue(d);

                    d.allDone.WaitOne();
                }
                var sdk = (IAuraSdk2)this.m_sdk;
                sdk.ReleaseControl(0);
                OUTPUT_LOG(DEBUG_DEBUG, "AuraWrapper: ExitSDKMode() end");
            }
        }

        /// <summary>
        /// Paints every light of every enumerated device with one packed color and queues an apply
        /// per device. An exception from any device is logged and ends the loop, leaving later
        /// devices unchanged.
        /// </summary>
        public void SetAllLightsToColor(UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            UInt32 uColor = this.RGBToUInt(r, g, b, a);
            try
            {
                foreach (AuraDev auraDev in devList)
                {
                    OUTPUT_LOG(DEBUG_DEBUG, string.Format("SetAllLightsToColor({1}, {2}, {3}, {4}) to devtype= 0x{0:X}", auraDev.devType, r, g, b, a));
                    foreach (IAuraRgbLight light in auraDev.lightArray)
                    {
                        OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("AuraWarper: set color({0}))", uColor));
                        light.Color = uColor;
                    }

                    this.ApplyKeyLight(auraDev);
                }

            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, ex.ToString());
            }
        }

        /// <summary>
        /// Works like SetAllLightsToColor, but devices whose type equals devType exactly are left
        /// alone: they are neither painted nor applied.
        /// </summary>
        public void SetAllLightsToColorExceptDevType(UInt32 r, UInt32 g, UInt32 b, UInt32 a, UInt32 devType)
        {
            UInt32 uColor = this.RGBToUInt(r, g, b, a);
            try
            {
                foreach (AuraDev auraDev in devList)
                {
                    if (auraDev.devType != devType)
                    {
                        OUTPUT_LOG(DEBUG_DEBUG, string.Format("SetAllLightsToColorExceptDevType({1}, {2}, {3}, {4}) except to devtype= 0x{0:X}", auraDev.devType, r, g, b, a));
                        foreach (IAuraRgbLight light in auraDev.lightArray)
                        {
                            OUTPUT_LOG(BriveriaAuraService.DEBUG_INFO, string.Format("AuraWarper: set color({0}))", uColor));
                            light.Color = uColor;
                        }

                        this.ApplyKeyLight(auraDev);
                    }
                }

            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, ex.ToString());
            }
        }

        /// <summary>
        /// Accepts only keyboard types. For each per-key device of that type, the lights of
        /// ExceptKeys are collected in dic and keep their current color while every other light
        /// gets the new one. Devices of other types, and non-per-key devices of the same type, are
        /// painted entirely, and every device is applied.
        /// </summary>
        public void SetAllLightsToColorExceptKeys(UInt32 r, UInt32 g, UInt32 b, UInt32 a, UInt32 devType, KeyCode[] ExceptKeys)
        {
            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "SetAllLightsToColorExceptKeys: DEVTYPE wrong!");
                return;
            }

            UInt32 uColor = this.RGBToUInt(r, g, b, a);
            Dictionary<IAuraRgbLight, KeyCode> dic = new Dictionary<IAuraRgbLight, KeyCode>();

            try
            {
                foreach (AuraDev auraDev in devList)
                {
                    if (auraDev.devType == devType && auraDev.IsPerkey)
                    {
                        OUTPUT_LOG(DEBUG_DEBUG, string.Format("SetAllLightsToColorExceptKeys({1}, {2}, {3}, {4}) except to devtype= 0x{0:X}", auraDev.devType, r, g, b, a));

                        IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)auraDev.device;

                        foreach (KeyCode key in ExceptKeys)
                        {
                            if ((int)key >= MAX_KEY_DEFINE)
                            {
                                OUTPUT_LOG(DEBUG_CRITICAL, "SetAllLightsToColorExceptKeys: Key Code out of range! Skip this keycode");
                                continue;
                            }

                            // A key the keyboard cannot resolve yields null here, and that key is
                            // simply not kept out of the repaint.
                            IAuraRgbLight light = keyboard[AuraKeyTable[(int)key]];

                            if (light != null)
                            {
                                // Add throws on a light that is already present, so repeating a
                                // key in ExceptKeys raises an exception. The outer catch logs it,
                                // and the loop over devices ends.
                                dic.Add(light, key);
                            }
                        }
                    }

                    foreach (IAuraRgbLight light in auraDev.lightArray)
                    {
                        if (auraDev.devType != devType)
                        {
                            light.Color = uColor;
                            continue;
                        }

                        KeyCode key;
                        if (!dic.TryGetValue(light, out key))
                        {
                            light.Color = uColor;
                            continue;
                        }
                        OUTPUT_LOG(DEBUG_INFO, string.Format("Found {0} key!", key.ToString()));

                    }
                    // Cleared for each device because the collected lights belong to this keyboard
                    // only.
                    dic.Clear();
                    this.ApplyKeyLight(auraDev);
                }

            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, ex.ToString());
            }
        }

        /// <summary>
        /// Reaches the same visible result as SetAllLightsToColorExceptKeys by a different route.
        /// It saves the current color of each ExceptKeys light, paints every light of the device,
        /// then writes the saved colors back by key, instead of testing each light against a
        /// dictionary.
        /// </summary>
        private void SetAllLightsToColorExceptKeysFast(UInt32 r, UInt32 g, UInt32 b, UInt32 a, UInt32 devType, KeyCode[] ExceptKeys)
        {
            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "SetAllLightsToColorExceptKeys: DEVTYPE wrong!");
                return;
            }

            UInt32 uColor = this.RGBToUInt(r, g, b, a);
            List<KeyColor> tempKeyColor = new List<KeyColor>();

            try
            {
                foreach (AuraDev auraDev in devList)
                {
                    if (auraDev.devType == devType && auraDev.IsPerkey)
                    {
                        IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)auraDev.device;

                        foreach (KeyCode key in ExceptKeys)
                        {
                            if ((int)key >= MAX_KEY_DEFINE)
                            {
                                OUTPUT_LOG(DEBUG_CRITICAL, "SetAllLightsToColorExceptKeys: Key Code out of range! Skip this keycode");
                                continue;
                            }

                            IAuraRgbLight light = keyboard[AuraKeyTable[(int)key]];

                            if (light != null)
                            {
                                KeyColor kc = new KeyColor();
                                kc.key = key;
                                kc.uColor = light.Color;
                                tempKeyColor.Add(kc);
                            }
                        }
                    }

                    //paint all
                    foreach (IAuraRgbLight light in auraDev.lightArray)
                    {
                        light.Color = uColor;
                    }


                    if (auraDev.devType == devType && auraDev.IsPerkey)
                    {
                        IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)auraDev.device;
                        foreach (KeyColor tkc in tempKeyColor)
                        {
                            IAuraRgbLight light = keyboard[AuraKeyTable[(int)tkc.key]];

                            if (light != null)
                            {
                                light.Color = tkc.uColor;
                            }
                        }
                    }

                    this.ApplyKeyLight(auraDev);
                }


            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, ex.ToString());
            }
        }

        /// <summary>
        /// True when any enumerated device of exactly this type is per-key.
        /// </summary>
        public bool IsPerkeyDevice(UInt32 devType)
        {
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType && dev.IsPerkey)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the width of the first device of this type in enumeration order, after the
        /// single-row fallback from EnumerateDev; 0 means no such device.
        /// </summary>
        public int GetDevWidth(UInt32 devType)
        {

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                    return dev.width;
            }
            return 0;
        }

        /// <summary>
        /// Uses the first device of the type, like GetDevWidth. The result is 1 for a device
        /// reported without a grid and 0 when no device matches.
        /// </summary>
        public int GetDevHeight(UInt32 devType)
        {

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                    return dev.height;
            }
            return 0;
        }

        /// <summary>
        /// Sets one light by grid position on every device of the type, using the row-major index
        /// width * y + x. Example: width 24, x 3 and y 2 give index 51, which is used only if the
        /// device has more than 51 lights. An out-of-range position is ignored, and nothing is
        /// applied for that device.
        /// </summary>
        public void UpdateDevKeyLightRGB(UInt32 devType, UInt32 x, UInt32 y, UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("UpdateDevKeyLightRGB({5}, {6}) <= ({1}, {2}, {3}, {4}) to devtype= 0x{0:X}", devType, r, g, b, a, x, y));

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {

                    if (x < dev.width && y < dev.height)
                    {
                        if (dev.width * y + x < dev.lightArrayLength)
                        {
                            dev.lightArray[dev.width * y + x].Color = this.RGBToUInt(r, g, b, a);
                            this.ApplyKeyLight(dev);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The index is a position in the SDK's light order. An index at or past the light count is
        /// ignored, and that device is not applied.
        /// </summary>
        public void UpdateDevKeyLightRGBtoIndex(UInt32 devType, UInt32 index, UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("UpdateDevKeyLightRGBtoIndex({5}) <= ({1}, {2}, {3}, {4}) to devtype= 0x{0:X}", devType, r, g, b, a, index));

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    if (index < dev.lightArrayLength)
                    {
                        dev.lightArray[index].Color = this.RGBToUInt(r, g, b, a);
                        this.ApplyKeyLight(dev);
                    }
                }
            }
        }

        /// <summary>
        /// Light count of the first device of the type, or 0 when none matches.
        /// </summary>
        public UInt32 GetDevKeyLightCount(UInt32 devType)
        {
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                    return dev.lightArrayLength;
            }
            return 0;
        }

        /// <summary>
        /// Draws src stretched over a new width-by-height render texture and leaves that target
        /// current for ScaleTexture's ReadPixels. The pixel matrix maps the range 0 to 1 onto the
        /// whole target, so the unit rectangle covers it exactly.
        /// </summary>
        private static void TextureGPUScale(Texture2D src, int width, int height, FilterMode fmode = FilterMode.Trilinear)
        {
            //We need the source texture in VRAM because we render with it
            src.filterMode = fmode;
            // Apply(true) uploads the pixels and regenerates mipmaps, giving the trilinear filter
            // mip levels to sample when shrinking.
            src.Apply(true);
            RenderTexture rtt = new RenderTexture(width, height, 32);
            //Graphics.SetRenderTarget uses RenderBuffer instead of RenderTexture
            UnityEngine.Graphics.SetRenderTarget(rtt);
            //Simple orthographic projection, the size of the quad covering the whole framebuffer depends on the
            //aspect of the projection setup
            GL.LoadPixelMatrix(0, 1, 1, 0);
            // Cleared to transparent black first, so any area the draw does not cover reads back
            // as zero.
            GL.Clear(true, true, new UnityEngine.Color(0, 0, 0, 0));
            UnityEngine.Graphics.DrawTexture(new Rect(0, 0, 1, 1), src);
        }

        /// <summary>
        /// TextureGPUScale must run immediately before ReadPixels, because ReadPixels copies from
        /// whatever render target is current. The result is a new ARGB32 texture of the requested
        /// size.
        /// </summary>
        public static Texture2D ScaleTexture(Texture2D src, int width, int height, FilterMode mode = FilterMode.Trilinear)
        {
            Rect texR = new Rect(0, 0, width, height);
            TextureGPUScale(src, width, height, mode);

            //Get rendered data back to a new texture
            Texture2D result = new Texture2D(width, height, TextureFormat.ARGB32, true);
            //Resize creates a texture in VRAM in the current implementation
            result.Resize(width, height);
            // The last argument asks ReadPixels to recalculate the new texture's mipmaps after
            // copying.
            result.ReadPixels(texR, 0, 0, true);
            return result;
        }

        /// <summary>
        /// Scales the texture to the device grid on the GPU and copies it into the lights with rows
        /// flipped: GetPixels returns the bottom row first, while light rows start at the top. With
        /// height 6, texture row 0 goes to light row 5. Channels are converted from 0..1 floats to
        /// 0..255 by truncation, so 0.5 becomes 127. Positions past lightArrayLength are skipped.
        /// </summary>
        public void UpdateDevKeyLightFrameFromTexture(uint devType, Texture2D captureTexture)
        {
            OUTPUT_LOG(DEBUG_DEBUG, "UpdateDevKeyLightFrameFromTexture devType = " + devType);
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    UnityEngine.Color[] colors;
                    colors = ScaleTexture(captureTexture, dev.width, dev.height, FilterMode.Trilinear).GetPixels();
                    for (uint y = 0; y < dev.height; y++)
                    {
                        for (uint x = 0; x < dev.width; x++)
                        {
                            UnityEngine.Color c = colors[dev.width * y + x];
                            
                            if (dev.width * (dev.height - 1 - y) + x < dev.lightArrayLength)
                                dev.lightArray[dev.width * (dev.height - 1 - y) + x].Color = this.RGBToUInt((uint)(255 * c.r), (uint)(255 * c.g), (uint)(255 * c.b), 0);
                        }
                    }
                    this.ApplyKeyLight(dev);
                }
            }
        }

        /// <summary>
        /// Copies a rectangle of the bitmap into the lights at the same coordinates, with no flip.
        /// It returns 1 as soon as a matching device rejects the input: a null bitmap, an origin
        /// outside the grid, or a rectangle reaching past it. Later devices are then left
        /// untouched. Otherwise it returns 0, including when no device matches. On a 24-wide grid,
        /// ori_x 20 passes with update_width 4 and fails with 5.
        /// </summary>
        public UInt32 UpdateDevKeyLightFrameFromBitmap(uint devType, Bitmap framebitmap, int ori_x, int ori_y, int update_width, int update_height)
        {

            OUTPUT_LOG(DEBUG_DEBUG, "UpdateDevKeyLightFrameFromBitmap devType = " + devType);
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {

                    if (framebitmap == null ||
                         ori_x >= dev.width ||
                         ori_y >= dev.height ||
                         ori_x + update_width > dev.width ||
                         ori_y + update_height > dev.height)
                    {
                        UnityEngine.Debug.Log("UpdateDevKeyLightFrameFromBitmap input parameter fail");
                        return 1;
                    }

                    for (int y = ori_y; y < ori_y + update_height; y++)
                    {
                        for (int x = ori_x; x < ori_x + update_width; x++)
                        {
                            // GetPixel throws for coordinates outside the bitmap, so the bitmap
                            // must cover the whole rectangle; nothing here catches that exception.
                            System.Drawing.Color c = framebitmap.GetPixel(x, y);

                            if (dev.width * y + x < dev.lightArrayLength)
                                dev.lightArray[dev.width * y + x].Color = this.RGBToUInt(c.R, c.G, c.B, 0);

                        }
                    }
                    this.ApplyKeyLight(dev);
                }

            }

            return 0;
        }

        /// <summary>
        /// Queues an apply for every device of the type without changing any colors.
        /// </summary>
        private void ApplyDevKeyLight(UInt32 devType)
        {
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    this.ApplyKeyLight(dev);
                }
            }
        }


        /// <summary>
        /// Zeroes the table, then fills in the device key code for each supported Unity KeyCode.
        /// Entries left at 0 are unsupported keys, which IsKeyCodeAvailable reports as false and
        /// the per-key setters skip.
        /// </summary>
        private void ConstructAuraKeyTable()
        {
            int i;

            for (i = 0; i < MAX_KEY_DEFINE; i++)
                AuraKeyTable[i] = 0;


            AuraKeyTable[(int)KeyCode.Escape] = 1;
            AuraKeyTable[(int)KeyCode.Alpha1] = 2;
            AuraKeyTable[(int)KeyCode.Alpha2] = 3;
            AuraKeyTable[(int)KeyCode.Alpha3] = 4;
            AuraKeyTable[(int)KeyCode.Alpha4] = 5;
            AuraKeyTable[(int)KeyCode.Alpha5] = 6;
            AuraKeyTable[(int)KeyCode.Alpha6] = 7;
            AuraKeyTable[(int)KeyCode.Alpha7] = 8;
            AuraKeyTable[(int)KeyCode.Alpha8] = 9;
            AuraKeyTable[(int)KeyCode.Alpha9] = 10;
            AuraKeyTable[(int)KeyCode.Alpha0] = 11;
            AuraKeyTable[(int)KeyCode.Minus] = 12;  // ‘-’
            AuraKeyTable[(int)KeyCode.Equals] = 13; // ‘=’
            AuraKeyTable[(int)KeyCode.Backspace] = 14;
            AuraKeyTable[(int)KeyCode.Tab] = 15;
            AuraKeyTable[(int)KeyCode.Q] = 16;
            AuraKeyTable[(int)KeyCode.W] = 17;
            AuraKeyTable[(int)KeyCode.E] = 18;
            AuraKeyTable[(int)KeyCode.R] = 19;
            AuraKeyTable[(int)KeyCode.T] = 20;
            AuraKeyTable[(int)KeyCode.Y] = 21;
            AuraKeyTable[(int)KeyCode.U] = 22;
            AuraKeyTable[(int)KeyCode.I] = 23;
            AuraKeyTable[(int)KeyCode.O] = 24;
            AuraKeyTable[(int)KeyCode.P] = 25;
            AuraKeyTable[(int)KeyCode.LeftBracket] = 26; // ‘[’
            AuraKeyTable[(int)KeyCode.RightBracket] = 27; // ‘]’
            AuraKeyTable[(int)KeyCode.Return] = 28;
            AuraKeyTable[(int)KeyCode.LeftControl] = 29;
            AuraKeyTable[(int)KeyCode.A] = 30;
            AuraKeyTable[(int)KeyCode.S] = 31;
            AuraKeyTable[(int)KeyCode.D] = 32;
            AuraKeyTable[(int)KeyCode.F] = 33;
            AuraKeyTable[(int)KeyCode.G] = 34;
            AuraKeyTable[(int)KeyCode.H] = 35;
            AuraKeyTable[(int)KeyCode.J] = 36;
            AuraKeyTable[(int)KeyCode.K] = 37;
            AuraKeyTable[(int)KeyCode.L] = 38;
            AuraKeyTable[(int)KeyCode.Semicolon] = 39;
            AuraKeyTable[(int)KeyCode.Quote] = 40; // ‘'’
            AuraKeyTable[(int)KeyCode.BackQuote] = 41; // `
            AuraKeyTable[(int)KeyCode.LeftShift] = 42;
            AuraKeyTable[(int)KeyCode.Backslash] = 43; // '\'
            AuraKeyTable[(int)KeyCode.Z] = 44;
            AuraKeyTable[(int)KeyCode.X] = 45;
            AuraKeyTable[(int)KeyCode.C] = 46;
            AuraKeyTable[(int)KeyCode.V] = 47;
            AuraKeyTable[(int)KeyCode.B] = 48;
            AuraKeyTable[(int)KeyCode.N] = 49;
            AuraKeyTable[(int)KeyCode.M] = 50;
            AuraKeyTable[(int)KeyCode.Comma] = 51;  // ‘,’
            AuraKeyTable[(int)KeyCode.Period] = 52; // ‘.’
            AuraKeyTable[(int)KeyCode.Slash] = 53;  // ‘/’
            AuraKeyTable[(int)KeyCode.RightShift] = 54;
            AuraKeyTable[(int)KeyCode.KeypadMultiply] = 55; // ‘*’ on number pad
            AuraKeyTable[(int)KeyCode.LeftAlt] = 56;
            AuraKeyTable[(int)KeyCode.Space] = 57;
            AuraKeyTable[(int)KeyCode.CapsLock] = 58;
            AuraKeyTable[(int)KeyCode.F1] = 59;
            AuraKeyTable[(int)KeyCode.F2] = 60;
            AuraKeyTable[(int)KeyCode.F3] = 61;
            AuraKeyTable[(int)KeyCode.F4] = 62;
            AuraKeyTable[(int)KeyCode.F5] = 63;
            AuraKeyTable[(int)KeyCode.F6] = 64;
            AuraKeyTable[(int)KeyCode.F7] = 65;
            AuraKeyTable[(int)KeyCode.F8] = 66;
            AuraKeyTable[(int)KeyCode.F9] = 67;
            AuraKeyTable[(int)KeyCode.F10] = 68;
            AuraKeyTable[(int)KeyCode.Numlock] = 69;
            AuraKeyTable[(int)KeyCode.ScrollLock] = 70;
            AuraKeyTable[(int)KeyCode.Keypad7] = 71;
            AuraKeyTable[(int)KeyCode.Keypad8] = 72;
            AuraKeyTable[(int)KeyCode.Keypad9] = 73;
            AuraKeyTable[(int)KeyCode.KeypadMinus] = 74;
            AuraKeyTable[(int)KeyCode.Keypad4] = 75;
            AuraKeyTable[(int)KeyCode.Keypad5] = 76;
            AuraKeyTable[(int)KeyCode.Keypad6] = 77;
            AuraKeyTable[(int)KeyCode.KeypadPlus] = 78;
            AuraKeyTable[(int)KeyCode.Keypad1] = 79;
            AuraKeyTable[(int)KeyCode.Keypad2] = 80;
            AuraKeyTable[(int)KeyCode.Keypad3] = 81;
            AuraKeyTable[(int)KeyCode.Keypad0] = 82;
            AuraKeyTable[(int)KeyCode.KeypadPeriod] = 83; // ‘.’ on number pad
            // The assigned codes jump from 83 to 87 and from 88 to 156, so codes in those gaps are
            // reached by no KeyCode.
            AuraKeyTable[(int)KeyCode.F11] = 87;
            AuraKeyTable[(int)KeyCode.F12] = 88;

            AuraKeyTable[(int)KeyCode.KeypadEnter] = 156;
            AuraKeyTable[(int)KeyCode.RightControl] = 157;
            AuraKeyTable[(int)KeyCode.KeypadDivide] = 181; // ‘/’ on number pad
            AuraKeyTable[(int)KeyCode.SysReq] = 183;
            AuraKeyTable[(int)KeyCode.RightAlt] = 184;
            AuraKeyTable[(int)KeyCode.Pause] = 197;
            AuraKeyTable[(int)KeyCode.Home] = 199;
            AuraKeyTable[(int)KeyCode.UpArrow] = 200; //up
            AuraKeyTable[(int)KeyCode.PageUp] = 201;
            AuraKeyTable[(int)KeyCode.LeftArrow] = 203; //left
            AuraKeyTable[(int)KeyCode.RightArrow] = 205; //right
            AuraKeyTable[(int)KeyCode.End] = 207;
            AuraKeyTable[(int)KeyCode.DownArrow] = 208; //down
            AuraKeyTable[(int)KeyCode.PageDown] = 209;
            AuraKeyTable[(int)KeyCode.Insert] = 210;
            AuraKeyTable[(int)KeyCode.Delete] = 211;
            AuraKeyTable[(int)KeyCode.LeftWindows] = 219;
            AuraKeyTable[(int)KeyCode.Menu] = 221;
        }

        /// <summary>
        /// There is no range check here, unlike in the public methods, so a KeyCode of 1024 or more
        /// throws IndexOutOfRangeException.
        /// </summary>
        private int UnityKeyCodeToAuraKeyCode(KeyCode key)
        {
            return AuraKeyTable[(int)key];
        }

        /// <summary>
        /// Rejects non-keyboard types, out-of-range codes and unmapped keys before touching any
        /// device, then sets that key on every per-key device of the type. The device is applied
        /// even when the key is not found, so other pending color changes still go out.
        /// </summary>
        public void UpdateDevKeyLightRGBToKeyCode(UInt32 devType, KeyCode key, UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("UpdateDevKeyLightRGBToKeyCode({5}) <= ({1}, {2}, {3}, {4}) to devtype= 0x{0:X}", devType, r, g, b, a, key));

            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "UpdateDevKeyLightRGBToKeyCode: DEVTYPE wrong!");
                return;
            }

            if ((int)key >= MAX_KEY_DEFINE)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "UpdateDevKeyLightRGBToKeyCode: Key Code out of range!");
                return;
            }

            if (AuraKeyTable[(int)key] == 0)
            {
                return;
            }

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType && dev.IsPerkey)
                {
                    IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)dev.device;
                    IAuraRgbLight light = keyboard[AuraKeyTable[(int)key]];
                    if (light != null)
                    {
                        light.Color = this.RGBToUInt(r, g, b, a);
                    }
                    else {
                        OUTPUT_LOG(DEBUG_CRITICAL, "UpdateDevKeyLightRGBToKeyCode: Can not find out key");
                    }
                    this.ApplyKeyLight(dev);
                }
            }


        }

        /// <summary>
        /// Checks each key separately: a bad or unmapped key is logged and skipped while the
        /// remaining keys are still set. One apply per device follows the whole array.
        /// </summary>
        public void UpdateDevKeyLightRGBToKeyCodeArray(UInt32 devType, KeyCode[] keys, UInt32 r, UInt32 g, UInt32 b, UInt32 a)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("UpdateDevKeyLightRGBToKeyCodeArray() <= ({1}, {2}, {3}, {4}) to devtype= 0x{0:X}", devType, r, g, b, a));

            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "UpdateDevKeyLightRGBToKeyCode: DEVTYPE wrong!");
                return;
            }

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType && dev.IsPerkey)
                {
                    IAuraSyncKeyboard keyboard = (IAuraSyncKeyboard)dev.device;

                    for (int i = 0; i < keys.Length; i++)
                    {
                        if ((int)keys[i] >= MAX_KEY_DEFINE)
                        {
                            OUTPUT_LOG(DEBUG_CRITICAL, string.Format("UpdateDevKeyLightRGBToKeyCodeArray: {0} Key Code out of range!",keys[i]));
                        }
                        else if (AuraKeyTable[(int)keys[i]] == 0)
                        {
                            OUTPUT_LOG(DEBUG_CRITICAL, string.Format("UpdateDevKeyLightRGBToKeyCode: {0} Key Code not define!", keys[i]));
                        }
                        else
                        {
                            OUTPUT_LOG(DEBUG_DEBUG, string.Format("UpdateDevKeyLightRGBToKeyCode devType = " + devType + " " + r + "," + g + "," + b + "," + a + " (" + keys[i] + ")"));
                            IAuraRgbLight light = keyboard[AuraKeyTable[(int)keys[i]]];

                            if (light != null)
                            {
                                light.Color = this.RGBToUInt(r, g, b, a);
                            }
                            else
                            {
                                OUTPUT_LOG(DEBUG_CRITICAL, string.Format("UpdateDevKeyLightRGBToKeyCode: Can not find out key"));
                            }
                        }
                    }
                    
                    this.ApplyKeyLight(dev);
                }
            }


        }

        /// <summary>
        /// Consults only the device type and the static mapping table, not whether any connected
        /// keyboard actually has the key.
        /// </summary>
        public bool IsKeyCodeAvailable(UInt32 devType, KeyCode key)
        {
            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "IsKeyCodeAvailable: DEVTYPE wrong!");
                return false;
            }
            if ((int)key >= MAX_KEY_DEFINE)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "IsKeyCodeAvailable: Key Code out of range!");
                return false;
            }
            if (AuraKeyTable[(int)key] == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the X stored for this KeyCode on the first device of the type, whether or not it
        /// is per-key. The result is 0 for a rejected type, an out-of-range or unmapped key, no
        /// matching device, and a mapped key the device lacks.
        /// </summary>
        public int GetKeyCodeX(UInt32 devType, KeyCode key)
        {
            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "GetKeyCodeX: DEVTYPE wrong!");
                return 0;
            }

            if ((int)key >= MAX_KEY_DEFINE)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "GetKeyCodeX: Key Code out of range!");
                return 0;
            }

            if (AuraKeyTable[(int)key] == 0)
            {
                return 0;
            }

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    OUTPUT_LOG(DEBUG_DEBUG, "GetKeyCodeX devType = " + devType + " (" + key + ") = " + dev.keyLocation[(int)key].X);
                    return dev.keyLocation[(int)key].X;
                }
            }

            return 0;

        }

        /// <summary>
        /// Follows the same rules as GetKeyCodeX, for the Y coordinate.
        /// </summary>
        public int GetKeyCodeY(UInt32 devType, KeyCode key)
        {
            if (devType != DEVTYPE_KEYBOARD && devType != DEVTYPE_NBKEYBOARD)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "GetKeyCodeY: DEVTYPE wrong!");
                return 0;
            }

            if ((int)key >= MAX_KEY_DEFINE)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, "GetKeyCodeY: Key Code out of range!");
                return 0;
            }

            if (AuraKeyTable[(int)key] == 0)
            {
                return 0;
            }

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    OUTPUT_LOG(DEBUG_DEBUG, "GetKeyCodeY devType = " + devType + " (" + key + ") = " + dev.keyLocation[(int)key].Y);
                    return dev.keyLocation[(int)key].Y;
                }
            }

            return 0;
        }

        /// <summary>
        /// Converts a Unity texture to a System.Drawing Bitmap by encoding it as PNG and decoding
        /// those bytes. A null texture gives null.
        /// </summary>
        private static Bitmap Texture2Image(Texture2D texture)
        {
            if (texture == null) return null;
            byte[] bytes = texture.EncodeToPNG();
            var stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            var richCopy = System.Drawing.Image.FromStream(stream);
            stream.Close();
            stream = null;
            return (Bitmap)richCopy;
        }

        /// <summary>
        /// Empties the layer list of each matching device's animation. The LayerTable cache is
        /// kept, so a later GIF call with the same path reuses the cached layer.
        /// </summary>
        public void ClearDevAnimationLayers(UInt32 devType)
        {
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    dev.animation.ClearLayers();
                }
            }
        }
        /// <summary>
        /// Layers are cached per device by pathname. The first call creates, initialises and loads
        /// the layer and records it in LayerTable. Later calls with the same path add the cached
        /// layer again and ignore their offset, size, full-frame and repeat arguments.
        /// </summary>
        public void CreateDevAnimationLayerWithGIF(UInt32 devType, String pathname, int offsetX, int offsetY, bool isFullFrame, int width, int height, bool isRepeat)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("CreateDevAnimationLayerWithGIF() <= ({1}) to devtype= 0x{0:X}", devType, pathname));

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    BriveriaAuraAnimation.IAuraLayer layer = null;

                    if (dev.LayerTable.TryGetValue(pathname, out layer))
                    {
                        dev.animation.AddLayer(layer);
                    }
                    else
                    {

                        Console.WriteLine("Open GIF: " + pathname);
                        layer = dev.animation.CreateLayer();
                        layer.init(isRepeat, offsetX, offsetY, isFullFrame, width, height);
                        layer.AddGif(pathname);
                        dev.LayerTable.Add(pathname, layer);
                        dev.animation.AddLayer(layer);

                    }

                }
            }
        }

        /// <summary>
        /// No cache is used: each call creates and loads a new layer, even for a path used before.
        /// framecount goes straight to AddStaticPicture.
        /// </summary>
        public void CreateDevAnimationLayerWithPicture(UInt32 devType, String pathname, int framecount, int offsetX, int offsetY, bool isFullFrame, int width, int height, bool isRepeat)
        {
            OUTPUT_LOG(DEBUG_DEBUG, string.Format("CreateDevAnimationLayerWithPicture() <= ({1}) to devtype= 0x{0:X}", devType, pathname));

            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    BriveriaAuraAnimation.IAuraLayer layer = null;

                    {

                        layer = dev.animation.CreateLayer();
                        layer.init(isRepeat, offsetX, offsetY, isFullFrame, width, height);
                        layer.AddStaticPicture(pathname, framecount);
                        dev.animation.AddLayer(layer);

                    }

                }
            }

        }


        /// <summary>
        /// Passes a zero offset, zero size and isFullFrame true; for a path already cached, only
        /// isRepeat and these values are ignored as described for the GIF call.
        /// </summary>
        public void CreateDevAnimationFullFrameLayerWithGIF(UInt32 devType, String pathname, bool isRepeat)
        {
            CreateDevAnimationLayerWithGIF(devType, pathname, 0, 0, true, 0, 0, isRepeat);
        }

        /// <summary>
        /// Picture counterpart of the full-frame GIF shortcut, with the same zero offset, zero size
        /// and isFullFrame true.
        /// </summary>
        public void CreateDevAnimationFullFrameLayerWithPicture(UInt32 devType, String pathname, int framecount, bool isRepeat)
        {
            CreateDevAnimationLayerWithPicture(devType, pathname, framecount, 0, 0, true, 0, 0, isRepeat);
        }

        /// <summary>
        /// Renders the next animation frame to a GDI bitmap handle, copies it into a managed
        /// Bitmap, frees the handle, then writes the pixels into the lights row-major without
        /// flipping. The loops follow the animation size, which EnumerateDev initialised to the
        /// device grid. An InvalidOperationException is logged, and the device is still applied
        /// with its current colors; other exceptions propagate to the caller.
        /// </summary>
        public void UpdateDevAnimation(UInt32 devType)
        {
            foreach (AuraDev dev in devList)
            {
                if (dev.devType == devType)
                {
                    try
                    {
                        IntPtr HBitmap = dev.animation.Update();

                        dev.animationBitmap = System.Drawing.Image.FromHbitmap(HBitmap);
                        // The handle is freed right after FromHbitmap, since the managed Bitmap
                        // holds its own pixel copy.
                        DeleteObject(HBitmap);

                        for (int y = 0; y < dev.animation.GetHeight(); y++)
                        {
                            for (int x = 0; x < dev.animation.GetWidth(); x++)
                            {
                                System.Drawing.Color c = dev.animationBitmap.GetPixel(x, y);

                                if (dev.width * y + x < dev.lightArrayLength)
                                    dev.lightArray[dev.width * y + x].Color = this.RGBToUInt(c.R, c.G, c.B, 0);
                            }
                        }

                    }
                    catch (System.InvalidOperationException ex)
                    {
                        OUTPUT_LOG(DEBUG_CRITICAL, ex.ToString());
                    }

                    this.ApplyKeyLight(dev);
                }
            }
        }

        /// <summary>
        /// Runs Apply while holding the device's ApplyLock, so two callers on this path cannot
        /// apply the same device at once.
        /// </summary>
        private static void ApplyKeyLightThread(object device)
        {
            AuraDev auraDev = (AuraDev)device;

            lock (auraDev.ApplyLock)
            {
                auraDev.device.Apply();
            }
        }

        /// <summary>
        /// Does not call Apply itself: it queues the device for its worker thread and returns
        /// immediately, so colors reach hardware asynchronously. Without the SDK token nothing is
        /// queued. A burst of calls queues one entry each, and the worker applies once per entry.
        /// </summary>
        void ApplyKeyLight(AuraDev device)
        {
            if (!Instance.IsTakeSDKToken)
                return;

            try
            {
                device.ApplyQueue.Enqueue(device);
            }
            catch (Exception ex)
            {
                OUTPUT_LOG(DEBUG_CRITICAL, string.Format("{1} : DevType: 0x{0:X}: {2}", device.devType, Thread.CurrentThread.ManagedThreadId,ex.ToString()));
            }
        }

    };
    






}
