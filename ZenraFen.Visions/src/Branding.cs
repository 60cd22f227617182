/*
 * The window's emblem choices, the device compatibility strip with its device icons, and the
 * splash shown while the main window is built. Everything is drawn in code from Theme; icons are
 * plain glyph badges named by their artwork asset.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenraFen;

/// <summary>
/// Offers the window's emblem choices as buttons, draws the device compatibility strip and the
/// splash window, and exports PNG previews of both. Choices reports the clicked index to its
/// caller, and Emblem turns an index back into a drawing, where only index 0 draws the Mana tree.
/// ExportPreviews builds each element off screen at a fixed size, and Save lays it out and renders
/// it, so no window has to be open.
/// </summary>
internal static class Branding
{
    internal static readonly string[] Names = ["Mana tree", "No emblem"];

    /// <summary>Null for the choice that shows no emblem.</summary>
    internal static FrameworkElement? Emblem(int choice, double width = 150) => choice == 0 ? Theme.ManaTree(width) : null;

    internal static UIElement Choices(Action<int> select)
    {
        var stack = Theme.Stack();
        stack.Children.Add(Theme.Text("Window emblem", 16, null, true));
        var row = new WrapPanel();
        for (var i = 0; i < Names.Length; i++)
        {
            // The index is copied per pass, so each button's click reports its own choice rather
            // than the loop's final value of 2.
            var choice = i;
            var button = new Button { Content = Names[i], Margin = new Thickness(0, 8, 8, 0) };
            button.Click += (_, _) => select(choice);
            row.Children.Add(button);
        }
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>Writes a PNG of each drawn emblem and of the compatibility strip into folder.</summary>
    internal static void ExportPreviews(string folder)
    {
        Directory.CreateDirectory(folder);
        // Only emblem 0 yields a drawing, so "No emblem" writes no file and the folder gets
        // emblem-0.png and compatibility-strip.png.
        for (var i = 0; i < Names.Length; i++)
            if (Emblem(i, 520) is { } emblem) Save(emblem, Path.Combine(folder, $"emblem-{i}.png"));
        Save(CompatibilityStrip.Create(), Path.Combine(folder, "compatibility-strip.png"));
    }

    private static void Save(FrameworkElement element, string path)
    {
        // The padded dark frame gives the PNG a 12-pixel margin and an opaque background behind
        // the drawing.
        var host = new Border { Background = Theme.Brush("#0B1830"), Padding = new Thickness(12), Child = element };
        // The element is never placed in a window, so it must be measured and arranged here;
        // without this it has no size and renders as an empty bitmap.
        host.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        host.Arrange(new Rect(host.DesiredSize));
        // At 96 DPI one layout unit is one pixel, and fractional sizes round up so no edge is cut
        // off.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(host.ActualWidth), (int)Math.Ceiling(host.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any earlier preview at the same path.
        using var file = File.Create(path);
        encoder.Save(file);
    }
}

internal static class CompatibilityStrip
{
    /// <summary>
    /// Each entry pairs the asset name that picks the icon's glyph and colour with the caption
    /// shown under it.
    /// </summary>
    private static readonly (string Asset, string Label)[] Devices =
        [("keyboard-mouse", "Keyboard + mouse"), ("xinput-pad", "Xbox"), ("ps4-pad", "PlayStation"), ("switch-pad", "Nintendo"), ("generic-pad", "Other pads")];

    internal static FrameworkElement Create()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 14) };
        foreach (var (asset, label) in Devices)
        {
            var item = Theme.Stack();
            item.Margin = new Thickness(0, 0, 18, 0);
            // At size 46 the badge's corners round by 9.2 and its glyph is drawn at 23.
            item.Children.Add(Icon(asset, 46));
            item.Children.Add(Theme.Text(label, 11, Theme.Muted));
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>A rounded badge with the asset's glyph; the keyboard asset gets a keyboard glyph.</summary>
    internal static FrameworkElement Icon(string asset, double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 5), Background = Theme.Surface,
        BorderBrush = Theme.Line, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock
        {
            Text = asset == "keyboard-mouse" ? "⌨" : "🎮", FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = size / 2,
            Foreground = asset == "generic-pad" ? Theme.Muted : Theme.Mint, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };
}

internal sealed class SplashWindow : Window
{
    internal SplashWindow(string title, string version)
    {
        // A borderless, fixed-size window kept out of the taskbar, centred on screen.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Width = 420; Height = 340; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Brush("#0B1830");
        var stack = Theme.Stack(24);
        stack.Children.Add(Theme.ManaTree(200));
        stack.Children.Add(Theme.Text(title, 24, null, true));
        stack.Children.Add(Theme.Text(version, 12, Theme.Muted));
        Content = stack;
    }
}
