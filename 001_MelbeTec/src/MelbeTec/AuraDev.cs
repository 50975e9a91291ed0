/*
 * Plain data holders with no behavior of their own. AuraDev bundles one sync device with its light
 * array and count, layout size, animation and bitmap, key locations, named layers, and a lock,
 * thread, queue and event for applying updates. AuraEnumerateDev keeps only type and size.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using AuraServiceLib;
using BriveriaAuraAnimation;

namespace MelbeTec
{
    public class AuraDev
    {
        public uint devType = 0;
        public IAuraSyncDevice device = null;
        public int width = 0;
        public int height = 0;               
        public IAuraRgbLight[] lightArray = null;
        public uint lightArrayLength = 0;
        public IAuraAnimation animation;
        public Bitmap animationBitmap = null;
        public Point[] keyLocation;
        public bool IsPerkey;      
        public Dictionary<String, IAuraLayer> LayerTable;
        public object ApplyLock = null;
        public Thread ApplyThread = null;
        public Queue<AuraDev> ApplyQueue = null;
        /// <summary>
        /// Created unsignaled, so any wait on it blocks until something sets it.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);
    }

    public class AuraEnumerateDev
    {
        public uint devType = 0;
        public int width = 0;
        public int height = 0;
    }
}
