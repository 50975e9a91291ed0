/*
 * The tests drive the AuraLighting plug-in and its BriveriaAuraService against the stub keyboard
 * and mouse, and they judge every result only by polling what a device shows, since colours reach
 * the devices from the plug-in's own threads. A static constructor takes the two devices from the
 * stub's shared array and runs Start once for the whole class. WaitFor turns each expected state
 * into a poll that fails after five seconds, and Reset blacks out both devices before the tests
 * that count lit lights. Service colours go in as red, green, blue and alpha bytes or as a Unity
 * Color, and they are compared as 0xBBGGRR.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AuraServiceLib;
using MelbeTec;
using UnityEngine;
using Xunit;
using Color = UnityEngine.Color;
using Graphics = System.Drawing.Graphics;

// The plug-in keeps static state and its apply threads run until the process ends,
// so these tests share one init and run one at a time.
public class AuraLightingTests
{
    const uint NB = AuraLighting.DEVTYPE_NBKEYBOARD;
    const uint MOUSE = AuraLighting.DEVTYPE_MOUSE;
    // Colours as a device shows them: 0xBBGGRR.
    const uint Black = 0, Red = 0x0000FF, Green = 0x00FF00, Blue = 0xFF0000, White = 0xFFFFFF;

    static readonly AuraDevice keyboard;
    static readonly AuraDevice mouse;

    static BriveriaAuraService Service { get { return AuraLighting.service; } }

    static AuraLightingTests()
    {
        // Enumerate(0) returns every stub device in array order, keyboard first, and the stub
        // keeps them in a static array, so these are the same objects that the plug-in's own
        // AuraSdkClass applies colours to.
        AuraDevice[] devices = new AuraSdkClass().Enumerate(0).Cast<AuraDevice>().ToArray();
        keyboard = devices[0];
        mouse = devices[1];
        Start();
    }

    static void Start()
    {
        AuraLighting.init();
        // Apply does nothing without control, so this wait passes only once init has taken control
        // and blacked out both devices.
        WaitFor(() => All(keyboard, Black) && All(mouse, Black));
        // An effect runs only once init has preloaded the GIFs.
        AuraLighting.KeepLightingToColor(Color.white, 100);
        // Waiting for the 100 ms effect's white and then its return to black means no test starts
        // while this first effect is still showing.
        WaitFor(() => All(keyboard, White));
        WaitFor(() => All(keyboard, Black));
    }

    /// <summary>
    /// The condition is checked before any sleep, so a state that is already reached returns at
    /// once; otherwise it polls every 5 ms and fails the test after 5000 ms.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "the lights did not reach the state the test waits for");
            Thread.Sleep(5);
        }
    }

    static bool All(AuraDevice device, uint color)
    {
        uint[] shown = device.Shown;
        // A device that has never shown anything has an empty Shown array, and All over an empty
        // array would be true, so the length check keeps that case from passing.
        return shown.Length > 0 && shown.All(c => c == color);
    }

    static uint Key(int x, int y)
    {
        // Lights are stored row by row on the 18-wide keyboard, so Key(2, 2) reads index 2 * 18 +
        // 2 = 38.
        return keyboard.Shown[y * 18 + x];
    }

    static void Reset()
    {
        // The arguments are red, green, blue and alpha, so this paints both devices black.
        Service.SetAllLightsToColor(0, 0, 0, 255);
        WaitFor(() => All(keyboard, Black) && All(mouse, Black));
    }

    [Fact]
    public void InitTakesControlAndBlacksOutDeinitHandsControlBack()
    {
        // The lights are made white first, so the later wait for black inside Start can only pass
        // after init takes control again.
        AuraLighting.SetAllLightToColor(Color.white);
        WaitFor(() => All(keyboard, White) && All(mouse, White));
        AuraLighting.deinit();
        Assert.False(AuraSdkClass.HasControl);

        // A game that ships no GIFs has no StreamingAssets folder.
        string hidden = Application.streamingAssetsPath + ".hidden";
        // Moving the folder away here and restoring it in finally lets the later tests still find
        // blink.gif, even if Start fails.
        Directory.Move(Application.streamingAssetsPath, hidden);
        try
        {
            Start();
        }
        finally
        {
            Directory.Move(hidden, Application.streamingAssetsPath);
        }
        Assert.True(AuraSdkClass.HasControl);
        // The enumerated device types come in the stub's order, keyboard and then mouse.
        Assert.Equal(new uint[] { NB, MOUSE }, Service.GetEnumerateDevice().Select(d => d.devType));
    }

    [Fact]
    public void OneColourOnAllLights()
    {
        // Unity Color components run from 0 to 1, so green 1 becomes 0xFF in the shown value
        // 0x00FF00.
        AuraLighting.SetAllLightToColor(new Color(0, 1, 0, 1));
        WaitFor(() => All(keyboard, Green) && All(mouse, Green));
        Service.SetAllLightsToColor(255, 0, 0, 255);
        WaitFor(() => All(keyboard, Red) && All(mouse, Red));
        // The mouse type is excluded, so once the keyboard turns blue the mouse must still show
        // the earlier red.
        Service.SetAllLightsToColorExceptDevType(0, 0, 255, 255, MOUSE);
        WaitFor(() => All(keyboard, Blue));
        Assert.True(All(mouse, Red));
    }

    [Fact]
    public void ExceptKeysKeepTheirColourWhileAllElseIsPainted()
    {
        Service.SetAllLightsToColor(255, 0, 0, 255);
        WaitFor(() => All(keyboard, Red) && All(mouse, Red));
        Service.SetAllLightsToColorExceptKeys(0, 255, 0, 255, NB, new KeyCode[] { KeyCode.W, KeyCode.None });
        // 107 is the keyboard's 108 lights minus W's light, and the code-0 gap lights count as
        // painted too; KeyCode.None in the list excludes nothing more.
        WaitFor(() => All(mouse, Green) && keyboard.Shown.Count(c => c == Green) == 107);
        Assert.Equal(Red, Key(2, 2));
    }

    [Fact]
    public void WrongDeviceTypeOrUnknownKeyIsIgnored()
    {
        Reset();
        // Each call below is meant to change nothing: a key on the wrong device type,
        // KeyCode.None, or a code with no key; only A in the array should light.
        Service.SetAllLightsToColorExceptKeys(255, 0, 0, 255, MOUSE, new KeyCode[] { KeyCode.W });
        Service.UpdateDevKeyLightRGBToKeyCode(MOUSE, KeyCode.W, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBToKeyCode(NB, KeyCode.None, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBToKeyCode(NB, (KeyCode)2000, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBToKeyCodeArray(NB, new KeyCode[] { KeyCode.None, (KeyCode)2000, KeyCode.A }, 0, 255, 0, 255);
        // A lies at column 1 of row 3; the count that follows checks that none of the other calls
        // lit a light.
        WaitFor(() => Key(1, 3) == Green);
        Assert.Equal(1, keyboard.Shown.Count(c => c != Black));
        Assert.True(All(mouse, Black));

        Assert.False(Service.IsKeyCodeAvailable(MOUSE, KeyCode.W));
        Assert.False(Service.IsKeyCodeAvailable(NB, KeyCode.None));
        Assert.False(Service.IsKeyCodeAvailable(NB, (KeyCode)2000));
        // A key that is not available gives 0 for both coordinates.
        Assert.Equal(0, Service.GetKeyCodeX(MOUSE, KeyCode.W));
        Assert.Equal(0, Service.GetKeyCodeY(NB, KeyCode.None));
    }

    [Fact]
    public void KeepShowsTheColourThenBlackAfterTheTime()
    {
        Reset();
        // The watch starts before the request, so the check bounds the whole time from the call
        // until the lights turn black again.
        Stopwatch watch = Stopwatch.StartNew();
        AuraLighting.KeepLightingToColor(new Color(1, 0, 0, 1), 300);
        WaitFor(() => All(keyboard, Red) && All(mouse, Red));
        WaitFor(() => All(keyboard, Black) && All(mouse, Black));
        Assert.True(watch.ElapsedMilliseconds >= 300);
    }

    [Fact]
    public void FlickShowsTheColourAndBlackNTimes()
    {
        Reset();
        AuraLighting.FlickLightingToColor(Color.white, 150, 2, 150);
        // Two white-then-black cycles are awaited to match the count of 2, and after a further 500
        // ms the keyboard must still be black.
        for (int i = 0; i < 2; i++)
        {
            WaitFor(() => All(keyboard, White));
            WaitFor(() => All(keyboard, Black));
        }
        Thread.Sleep(500);
        Assert.True(All(keyboard, Black));
    }

    [Fact]
    public void NewerEffectCutsTheRunningOneShort()
    {
        AuraLighting.KeepLightingToColor(new Color(1, 0, 0, 1), 10000);
        WaitFor(() => All(keyboard, Red));
        // The red effect asks for 10000 ms, but WaitFor gives up after 5000 ms, so black can only
        // arrive in time if the 100 ms blue effect replaced the red one rather than handing back
        // to it.
        AuraLighting.KeepLightingToColor(new Color(0, 0, 1, 1), 100);
        WaitFor(() => All(keyboard, Blue));
        WaitFor(() => All(keyboard, Black));
    }

    [Fact]
    public void PlayGIFPlaysItsFramesOnTheDeviceThenBlack()
    {
        Reset();
        // The waits expect blink.gif's frames to show red and then blue, with black after the
        // effect ends, on whichever device type is named.
        AuraLighting.PlayGIF(NB, "blink", 1000);
        WaitFor(() => All(keyboard, Red));
        WaitFor(() => All(keyboard, Blue));
        WaitFor(() => All(keyboard, Black));

        AuraLighting.PlayGIF(MOUSE, "blink", 1000);
        WaitFor(() => All(mouse, Red));
        WaitFor(() => All(mouse, Blue));
        WaitFor(() => All(mouse, Black));
    }

    [Fact]
    public void KeysByUnityKeyCode()
    {
        Reset();
        Service.UpdateDevKeyLightRGBToKeyCode(NB, KeyCode.W, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBToKeyCodeArray(NB, new KeyCode[] { KeyCode.A, KeyCode.S, KeyCode.D }, 0, 255, 0, 255);
        // A, S and D are expected at columns 1, 2 and 3 of row 3, and W at column 2 of row 2.
        WaitFor(() => Key(2, 2) == Red && Key(1, 3) == Green && Key(2, 3) == Green && Key(3, 3) == Green);
        Assert.Equal(4, keyboard.Shown.Count(c => c != Black));

        Assert.True(Service.IsKeyCodeAvailable(NB, KeyCode.W));
        Assert.Equal(2, Service.GetKeyCodeX(NB, KeyCode.W));
        Assert.Equal(2, Service.GetKeyCodeY(NB, KeyCode.W));
        // Pause is expected in the last column, 17, and LeftControl in the bottom row, 5.
        Assert.Equal(17, Service.GetKeyCodeX(NB, KeyCode.Pause));
        Assert.Equal(5, Service.GetKeyCodeY(NB, KeyCode.LeftControl));
    }

    [Fact]
    public void LightsByPositionOrIndexAndDeviceFacts()
    {
        Assert.Equal(18, Service.GetDevWidth(NB));
        Assert.Equal(6, Service.GetDevHeight(NB));
        // 108 is 18 by 6, so the count includes the keyboard's code-0 gap lights.
        Assert.Equal(108u, Service.GetDevKeyLightCount(NB));
        Assert.True(Service.IsPerkeyDevice(NB));
        Assert.Equal(3, Service.GetDevWidth(MOUSE));
        Assert.Equal(1, Service.GetDevHeight(MOUSE));
        Assert.False(Service.IsPerkeyDevice(MOUSE));
        AuraEnumerateDev enumerated = Service.GetEnumerateDevice()[1];
        // The stub mouse declares a width and height of 0, so the 3 by 1 reported here comes from
        // the service and matches the mouse's 3 lights.
        Assert.Equal(new[] { 3, 1 }, new[] { enumerated.width, enumerated.height });

        Reset();
        // Column 18 is past the last column, 17, and mouse index 3 is past its 3 lights, so only
        // keyboard light (17, 5) and mouse light 2 may change.
        Service.UpdateDevKeyLightRGB(NB, 18, 0, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGB(NB, 17, 5, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBtoIndex(MOUSE, 3, 255, 0, 0, 255);
        Service.UpdateDevKeyLightRGBtoIndex(MOUSE, 2, 0, 0, 255, 255);
        WaitFor(() => Key(17, 5) == Red && mouse.Shown[2] == Blue);
        Assert.Equal(1, keyboard.Shown.Count(c => c != Black));
        Assert.Equal(1, mouse.Shown.Count(c => c != Black));
    }

    [Fact]
    public void AnimationLayersThroughTheService()
    {
        string gif = Path.Combine(Application.streamingAssetsPath, "blink.gif");
        string picture = Path.Combine(Path.GetTempPath(), "aura-test-green.png");
        using (Bitmap green = new Bitmap(2, 2))
        {
            using (Graphics graphics = Graphics.FromImage(green))
                graphics.Clear(System.Drawing.Color.Lime);
            green.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        }

        Service.CreateDevAnimationFullFrameLayerWithGIF(NB, gif, true);
        Service.CreateDevAnimationLayerWithPicture(NB, picture, 1, 2, 1, false, 3, 2, false);
        Service.UpdateDevAnimation(NB);
        // The expected frame has the picture's green over a 3 by 2 block from column 2, row 1, and
        // the GIF's red everywhere else; for example, i = 20 is column 2, row 1, so it must be
        // green.
        WaitFor(() => Enumerable.Range(0, 108).All(i =>
            keyboard.Shown[i] == (i % 18 >= 2 && i % 18 < 5 && i / 18 >= 1 && i / 18 < 3 ? Green : Red)));
        // Each later update is expected to show the next whole frame: all blue, then all red
        // again.
        Service.UpdateDevAnimation(NB);
        WaitFor(() => All(keyboard, Blue));
        Service.UpdateDevAnimation(NB);
        WaitFor(() => All(keyboard, Red));

        Service.ClearDevAnimationLayers(NB);
        Service.CreateDevAnimationFullFrameLayerWithPicture(NB, picture, 1, true);
        Service.UpdateDevAnimation(NB);
        WaitFor(() => All(keyboard, Green));
        // With every layer cleared, an update is expected to leave the keyboard black.
        Service.ClearDevAnimationLayers(NB);
        Service.UpdateDevAnimation(NB);
        WaitFor(() => All(keyboard, Black));
    }

    [Fact]
    public void FramesFromABitmapRegionAndFromATexture()
    {
        Reset();
        using (Bitmap frame = new Bitmap(18, 6))
        {
            using (Graphics graphics = Graphics.FromImage(frame))
                graphics.Clear(System.Drawing.Color.Red);
            // A region from x 16 that is 3 wide ends at 19, past the 18-pixel bitmap, so it
            // returns 1 and paints nothing; the 3 by 2 region at (2, 1) returns 0, which is why
            // exactly 6 lights turn red.
            Assert.Equal(1u, Service.UpdateDevKeyLightFrameFromBitmap(NB, frame, 16, 0, 3, 1));
            Assert.Equal(0u, Service.UpdateDevKeyLightFrameFromBitmap(NB, frame, 2, 1, 3, 2));
        }
        WaitFor(() => Key(2, 1) == Red && Key(4, 2) == Red);
        Assert.Equal(6, keyboard.Shown.Count(c => c == Red));

        Texture2D texture = new Texture2D(1, 2, TextureFormat.ARGB32, false);
        // Unity's SetPixels fills from the bottom row up, so blue is the lower pixel, and the
        // expected frame stretches red over rows 0 to 2 and blue over rows 3 to 5.
        texture.SetPixels(new Color[] { new Color(0, 0, 1, 1), new Color(1, 0, 0, 1) });
        Service.UpdateDevKeyLightFrameFromTexture(NB, texture);
        WaitFor(() => Enumerable.Range(0, 108).All(i => keyboard.Shown[i] == (i / 18 < 3 ? Red : Blue)));
    }
}
