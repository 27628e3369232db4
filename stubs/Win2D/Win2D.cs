// Compile-only stand-in for Microsoft.Graphics.Win2D, the Direct2D renderer the terminal view draws
// with. Win2D is a Windows-only package and WinUI cannot run on Linux, so off Windows OsTerm.App compiles these
// declarations instead of the package; they hold exactly the types and members TerminalRenderer and
// TerminalView call. Dispose does nothing, the get/set properties only hold their value and the events are
// never raised; every other public member throws. On Windows the csproj takes the real package.
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    /// <summary>
    /// Several members of the real Win2D enums are left out here. The real CanvasDrawTextOptions
    /// also has Default, NoSnap, Clip and DisableColorBitmapSnapping, and the real
    /// CanvasWordWrapping also has Wrap, EmergencyBreak, WholeWord and Character. Code that names
    /// one of those missing members compiles only against the real package.
    /// </summary>
    public interface ICanvasResourceCreator { }

    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        private CanvasDevice() { }
        public static CanvasDevice GetSharedDevice() => throw Stub.NotHere();
    }

    public enum CanvasAntialiasing { Antialiased, Aliased }

    [Flags]
    public enum CanvasDrawTextOptions { EnableColorFont = 4 }

    public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
    {
        private CanvasDrawingSession() { }
        public CanvasAntialiasing Antialiasing { get; set; }
        public void Clear(Color color) => throw Stub.NotHere();
        public void DrawText(string text, float x, float y, Color color, Text.CanvasTextFormat format) => throw Stub.NotHere();
        public void FillRectangle(float x, float y, float w, float h, Color color) => throw Stub.NotHere();
        public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth) => throw Stub.NotHere();
        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) => throw Stub.NotHere();
        public void DrawGeometry(Geometry.CanvasGeometry geometry, Color color, float strokeWidth) => throw Stub.NotHere();
        public void Dispose() { }
    }

    internal static class Stub
    {
        public static PlatformNotSupportedException NotHere() =>
            new("Win2D stand-in: the real Microsoft.Graphics.Win2D runs only on Windows.");
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasWordWrapping { NoWrap = 1 }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "";
        public float FontSize { get; set; }
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; }
        public global::Windows.UI.Text.FontStyle FontStyle { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public CanvasDrawTextOptions Options { get; set; }
        public static string[] GetSystemFontFamilies() => throw Stub.NotHere();
        public void Dispose() { }
    }

    public sealed class CanvasTextLayout : IDisposable
    {
        public CanvasTextLayout(ICanvasResourceCreator creator, string text, CanvasTextFormat format, float requestedWidth, float requestedHeight) =>
            throw Stub.NotHere();
        public Rect LayoutBounds => throw Stub.NotHere();
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasFigureLoop { Open }

    public sealed class CanvasPathBuilder : IDisposable
    {
        public CanvasPathBuilder(ICanvasResourceCreator creator) => throw Stub.NotHere();
        public void BeginFigure(float x, float y) => throw Stub.NotHere();
        public void AddLine(float x, float y) => throw Stub.NotHere();
        public void AddQuadraticBezier(Vector2 control, Vector2 end) => throw Stub.NotHere();
        public void EndFigure(CanvasFigureLoop loop) => throw Stub.NotHere();
        public void Dispose() { }
    }

    public sealed class CanvasGeometry : IDisposable
    {
        private CanvasGeometry() { }
        public static CanvasGeometry CreatePath(CanvasPathBuilder builder) => throw Stub.NotHere();
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs
    {
        private CanvasCreateResourcesEventArgs() { }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        private CanvasDrawEventArgs() { }
        public CanvasDrawingSession DrawingSession => throw Stub.NotHere();
    }

    public sealed class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreator
    {
        public CanvasControl() => throw Stub.NotHere();
#pragma warning disable CS0067 // never raised: nothing draws here
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;
        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs>? CreateResources;
#pragma warning restore CS0067
        public void Invalidate() => throw Stub.NotHere();
        public void RemoveFromVisualTree() => throw Stub.NotHere();
    }
}
