// Stand-in for the Vortice.DirectComposition package (namespace Vortice.DirectComposition), which is
// not served here. It holds only the types and members Alvemex calls. The bodies keep the values
// they are given and report success; nothing is composed.

using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.DirectComposition;

/// <summary>DirectComposition's global functions.</summary>
public static class DComp
{
    /// <summary>Makes a composition device of the requested interface that renders with the given
    /// (DXGI or Direct2D) device.</summary>
    public static T DCompositionCreateDevice3<T>(IUnknown? renderingDevice) where T : ComObject
        => (T)Activator.CreateInstance(typeof(T), (nint)0)!;
}

/// <summary>The desktop composition device: targets for windows, and visuals.</summary>
[Guid("5F4633FE-1E08-4CB8-8C75-CE24333F5602")]
public class IDCompositionDesktopDevice : ComObject
{
    public IDCompositionDesktopDevice(nint nativePtr) : base(nativePtr) { }

    /// <summary>Publishes every change made since the last commit.</summary>
    public Result Commit() => Result.Ok;

    /// <summary>Makes the composition target that shows a visual tree on a window.</summary>
    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target)
    {
        target = new IDCompositionTarget(0);
        return Result.Ok;
    }

    public IDCompositionVisual2 CreateVisual() => new(0);
}

/// <summary>The composition device's effect factory (version 3).</summary>
[Guid("0987CB06-F916-48BF-8D35-CE7641781BD9")]
public class IDCompositionDevice3 : ComObject
{
    public IDCompositionDevice3(nint nativePtr) : base(nativePtr) { }

    public IDCompositionColorMatrixEffect CreateColorMatrixEffect() => new(0);
}

/// <summary>Binds a visual tree to a window.</summary>
public class IDCompositionTarget : ComObject
{
    public IDCompositionTarget(nint nativePtr) : base(nativePtr) { }

    internal IDCompositionVisual2? Root { get; private set; }

    public void SetRoot(IDCompositionVisual2 visual) => Root = visual;
}

/// <summary>A composition visual: content, children, transform, clip and effect.</summary>
[Guid("E8DE1639-4331-4B26-BC5F-6A321D347A85")]
public class IDCompositionVisual2 : ComObject
{
    private readonly List<IDCompositionVisual2> _children = new();

    public IDCompositionVisual2(nint nativePtr) : base(nativePtr) { }

    internal IUnknown? Content { get; private set; }
    internal Matrix3x2 Transform { get; private set; } = Matrix3x2.Identity;
    internal RawRectF? Clip { get; private set; }
    internal IDCompositionColorMatrixEffect? Effect { get; private set; }

    public void SetContent(IUnknown content) => Content = content;

    /// <summary>Adds a child just above or below <paramref name="referenceVisual"/>; with no
    /// reference, at the top (insertAbove false) or the bottom (insertAbove true). The list runs
    /// from bottom to top.</summary>
    public void AddVisual(IDCompositionVisual2 visual, bool insertAbove, IDCompositionVisual2? referenceVisual)
    {
        int at = referenceVisual is null ? -1 : _children.IndexOf(referenceVisual);
        if (at < 0)
        {
            _children.Insert(insertAbove ? 0 : _children.Count, visual);
        }
        else
        {
            _children.Insert(insertAbove ? at + 1 : at, visual);
        }
    }

    public void RemoveVisual(IDCompositionVisual2 visual) => _children.Remove(visual);

    public void SetTransform(Matrix3x2 matrix) => Transform = matrix;

    public void SetClip(RawRectF rect) => Clip = rect;

    public void SetEffect(IDCompositionColorMatrixEffect? effect) => Effect = effect;
}

/// <summary>A visual with opacity.</summary>
[Guid("2775F462-B6C1-4015-B0BE-B3E7D6A4976D")]
public class IDCompositionVisual3 : ComObject
{
    public IDCompositionVisual3(nint nativePtr) : base(nativePtr) { }

    internal float Opacity { get; private set; } = 1f;

    public void SetOpacity(float opacity) => Opacity = opacity;
}

/// <summary>A 5x4 colour-matrix effect.</summary>
public class IDCompositionColorMatrixEffect : ComObject
{
    public IDCompositionColorMatrixEffect(nint nativePtr) : base(nativePtr) { }

    internal Matrix5x4 Matrix { get; private set; }

    public void SetMatrix(ref Matrix5x4 matrix) => Matrix = matrix;
}
