namespace Garrotix.Capture;

/// <summary>One screen capture: 32-bit BGRA pixels, row by row, top-down.</summary>
public sealed record CapturedFrame(byte[] Bgra, int Width, int Height);
