// Stand-in for the Aura lighting service's COM SDK (AuraServiceLib) and the lights of one
// TUF Gaming laptop: a per-key notebook keyboard and a mouse. Every AuraSdkClass sees the same
// devices, as they are one machine's hardware. While the SDK holds control of the lights, Apply
// makes the lights' colours what a device shows; the device then prints a line when that changes
// and keeps it in Shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AuraServiceLib
{
    /// <summary>
    /// Enumerate filters one static device array by type, with 0 matching every device, and each
    /// collection it or a device returns is a fresh list copied from its source, so the lights are
    /// shared but the list is not. Apply keeps the low 24 bits of each Color and prints only when
    /// that array differs from the one last shown, with equal colours grouped as count x #RRGGBB.
    /// The keyboard's 108 lights are laid out row by row, and Keys and the indexer skip the code-0
    /// gaps.
    /// </summary>
    public interface IAuraRgbLight
    {
        uint Color { get; set; }
    }

    public interface IAuraRgbKey : IAuraRgbLight
    {
        ushort Code { get; }
        int X { get; }
        int Y { get; }
    }

    public interface IAuraRgbLightCollection : IEnumerable
    {
        int Count { get; }
    }

    public interface IAuraRgbKeyCollection : IEnumerable
    {
    }

    public interface IAuraSyncDeviceCollection : IEnumerable
    {
    }

    public interface IAuraSyncDevice
    {
        uint Type { get; }
        string Name { get; }
        int Width { get; }
        int Height { get; }
        IAuraRgbLightCollection Lights { get; }
        void Apply();
    }

    public interface IAuraSyncKeyboard : IAuraSyncDevice
    {
        IAuraRgbKeyCollection Keys { get; }
        IAuraRgbLight this[ushort code] { get; }
    }

    public interface IAuraSdk
    {
        void SwitchMode();
        IAuraSyncDeviceCollection Enumerate(uint devType);
    }

    public interface IAuraSdk2
    {
        void ReleaseControl(int flags);
    }

    public class AuraSdkClass : IAuraSdk, IAuraSdk2
    {
        private static readonly AuraDevice[] devices = { new AuraKeyboard(), new AuraDevice(0x00090000, "TUF Gaming mouse", 0, 0, 3) };

        // True while the SDK, not the Aura service, controls the lights.
        public static bool HasControl { get; private set; }

        public void SwitchMode()
        {
            HasControl = true;
            Console.WriteLine("Aura SDK: the lights are under the game's control");
        }

        public void ReleaseControl(int flags)
        {
            HasControl = false;
            Console.WriteLine("Aura SDK: the lights are handed back to the Aura service");
        }

        public IAuraSyncDeviceCollection Enumerate(uint devType)
        {
            return new AuraCollection(devices.Where(d => devType == 0 || d.Type == devType));
        }
    }

    public class AuraCollection : IAuraSyncDeviceCollection, IAuraRgbLightCollection, IAuraRgbKeyCollection
    {
        private readonly List<object> items;

        public AuraCollection(IEnumerable items)
        {
            this.items = items.Cast<object>().ToList();
        }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class AuraLight : IAuraRgbKey
    {
        public uint Color { get; set; }
        public ushort Code { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class AuraDevice : IAuraSyncDevice
    {
        protected readonly List<AuraLight> lights = new List<AuraLight>();
        private uint[] shown;

        public AuraDevice(uint type, string name, int width, int height, int lightCount)
        {
            Type = type;
            Name = name;
            Width = width;
            Height = height;
            for (int i = 0; i < lightCount; i++)
                lights.Add(new AuraLight());
            shown = new uint[0];
        }

        public uint Type { get; }
        public string Name { get; }
        public int Width { get; }
        public int Height { get; }
        public IAuraRgbLightCollection Lights { get { return new AuraCollection(lights); } }

        // What the device shows, light by light, as 0xBBGGRR.
        public uint[] Shown { get { lock (lights) return (uint[])shown.Clone(); } }

        public void Apply()
        {
            if (!AuraSdkClass.HasControl)
                return;
            uint[] now = lights.Select(l => l.Color & 0xFFFFFF).ToArray();
            lock (lights)
            {
                if (now.SequenceEqual(shown))
                    return;
                shown = now;
            }
            Console.WriteLine(Name + " shows " + string.Join(", ", now.GroupBy(c => c).Select(g =>
                string.Format("{0} x #{1:X2}{2:X2}{3:X2}", g.Count(), g.Key & 0xFF, (g.Key >> 8) & 0xFF, g.Key >> 16))));
        }
    }

    public class AuraKeyboard : AuraDevice, IAuraSyncKeyboard
    {
        // The keys' Aura codes, row by row as they lie on the keyboard; 0 is a light with no key.
        private static readonly ushort[][] rows =
        {
            new ushort[] { 1, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 87, 88, 210, 211, 183, 70, 197 },
            new ushort[] { 41, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 69, 181, 55, 74 },
            new ushort[] { 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 43, 71, 72, 73, 78 },
            new ushort[] { 58, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 28, 199, 75, 76, 77, 0 },
            new ushort[] { 42, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 200, 201, 79, 80, 81, 156 },
            new ushort[] { 29, 219, 56, 57, 184, 221, 157, 203, 208, 205, 209, 207, 82, 83, 0, 0, 0, 0 },
        };

        public AuraKeyboard() : base(0x00081000, "TUF Gaming notebook keyboard", 18, 6, 18 * 6)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    AuraLight light = lights[y * Width + x];
                    light.Code = rows[y][x];
                    light.X = x;
                    light.Y = y;
                }
        }

        public IAuraRgbKeyCollection Keys { get { return new AuraCollection(lights.Where(l => l.Code != 0)); } }

        public IAuraRgbLight this[ushort code] { get { return lights.FirstOrDefault(l => l.Code != 0 && l.Code == code); } }
    }
}
