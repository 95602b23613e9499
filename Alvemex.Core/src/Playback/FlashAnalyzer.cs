/*
 * Detects flashing from per-frame mean luminance fed to Observe in time order. Observe counts
 * reversals of brightness direction and flags more than three flashes within one second.
 * MeanLuminance turns a sampled BGRA frame into linear relative luminance using an sRGB-curve
 * table and Rec. 709 weights. Reset clears all tracking before a new clip.
 */
namespace Alvemex.Core.Playback;

public sealed class FlashAnalyzer
{
	public const double MinimumSwing = 0.1;

	public const double DarkerBelow = 0.8;

	public const int FlashesPerSecondLimit = 3;

	private readonly TimeSpan _window = TimeSpan.FromSeconds(1.0);

	private readonly List<DateTime> _transitions = [];

	private double? _last;

	private int _direction;

	private double _extreme;

	public int FlashesInLastSecond { get; private set; }

	public bool Violated { get; private set; }

	public int PeakFlashesPerSecond { get; private set; }

	public bool Observe(DateTime at, double luminance)
	{
		luminance = Math.Clamp(luminance, 0.0, 1.0);
		if (!_last.HasValue)
		{
			_last = luminance;
			_extreme = luminance;
			return Evaluate(at);
		}
		double delta = luminance - _extreme;
		int step = ((delta > 0.0) ? 1 : ((delta < 0.0) ? (-1) : 0));
		// A swing counts only when it is at least 0.1 and its darker end is below 0.8. The first
		// qualifying move only sets a direction; each later reversal records a transition.
		bool matters = Math.Abs(delta) >= MinimumSwing && Math.Min(luminance, _extreme) < DarkerBelow;
		if (step != 0 && matters && step != _direction)
		{
			if (_direction != 0)
			{
				_transitions.Add(at);
			}
			_direction = step;
			_extreme = luminance;
		}
		else if (step == _direction && step != 0)
		{
			// Continuing in the same direction moves the extreme along, so the next reversal is
			// measured from the peak.
			_extreme = luminance;
		}
		_last = luminance;
		return Evaluate(at);
	}

	private bool Evaluate(DateTime at)
	{
		_transitions.RemoveAll((DateTime t) => at - t > _window);
		// Two transitions make one flash: the sequence 0.2, 0.5, 0.2, 0.5 records two reversals,
		// which is one flash.
		FlashesInLastSecond = _transitions.Count / 2;
		if (FlashesInLastSecond > PeakFlashesPerSecond)
		{
			PeakFlashesPerSecond = FlashesInLastSecond;
		}
		if (FlashesInLastSecond > FlashesPerSecondLimit)
		{
			// Violated stays set until Reset, while the return value reflects only the current
			// second.
			Violated = true;
		}
		return FlashesInLastSecond > FlashesPerSecondLimit;
	}

	public void Reset()
	{
		_transitions.Clear();
		_last = null;
		_direction = 0;
		_extreme = 0.0;
		FlashesInLastSecond = 0;
		Violated = false;
		PeakFlashesPerSecond = 0;
	}

	private static readonly double[] Linear = BuildLinear();

	private static double[] BuildLinear()
	{
		double[] table = new double[256];
		for (int i = 0; i < 256; i++)
		{
			double channel = i / 255.0;
			table[i] = ((channel <= 0.04045) ? (channel / 12.92) : Math.Pow((channel + 0.055) / 1.055, 2.4));
		}
		return table;
	}

	public static double MeanLuminance(ReadOnlySpan<byte> bgra, int width, int height, int stride, int step = 8)
	{
		if (width <= 0 || height <= 0)
		{
			return 0.0;
		}
		double sum = 0.0;
		long count = 0L;
		for (int y = 0; y < height; y += step)
		{
			int row = y * stride;
			for (int x = 0; x < width; x += step)
			{
				// Pixels are sampled every step columns and rows, and bytes are read in blue,
				// green, red order.
				int i = row + x * 4;
				if (i + 2 >= bgra.Length)
				{
					break;
				}
				sum += 0.0722 * Linear[bgra[i]] + 0.7152 * Linear[bgra[i + 1]] + 0.2126 * Linear[bgra[i + 2]];
				count++;
			}
		}
		if (count != 0L)
		{
			return sum / count;
		}
		return 0.0;
	}
}
