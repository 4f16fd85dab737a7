using System.Reflection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;

namespace Garrotix.Interop;

/// Attached properties for mouse cursor shapes on WinUI 3.
/// Backed by UIElement.ProtectedCursor. Bind on any element and
/// the helper resolves the cursor via InputSystemCursor.Create so the shape
/// updates without rebinding on PointerEntered.
public static class CursorHelper
{
    public enum Kind { Arrow, Hand, IBeam }

    /// <summary>
    /// Default is Arrow; OnShapeChanged only runs when the value changes, so setting Arrow on a
    /// fresh element does nothing.
    /// </summary>
    public static readonly DependencyProperty ShapeProperty =
        DependencyProperty.RegisterAttached(
            "Shape", typeof(Kind), typeof(CursorHelper),
            new PropertyMetadata(Kind.Arrow, OnShapeChanged));

    // Resolved once at type init. The ProtectedCursor property is protected,
    // so normal assignment from C# won't compile — but it does exist on
    // UIElement. Cache the setter so each shape change is one
    // invoke. Falls back silently (cursor stays default) if reflection fails.
    private static readonly System.Reflection.MethodInfo? ProtectedCursorSetter =
        typeof(UIElement)
            .GetProperty("ProtectedCursor",
                         System.Reflection.BindingFlags.NonPublic |
                         System.Reflection.BindingFlags.Instance)?
            .GetSetMethod(nonPublic: true);

    public static Kind GetShape(DependencyObject o) => (Kind)o.GetValue(ShapeProperty);
    public static void SetShape(DependencyObject o, Kind value) => o.SetValue(ShapeProperty, value);

    private static void OnShapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Non-UIElement targets are ignored, as is every change when the setter could not be
        // found.
        if (d is not UIElement el || ProtectedCursorSetter is null) return;
        var shape = (Kind)e.NewValue;
        // Unknown enum values fall back to Arrow.
        var cursorShape = shape switch
        {
            Kind.Hand  => InputSystemCursorShape.Hand,
            Kind.IBeam => InputSystemCursorShape.IBeam,
            _          => InputSystemCursorShape.Arrow,
        };
        try
        {
            // A new cursor object is created for every change instead of being cached per shape.
            ProtectedCursorSetter.Invoke(el, new object?[] { InputSystemCursor.Create(cursorShape) });
        }
        catch
        {
            // If the runtime ever changes ProtectedCursor visibility this no-ops
            // instead of crashing UI.
        }
    }
}
