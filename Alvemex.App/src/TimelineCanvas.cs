using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace Alvemex.App;

/// <summary>
/// The clip's timeline, exposed to assistive technology as what it plainly is: a slider.
/// </summary>
/// <remarks>
/// A strip of ticks the user could click and drag, with nothing to say what it was, has no accessible name or role. It is
/// given both, advertised as a range value so screen readers can say where playback is and can both raise and lower it.
/// </remarks>
public sealed class TimelineCanvas : Canvas
{
    /// <summary>
    /// Where playback is, in seconds. Set by the owning window as it polls.
    /// </summary>
    public double Position { get; set; }

    /// <summary>
    /// How long the clip is, in seconds.
    /// </summary>
    public double Length { get; set; }

    /// <summary>
    /// Raised when an assistive technology moves the playhead, in seconds.
    /// </summary>
    public event Action<double>? PositionRequested;

    /// <summary>
    /// Ask for the playhead to move, in seconds.
    /// </summary>
    /// <param name="seconds">Where to ask for playback to be.</param>
    internal void RequestPosition(double seconds) => PositionRequested?.Invoke(seconds);

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new TimelinePeer(this);

    /// <summary>
    /// The peer an assistive technology reads.
    /// </summary>
    private sealed class TimelinePeer(TimelineCanvas owner) : FrameworkElementAutomationPeer(owner), IRangeValueProvider
    {
        /// <summary>
        /// The slider role makes screen readers announce the strip as a control they can adjust.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
        protected override string GetClassNameCore() => nameof(TimelineCanvas);
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => false;

        /// <summary>
        /// Advertise the range, and say nothing the owner has not set.
        /// </summary>
        /// <param name="pattern">The pattern a client asked for.</param>
        /// <returns>The pattern, or null to say this element does not support it.</returns>
        public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);

        /// <summary>
        /// A name set on the element itself wins over this fallback.
        /// </summary>
        protected override string GetNameCore() => string.IsNullOrEmpty(base.GetNameCore()) ? "Playback position" : base.GetNameCore();

        /// <inheritdoc />
        public bool IsReadOnly => false;

        /// <inheritdoc />
        public double Maximum => Math.Max(0, owner.Length);

        /// <inheritdoc />
        public double Minimum => 0;

        /// <inheritdoc />
        public double Value => Math.Clamp(owner.Position, 0, Math.Max(0, owner.Length));

        /// <inheritdoc />
        public double LargeChange => 1;

        /// <inheritdoc />
        public double SmallChange => 0.1;

        /// <inheritdoc />
        public void SetValue(double value) => owner.RequestPosition(value);
    }
}
