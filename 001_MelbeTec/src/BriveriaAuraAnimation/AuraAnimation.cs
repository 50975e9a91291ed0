/*
 * Stacks image layers into lighting frames. A caller sizes the canvas with init, gets layers from
 * CreateLayer, sets each one up and fills it with GIF frames or copies of a still picture, then
 * adds it with AddLayer. Each Update paints every added layer's current frame onto a new black
 * canvas in the order the layers were added, so later layers cover earlier ones. It then moves
 * each layer on one frame and returns the canvas as a GDI bitmap handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BriveriaAuraAnimation
{
    public interface IAuraLayer
    {
        void init(bool isRepeat, int offsetX, int offsetY, bool isFullFrame, int width, int height);
        void AddGif(String pathname);
        void AddStaticPicture(String pathname, int framecount);
    }

    public interface IAuraAnimation
    {
        void init(int width, int height);
        IAuraLayer CreateLayer();
        void AddLayer(IAuraLayer layer);
        void ClearLayers();
        IntPtr Update();
        int GetWidth();
        int GetHeight();
    }

    public class AuraLayer : IAuraLayer
    {
        private bool isRepeat;
        private bool isFullFrame;
        private Rectangle area;
        private List<Bitmap> frames = new List<Bitmap>();
        internal int currentFrame;

        public void init(bool isRepeat, int offsetX, int offsetY, bool isFullFrame, int width, int height)
        {
            this.isRepeat = isRepeat;
            this.isFullFrame = isFullFrame;
            this.area = new Rectangle(offsetX, offsetY, width, height);
        }

        // Reads every frame at once, so that playing the layer later is quick.
        public void AddGif(String pathname)
        {
            using (Image gif = Image.FromFile(pathname))
            {
                FrameDimension dimension = new FrameDimension(gif.FrameDimensionsList[0]);
                int count = gif.GetFrameCount(dimension);
                for (int i = 0; i < count; i++)
                {
                    gif.SelectActiveFrame(dimension, i);
                    // new Bitmap copies the frame that is active now, so each entry keeps its own
                    // image after gif is disposed.
                    frames.Add(new Bitmap(gif));
                }
            }
        }

        public void AddStaticPicture(String pathname, int framecount)
        {
            Bitmap picture;
            using (Image image = Image.FromFile(pathname))
            {
                picture = new Bitmap(image);
            }
            // The one Bitmap is added framecount times, so the picture holds for that many Update
            // calls; a framecount of zero or less adds nothing.
            for (int i = 0; i < framecount; i++)
                frames.Add(picture);
        }

        // Draws the current frame, then moves on one frame.
        internal void Draw(Graphics canvas, Rectangle fullFrame)
        {
            // A layer with no frames, or a non-repeating layer past its end, draws nothing.
            if (currentFrame >= frames.Count)
                return;
            Bitmap frame = frames[currentFrame];
            canvas.DrawImage(frame, isFullFrame ? fullFrame : area);
            currentFrame++;
            // Example: 3 frames with repeat on play 0, 1, 2, 0 and so on; with repeat off,
            // currentFrame stays at 3 and the check above skips every later call.
            if (isRepeat && currentFrame >= frames.Count)
                currentFrame = 0;
        }
    }

    public class AuraAnimation : IAuraAnimation
    {
        private int width;
        private int height;
        private List<AuraLayer> layers = new List<AuraLayer>();

        public void init(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public IAuraLayer CreateLayer()
        {
            return new AuraLayer();
        }

        public void AddLayer(IAuraLayer layer)
        {
            // Any IAuraLayer other than AuraLayer makes this cast throw InvalidCastException.
            AuraLayer auraLayer = (AuraLayer)layer;
            // Restarts the layer from its first frame each time it is added.
            auraLayer.currentFrame = 0;
            layers.Add(auraLayer);
        }

        public void ClearLayers()
        {
            layers.Clear();
        }

        // Draws the shown layers in the order they were added onto a black canvas, and returns it as an HBITMAP.
        public IntPtr Update()
        {
            using (Bitmap canvas = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(canvas))
                {
                    graphics.Clear(Color.Black);
                    // Nearest-neighbour sampling with a half-pixel offset scales frames up as
                    // sharp blocks instead of blending neighbouring pixels.
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    foreach (AuraLayer layer in layers)
                        layer.Draw(graphics, new Rectangle(0, 0, width, height));
                }
                // The handle stays valid after canvas is disposed; the caller owns it and must
                // free it with DeleteObject.
                return canvas.GetHbitmap();
            }
        }

        public int GetWidth()
        {
            return width;
        }

        public int GetHeight()
        {
            return height;
        }
    }
}
