using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvemex.Core.Desktop;

namespace Alvemex.App;

/// <summary>
/// The Screens page's map: every attached screen drawn as a box where it sits on the desktop,
/// scaled into the control by <see cref="ScreenMapLayout"/>, numbered as Windows numbers them.
/// Clicking a box (or pressing it from the keyboard) selects that screen; the page below the
/// map is about the selected one.
/// </summary>
public sealed class ScreenMapView : Canvas
{
    private IReadOnlyList<MonitorInfo> _monitors = [];
    /// <summary>The drawn boxes, by screen StableId.</summary>
    private readonly Dictionary<string, Button> _buttons = new();

    /// <summary>StableId of the selected screen, or null while there is none.</summary>
    public string? SelectedId { get; private set; }

    /// <summary>
    /// The selected screen, or null while there is none. It is looked up among the monitors
    /// last shown, not among the drawn boxes, so it is known before the map has a size.
    /// </summary>
    public MonitorInfo? Selected =>
        _monitors.Where(m => m.StableId == SelectedId).Select(m => (MonitorInfo?)m).FirstOrDefault();

    /// <summary>Raised when the user selects another screen; the argument is that screen.
    /// <see cref="Show"/> never raises it.</summary>
    public event Action<MonitorInfo>? SelectionChanged;

    public ScreenMapView()
    {
        // A Canvas asks for no space of its own, so the map keeps a height when its parent
        // sizes it to content.
        MinHeight = 160;
        Background = System.Windows.Media.Brushes.Transparent;
        AutomationProperties.SetName(this, "Screens");
    }

    /// <summary>
    /// Draws these screens. The selection stays on the same screen while it is still attached;
    /// otherwise it moves to the main screen, or the first one.
    /// </summary>
    public void Show(IReadOnlyList<MonitorInfo> monitors)
    {
        _monitors = monitors;
        if (SelectedId is null || !monitors.Any(m => m.StableId == SelectedId))
        {
            SelectedId = monitors.Count == 0
                ? null
                : monitors.Where(m => m.IsPrimary).Select(m => m.StableId).FirstOrDefault() ?? monitors[0].StableId;
        }
        Draw();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Draw();
    }

    private void Select(string stableId)
    {
        if (stableId == SelectedId) return;
        SelectedId = stableId;
        Draw();
        if (Selected is { } screen) SelectionChanged?.Invoke(screen);
    }

    /// <summary>
    /// One button per screen box, the selected one in the accent colours. Buttons of screens
    /// still attached are kept and moved rather than made again, so keyboard focus stays on the
    /// box it was on.
    /// </summary>
    private void Draw()
    {
        var boxes = ScreenMapLayout.Compute(_monitors, ActualWidth, ActualHeight);
        foreach (var gone in _buttons.Keys.Where(id => boxes.All(b => b.StableId != id)).ToList())
        {
            Children.Remove(_buttons[gone]);
            _buttons.Remove(gone);
        }

        foreach (var box in boxes)
        {
            if (!_buttons.TryGetValue(box.StableId, out var button))
            {
                var id = box.StableId;
                button = new Button
                {
                    Content = new TextBlock
                    {
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                button.Click += (_, _) => Select(id);
                _buttons[id] = button;
                Children.Add(button);
            }

            bool selected = box.StableId == SelectedId;
            var label = (TextBlock)button.Content;
            // Unnumbered screens (missing from Windows' device list) show no number.
            label.Text = box.Number > 0 ? box.Number.ToString() : "";
            label.FontSize = Math.Clamp(box.Height * 0.4, 10, 36);
            button.Width = box.Width;
            button.Height = box.Height;
            button.ToolTip = box.Describe();
            button.BorderThickness = new Thickness(selected ? 3 : 1);
            if (selected)
            {
                button.SetResourceReference(Control.BackgroundProperty, "AccentSoft");
                button.SetResourceReference(Control.BorderBrushProperty, "Accent");
            }
            else
            {
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
            }
            AutomationProperties.SetName(button, box.Describe() + (selected ? ", selected" : ""));
            SetLeft(button, box.X);
            SetTop(button, box.Y);
        }
    }
}
