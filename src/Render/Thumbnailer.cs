using System;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Garrotix.Capture;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Garrotix.Render;

// Thumbnail pipeline.
//   FromFrameAsync — captured frame -> SoftwareBitmap -> optional downscale
//                    -> JPEG base64 data URI, no file I/O.
//   FromFileAsync  — image file on disk -> same downscale/encode steps.
//   WritePngAsync  — full-size PNG written to the given path (PngAsync gives its bytes).
public static class Thumbnailer
{
    private const float JpegQuality = 0.7f;

    // Frame -> downscaled thumbnail as a JPEG data URI.
    public static async Task<string?> FromFrameAsync(CapturedFrame frame, int maxDim)
    {
        try
        {
            // Errors here and in EncodeAsync are logged and turn into a null result; nothing is
            // thrown to the caller.
            var bytes = frame.Bgra;
            // Forces every alpha byte to 255 in place, so the caller's frame buffer is changed
            // too; JPEG stores no alpha, and full alpha makes premultiplied and straight values
            // equal.
            for (int i = 3; i < bytes.Length; i += 4) bytes[i] = 255; // opaque JPEG
            var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                bytes.AsBuffer(), BitmapPixelFormat.Bgra8, frame.Width, frame.Height,
                BitmapAlphaMode.Premultiplied);

            return await EncodeAsync(bitmap, frame.Width, frame.Height, maxDim);
        }
        catch (Exception e) { Diagnostics.Log("thumb (frame) failed: " + e.Message); return null; }
    }

    // Thumbnail from an image file on disk. Decodes at the source
    // resolution, then downscales/encodes exactly like the frame thumbnail.
    public static async Task<string?> FromFileAsync(string path, int maxDim)
    {
        try
        {
            // A missing file returns null without logging, unlike a failed decode.
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            var bitmap = await decoder.GetSoftwareBitmapAsync();
            return await EncodeAsync(bitmap, (int)decoder.PixelWidth, (int)decoder.PixelHeight,
                maxDim);
        }
        catch (Exception e) { Diagnostics.Log("thumb (file) failed: " + e.Message); return null; }
    }

    // Shared downscale+encode tail: one stream, one encoder, quality 0.7.
    // Disposes `bitmap` when done.
    private static async Task<string?> EncodeAsync(SoftwareBitmap bitmap, int w, int h, int maxDim)
    {
        // Downscale if needed.
        int outW = w, outH = h;
        int longest = Math.Max(w, h);
        if (longest > maxDim)
        {
            // Scales so the longest side equals maxDim and keeps the aspect ratio, e.g. 1920x1080
            // with maxDim 480 gives s 0.25 and 480x270.
            double s = (double)maxDim / longest;
            // Math.Max keeps a very thin image from rounding a side down to zero pixels.
            outW = Math.Max(1, (int)Math.Round(w * s));
            outH = Math.Max(1, (int)Math.Round(h * s));
        }

        using var stream = new InMemoryRandomAccessStream();
        var props = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(JpegQuality, Windows.Foundation.PropertyType.Single) } };
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, props);
        encoder.SetSoftwareBitmap(bitmap);
        // The transform is set only when the size changes, so images already within maxDim are
        // encoded at their own size.
        if (outW != w || outH != h)
        {
            encoder.BitmapTransform.ScaledWidth = (uint)outW;
            encoder.BitmapTransform.ScaledHeight = (uint)outH;
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();
        // The encoder has copied the pixels by now; if FlushAsync throws, this line is skipped and
        // the bitmap is not disposed here.
        bitmap.Dispose();

        // The narrowing cast assumes the encoded image is under 4 GB.
        uint size = (uint)stream.Size;
        var bytes = new byte[size];
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync(size);
            reader.ReadBytes(bytes);
        }
        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    // Full-size frame -> PNG file at `path`.
    public static async Task WritePngAsync(CapturedFrame frame, string path)
    {
        var pngBytes = await PngAsync(frame);
        // Unlike the thumbnail methods, exceptions here reach the caller.
        await File.WriteAllBytesAsync(path, pngBytes);
    }

    // Full-size frame -> PNG bytes, as sent with a query and written to a thread's folder.
    public static async Task<byte[]> PngAsync(CapturedFrame frame)
    {
        var bytes = frame.Bgra;
        // Same in-place alpha overwrite as the thumbnail path, so the saved PNG is always fully
        // opaque.
        for (int i = 3; i < bytes.Length; i += 4) bytes[i] = 255; // opaque PNG
        var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            bytes.AsBuffer(), BitmapPixelFormat.Bgra8, frame.Width, frame.Height,
            BitmapAlphaMode.Premultiplied);

        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        bitmap.Dispose();

        uint size = (uint)stream.Size;
        var pngBytes = new byte[size];
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync(size);
            reader.ReadBytes(pngBytes);
        }
        return pngBytes;
    }
}
