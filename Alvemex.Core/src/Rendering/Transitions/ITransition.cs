namespace Alvemex.Core.Rendering.Transitions;

/// <summary>A fade from one wallpaper to the next: the frame to show at each point of its progress.</summary>
public interface ITransition
{
    /// <summary>The fixed id settings and library entries store.</summary>
    string Id { get; }

    string DisplayName { get; }

    /// <summary>The frame at <paramref name="progress"/> (0 to 1) on a surface of the given size.</summary>
    TransitionFrame At(float progress, int width, int height);
}
