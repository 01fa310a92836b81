// Stands in for macOS CoreGraphics: the rectangle and size values the Mac launcher passes to AppKit.
namespace CoreGraphics;

public readonly record struct CGRect(double X, double Y, double Width, double Height);

public readonly record struct CGSize(double Width, double Height);
