using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineRia.App.Overlays;

/// <summary>
/// The small pill shown beside a locked, click-through capsule when the cursor comes near: one
/// click raises UnlockRequested. It is a fixed 104 × 30 DIP and, unlike the capsule, never
/// click-through.
/// </summary>
internal sealed class FloatingUnlockPillWindow : Window
{
    private readonly TextBlock label = new()
    {
        Text = "🔓 解锁",
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public event Action? UnlockRequested;

    public FloatingUnlockPillWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 104;
        Height = 30;
        var pill = new Border
        {
            CornerRadius = new CornerRadius(15),
            Background = new SolidColorBrush(Color.FromArgb(226, 30, 30, 34)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
            BorderThickness = new Thickness(0.75),
            Cursor = Cursors.Hand,
            Child = label
        };
        pill.MouseLeftButtonUp += (_, _) => UnlockRequested?.Invoke();
        Content = pill;
    }

    public void ApplyLanguage(bool english) => label.Text = english ? "🔓 Unlock" : "🔓 解锁";

    /// <summary>Places the pill at the DIP position and shows it without activation.</summary>
    public void ShowAt(double left, double top)
    {
        Left = left;
        Top = top;
        if (!IsVisible)
        {
            Show();
        }
    }
}
