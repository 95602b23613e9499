/*
 * Holds one monitors value in an immutable settings record.
 */
namespace Alvemex.Core.Playback;

public sealed record WebSettings
{
  /// <summary>
  /// Can only be set in an initializer or with-expression.
  /// </summary>
  public WebMonitors Monitors { get; init; }
}
