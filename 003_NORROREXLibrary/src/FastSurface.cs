using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace NORROREX.Library
{
    /// <summary>
    /// This class provides faster memory managaged access to System.Drawing Bitmap class
    /// The use of this class is very simple
    /// Creating the surface
    /// FastSurface surface = new FastSurface(512, 512);
    /// 
    /// Setting pixels of the bitmap
    /// 
    /// // Scope the operation
    /// {
    ///    Color color = Color.Red;
    ///    for (int y = 0; y < surface.Height; ++y)
    ///    {
    ///        for (int x = 0; x < surface.Width; ++x)
    ///        {
    ///             // Increase performance in accessing without the boundary checks
    ///             surface.SetPixelUnchecked(x, y, color);
    ///        }
    ///    }
    /// }
    /// 
    /// Getting and setting pixels supports checked and unchecked mode of access
    /// The checked mode of access will check to boundaries (The match the Bitmap API)
    /// For speed, the unchecked versions don't check boundary access
    /// 
    /// To get the owned memory (int[]) these properties are availble
    /// FastSurface.Buffer - read only
    /// FastSurface.Bitmap - read only
    /// FastSurface.Width  - read only
    /// FastSurface.Height - read only
    /// 
    /// This class can be used as a drag-in replacement for the Bitmap class and has nearly same semantics of use
    /// </summary>
    public class FastSurface : IDisposable
    {
        private Bitmap mBitmap;
        private int[] mBuffer;
        private GCHandle mHandle;
        private IntPtr mScan0;
        private int mWidth, mHeight, mStride;


        /// <summary>
        /// Create a new surface
        /// </summary>
        /// <param name="width">Width in pixels</param>
        /// <param name="height">Height in pixels</param>
        public FastSurface(int width, int height)
        {
            mWidth = width;
            mHeight = height;

            // Width of a surface is not smaller than its stride
            mStride = mWidth;

            // One int per pixel with no row padding, so the array holds exactly height * width
            // pixels.
            int[] buffer = new int[mHeight * mStride];
            // The array is pinned so the garbage collector cannot move it while the Bitmap holds
            // its raw address. The handle must stay allocated for as long as the Bitmap is in use.
            mHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            mScan0 = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);

            mBuffer = buffer;
            // Stride is passed in bytes at four bytes per pixel, so a 512-pixel row gives 512 << 2
            // = 2048. The Bitmap reads and writes mBuffer directly through mScan0, so pixel writes
            // to the array show up in the image without a copy.
            mBitmap = new Bitmap(mWidth, mHeight, mStride << 2, PixelFormat.Format32bppRgb, mScan0);
        }

        /// <summary>
        /// Conversion of Pixel from Color, hence the pixel must match within the color
        /// </summary>
        /// <param name="clr"></param>
        /// <returns></returns>
        private int PixelFromColor(Color clr)
        {
            // ToArgb packs the color as 0xAARRGGBB. That matches the Format32bppRgb layout, which
            // ignores the top byte, so alpha is stored but not shown.
            return clr.ToArgb();
        }

        /// <summary>
        /// Clear the buffer of any content using the Color color
        /// </summary>
        /// <param name="color">Clear color</param>
        public void Clear(Color color)
        {
            int pixel = PixelFromColor(color);

            int length = mWidth * mHeight;
            // The four-at-a-time loop is used only when the pixel count is a multiple of four, so
            // i + 3 never passes the end. For example, 512 * 512 takes this path and 3 * 3 takes
            // the plain loop.
            if(length % 4 == 0 )
            {
                for (int i = 0; i < length; i+=4)
                {
                    mBuffer[i] = pixel;
                    mBuffer[i+1] = pixel;
                    mBuffer[i+2] = pixel;
                    mBuffer[i + 3] = pixel;
                }
            }
            else
                for (int i = 0; i < length; ++i )
                    mBuffer[i] = pixel;
        }

        /// <summary>
        /// Clean up the unmanaged code, release owned resources
        /// </summary>
        public void Dispose()
        {
            // The Bitmap is disposed before the handle is freed, because the Bitmap still points
            // into the pinned array until it is gone.
            mBitmap.Dispose();
            mBuffer = null;
            if (mHandle.IsAllocated)
                mHandle.Free();
        }
        /// <summary>
        /// Get a pixel from the surface with bounds checking
        /// </summary>
        /// <param name="x">x position in Bitmap</param>
        /// <param name="y">y position in Bitmap</param>
        /// <returns>Pixel value</returns>
        public int GetPixel(int x, int y)
        {
            if (x < 0 || x >= mWidth)
                throw new ArgumentOutOfRangeException("x");
            if (y < 0 || y >= mHeight)
                throw new ArgumentOutOfRangeException("y");

            // Rows are mStride ints apart, and mStride equals mWidth, so (3, 2) on a 512-wide
            // surface is index 2 * 512 + 3 = 1027.
            return mBuffer[y * mStride + x];
        }

        /// <summary>
        /// Get a pixel from the surface without bounds checking, this version can result in damage if the x,y values are incorrect
        /// Note: Use this method only if you make sure of the x,y
        /// </summary>
        /// <param name="x">x position in Bitmap</param>
        /// <param name="y">y position in Bitmap</param>
        /// <returns>Pixel value</returns>
        public int GetPixelUnchecked(int x, int y)
        {
            return mBuffer[y * mStride + x];
        }

        /// <summary>
        /// Set the pixel to the surface with bounds checking
        /// </summary>
        /// <param name="x">x position in Bitmap</param>
        /// <param name="y">y position in Bitmap</param>
        /// <param name="color">Color to set</param>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || x >= mWidth)
                throw new ArgumentOutOfRangeException("x");
            if (y < 0 || y >= mHeight)
                throw new ArgumentOutOfRangeException("y");

            mBuffer[y * mStride + x] = PixelFromColor(color);
        }

        /// <summary>
        /// Set the pixel to the surface without bounds checking
        /// </summary>
        /// <param name="x">x position in Bitmap</param>
        /// <param name="y">y position in Bitmap</param>
        /// <param name="color">Color to set</param>
        public void SetPixelUnchecked(int x, int y, Color color)
        {
            mBuffer[y * mStride + x] = PixelFromColor(color);
        }

        #region Accessors, Properties

        /// <summary>
        /// Get the Bitmap
        /// </summary>
        public Bitmap Bitmap
        {
            get { return mBitmap; }
        }
        /// <summary>
        /// Get the Bitmap
        /// </summary>
        /// <returns>Bitmap</returns>
        public Bitmap GetBitmap()
        {
            return mBitmap;
        }
        /// <summary>
        /// Get the Buffer (int[])
        /// </summary>
        public int[] Buffer
        {
            // This is the live pinned array and not a copy; it is null after Dispose.
            get { return mBuffer; }
        }
        /// <summary>
        /// Get the Buffer (int[])
        /// </summary>
        /// <returns></returns>
        public int[] GetBuffer()
        {
            return mBuffer;
        }
        /// <summary>
        /// Width of the surface
        /// </summary>
        public int Width
        {
            get { return mWidth; }
        }
        /// <summary>
        /// Get the width of the surface
        /// </summary>
        /// <returns></returns>
        public int GetWidth()
        {
            return mWidth;
        }
        /// <summary>
        /// Height of the surface
        /// </summary>
        public int Height
        {
            get { return mHeight; }
        }
        /// <summary>
        /// Get the height of the surface
        /// </summary>
        /// <returns></returns>
        public int GetHeight()
        {
            return mHeight;
        }
        #endregion
    };

}
