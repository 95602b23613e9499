using System;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace Alvemex.App;

/// <summary>
/// A Canvas that exposes Position and Length to UI Automation as a range value, so
/// screen readers can read the playback position and set a new one.
/// </summary>
public sealed class TimelineCanvas : Canvas
{
    /// <summary>Current playback position in seconds.</summary>
    public double Position { get; set; }

    /// <summary>Total length in seconds — the maximum a screen reader announces.</summary>
    public double Length { get; set; }

    /// <summary>Raised when automation sets a new value. The caller is responsible for
    /// actually seeking the video to the given second.</summary>
    public event Action<double>? PositionRequested;

    internal void RequestPosition(double seconds) => PositionRequested?.Invoke(seconds);

    protected override AutomationPeer OnCreateAutomationPeer() => new TimelinePeer(this);

    private sealed class TimelinePeer : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        private readonly TimelineCanvas _owner;

        public TimelinePeer(TimelineCanvas owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Slider;

        protected override string GetClassNameCore() => "TimelineCanvas";

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => false;

        /// <summary>
        /// Answers the RangeValue pattern with this peer so automation clients can read and set the
        /// value.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern)
            => pattern == PatternInterface.RangeValue ? (object)this : base.GetPattern(pattern);

        /// <summary>
        /// An AutomationProperties.Name set on the control wins; the fallback only fills an empty
        /// name.
        /// </summary>
        protected override string GetNameCore() => base.GetNameCore() is { Length: > 0 } name
            ? name
            : "Playback position";

        public bool IsReadOnly => false;

        /// <summary>
        /// Negative lengths are reported as zero so the range never inverts.
        /// </summary>
        public double Maximum => Math.Max(0, _owner.Length);

        public double Minimum => 0;

        /// <summary>
        /// Clamped into the announced range; a position past the end reads as the length.
        /// </summary>
        public double Value => Math.Clamp(_owner.Position, 0, Math.Max(0, _owner.Length));

        public double LargeChange => 1;

        public double SmallChange => 0.1;

        /// <summary>
        /// The requested value is passed on unclamped; the handler decides what a seek outside the
        /// range means.
        /// </summary>
        public void SetValue(double value) => _owner.RequestPosition(value);
    }
}
