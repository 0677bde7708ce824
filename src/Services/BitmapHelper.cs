/*
 * Encodes WPF bitmaps into in-memory image streams and reshapes them. ToStream can first set every
 * nonzero pixel of a Gray8 image to one value, then encodes the result as JPEG, BMP or PNG.
 * ExpandBitmap copies a bitmap's top-left region onto a new bitmap of another size.
 * MergeGrayScaleImages combines Gray8 images of equal size by taking the per-pixel maximum. The
 * methods are static and share no state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OnevisionConverter.Services
{
    public static class BitmapHelper
    {
        public static Stream ToStream(BitmapSource source, string format = "png", int pixelValue = -1)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            // One byte per pixel is assumed, which holds only for Gray8, the one case where this
            // stride is used.
            int stride = width;

            // The pixels are rewritten only for a Gray8 source with a non-negative pixelValue, so
            // the default of -1 leaves the image as it is. Zero pixels stay zero and all others
            // become pixelValue, so with 255 a mask holding 1s and 2s becomes pure 0/255. Values
            // above 255 wrap in the byte cast, so 300 becomes 44.
            if (source.Format == PixelFormats.Gray8 && pixelValue >= 0)
            {
                byte[] tmp = new byte[height * stride];
                source.CopyPixels(tmp, stride, 0);

                for (int i = 0; i < tmp.Length; i++)
                {
                    if (tmp[i] != 0) tmp[i] = (byte)pixelValue;
                }

                source = BitmapSource.Create(
                    width, height,
                    source.DpiX, source.DpiY,
                    PixelFormats.Gray8,
                    null,
                    tmp,
                    stride
                );
            }

            MemoryStream memoryStream = new MemoryStream();
            BitmapEncoder encoder;

            // Matching ignores case, so "JPG" and "jpeg" both pick JPEG. Any unrecognised format
            // string falls through to PNG.
            switch (format.ToLower())
            {
                case "jpg":
                case "jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case "bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case "png":
                default:
                    encoder = new PngBitmapEncoder();
                    break;
            }

            encoder.Frames.Add(BitmapFrame.Create(source));
            encoder.Save(memoryStream);
            // The stream is rewound so the caller reads from the first byte. The caller owns the
            // stream and must dispose it.
            memoryStream.Position = 0;

            return memoryStream;
        }

        public static BitmapSource ExpandBitmap(BitmapSource source, int newWidth, int newHeight)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            var oldWidth = source.PixelWidth;
            var oldHeight = source.PixelHeight;

            // When the size is unchanged, the same instance is returned; otherwise the result is
            // always a new WriteableBitmap.
            if (newWidth == oldWidth && newHeight == oldHeight)
                return source;

            var newBitmap = new WriteableBitmap(
                newWidth,
                newHeight,
                source.DpiX,
                source.DpiY,
                source.Format,
                null);

            // Only the overlap of the old and new sizes is copied, anchored at the top-left. For
            // example, going from 100x80 to 120x60 copies 100x60, drops the bottom 20 rows and
            // leaves the right 20 columns as created.
            int copyWidth = Math.Min(oldWidth, newWidth);
            int copyHeight = Math.Min(oldHeight, newHeight);

            // Bits per pixel are rounded up to whole bytes, so 24 bpp gives 3 and 32 bpp gives 4.
            int bytesPerPixel = (source.Format.BitsPerPixel + 7) / 8;
            int stride = copyWidth * bytesPerPixel;
            byte[] pixels = new byte[stride * copyHeight];

            source.CopyPixels(new Int32Rect(0, 0, copyWidth, copyHeight), pixels, stride, 0);
            var rect = new Int32Rect(0, 0, copyWidth, copyHeight);
            newBitmap.WritePixels(rect, pixels, stride, 0);
            return newBitmap;
        }

        public static BitmapSource MergeGrayScaleImages(System.Collections.Generic.List<BitmapSource> sources)
        {
            if (sources == null || sources.Count == 0)
                throw new ArgumentException("No source images provided.");

            int width = sources[0].PixelWidth;
            int height = sources[0].PixelHeight;
            var format = PixelFormats.Gray8;

            // The buffer starts at zero, so each pixel ends as the brightest value any source has
            // there; inputs of 0, 120 and 60 give 120.
            byte[] merged = new byte[width * height];

            foreach (var src in sources)
            {
                if (src.Format != format)
                    throw new InvalidOperationException("All images must be Gray8 format.");

                // The first image's size is used for every source, so each source is read through
                // the same width and height rectangle.
                int stride = width;
                byte[] pixels = new byte[height * stride];
                src.CopyPixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

                for (int i = 0; i < merged.Length; i++)
                {
                    merged[i] = Math.Max(merged[i], pixels[i]);
                }
            }

            // The merged image is always 96 DPI, whatever the DPI of its inputs.
            return BitmapSource.Create(width, height, 96, 96, format, null, merged, width);
        }
    }
}
