/*
 * Supplies the launcher's shared dark look in code. It provides a brush palette and helpers that
 * build styled text, cards, spacers, titles and help expanders. It also provides a XAML dictionary
 * of implicit control styles, a scalable tree emblem and a round status badge. Callers build
 * layout by adding these helpers' results to panels, while Gap and Title append directly to the
 * panel passed in. The palette fields and the XAML repeat several of the same hex colours, so a
 * colour change has to be made in both places.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ZenraFen;

internal static class Theme {
    /// <summary>
    /// These are mutable static fields, each holding one brush instance shared by every element
    /// that uses it. Reassigning a field affects only elements created afterwards.
    /// </summary>
    public static SolidColorBrush Ink = Brush("#EAF2FC");
    public static SolidColorBrush Muted = Brush("#AABED5");
    public static SolidColorBrush Gold = Brush("#E5C382");
    public static SolidColorBrush Mint = Brush("#90CFF3");
    public static SolidColorBrush Surface = Brush("#14283F");
    public static SolidColorBrush Line = Brush("#2B4865");

    /// <summary>
    /// Parses a hex colour string through WPF's ColorConverter and returns a new brush on each
    /// call. A string it cannot parse throws.
    /// </summary>
    public static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Defaults to Ink at size 14 with wrapping, and sets the line height to 1.45 times the size:
    /// 14 gives 20.3 and a 30-unit title gives 43.5. bold selects SemiBold, not Bold.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, Brush? color = null, bool bold = false)
        => new() { Text = text, FontSize = size, Foreground = color ?? Ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.45 };

    public static StackPanel Stack(double margin = 0) => new() { Margin = new Thickness(margin) };

    /// <summary>
    /// Wraps content in a surface-coloured panel with a 1-unit outline and 16-unit corners. Padding
    /// is 22 units unless one is given. A 14-unit bottom margin spaces out cards stacked in a
    /// panel.
    /// </summary>
    public static Border Card(UIElement content, Thickness? padding = null)
        => new() { Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = padding ?? new Thickness(22), Margin = new Thickness(0, 0, 0, 14), Child = content };

    /// <summary>
    /// The spacer is an empty Border of fixed height added to the panel.
    /// </summary>
    public static void Gap(Panel p, double height = 12) => p.Children.Add(new Border { Height = height });

    /// <summary>
    /// Appends four children in order: a 30-unit SemiBold title, a 5-unit gap, the muted subtitle,
    /// then a 24-unit gap before whatever the caller adds next.
    /// </summary>
    public static void Title(Panel p, string title, string subtitle) {
        p.Children.Add(Text(title, 30, bold: true));
        Gap(p, 5);
        p.Children.Add(Text(subtitle, 14, Muted));
        Gap(p, 24);
    }

    /// <summary>
    /// Expander starts collapsed, and its body is a wrapping muted TextBlock indented 22 units.
    /// </summary>
    public static Expander Help(string title, string text) => new() {
        Header = title, Margin = new Thickness(0, 10, 0, 4), Foreground = Muted,
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = Muted, Margin = new Thickness(22, 10, 6, 8), LineHeight = 21 }
    };

    /// <summary>
    /// Parses the XAML on every call, so each caller receives a separate dictionary. Its styles
    /// have no x:Key, so once merged they apply to every Button, TextBox, ComboBox, ComboBoxItem,
    /// CheckBox, ToolTip and ProgressBar in scope. The ComboBox template keeps its popup named
    /// PART_Popup, which ComboBox looks for, and binds the toggle two-way to IsDropDownOpen so a
    /// press opens and closes the list. The selected item gets a 34-unit right margin to clear the
    /// 10-unit arrow set 14 units from the edge.
    /// </summary>
    public static ResourceDictionary Resources() => (ResourceDictionary)XamlReader.Parse("""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <Style TargetType="Button">
    <Setter Property="Background" Value="#203C5A"/><Setter Property="Foreground" Value="#EAF2FC"/>
    <Setter Property="BorderBrush" Value="#3B5C7B"/><Setter Property="BorderThickness" Value="1"/>
    <Setter Property="Padding" Value="16,11"/><Setter Property="Margin" Value="0,0,8,0"/>
    <Setter Property="Cursor" Value="Hand"/><Setter Property="FontWeight" Value="SemiBold"/>
    <Setter Property="HorizontalContentAlignment" Value="Center"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
      <Border x:Name="frame" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="9" Padding="{TemplateBinding Padding}">
        <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="Center" RecognizesAccessKey="True"/>
      </Border><ControlTemplate.Triggers>
        <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="frame" Property="Opacity" Value="0.82"/></Trigger>
        <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="frame" Property="BorderBrush" Value="#E5C382"/><Setter TargetName="frame" Property="BorderThickness" Value="2"/></Trigger>
        <Trigger Property="IsEnabled" Value="False"><Setter TargetName="frame" Property="Opacity" Value="0.4"/><Setter Property="Cursor" Value="Arrow"/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType="TextBox"><Setter Property="Background" Value="#0D2037"/><Setter Property="Foreground" Value="#EAF2FC"/><Setter Property="CaretBrush" Value="#E5C382"/><Setter Property="BorderBrush" Value="#3B5C7B"/><Setter Property="Padding" Value="11,9"/><Setter Property="Margin" Value="0,5,0,10"/><Setter Property="SelectionBrush" Value="#365E89"/></Style>
  <Style TargetType="ComboBoxItem"><Setter Property="Foreground" Value="#EAF2FC"/><Setter Property="Background" Value="#14283F"/><Setter Property="Padding" Value="12,9"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBoxItem"><Border x:Name="item" Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property="IsHighlighted" Value="True"><Setter TargetName="item" Property="Background" Value="#2B4E70"/></Trigger><Trigger Property="IsSelected" Value="True"><Setter TargetName="item" Property="Background" Value="#23486C"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
  <Style TargetType="ComboBox">
    <Setter Property="Foreground" Value="#EAF2FC"/><Setter Property="Background" Value="#0D2037"/><Setter Property="BorderBrush" Value="#3B5C7B"/><Setter Property="Padding" Value="12,9"/><Setter Property="MinHeight" Value="40"/><Setter Property="MaxDropDownHeight" Value="280"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox">
      <Grid>
        <ToggleButton Focusable="False" IsChecked="{Binding IsDropDownOpen,Mode=TwoWay,RelativeSource={RelativeSource TemplatedParent}}" ClickMode="Press">
          <ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border x:Name="outline" Background="#0D2037" BorderBrush="#3B5C7B" BorderThickness="1" CornerRadius="8"><Path Data="M0,0 L5,5 L10,0" Stroke="#90CFF3" StrokeThickness="1.5" Width="10" Height="5" HorizontalAlignment="Right" VerticalAlignment="Center" Margin="0,0,14,0"/></Border><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="outline" Property="BorderBrush" Value="#90CFF3"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>
        </ToggleButton>
        <ContentPresenter Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}" Margin="12,9,34,9" VerticalAlignment="Center" IsHitTestVisible="False"/>
        <Popup x:Name="PART_Popup" Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False" PopupAnimation="Fade">
          <Border Background="#14283F" BorderBrush="#4778A3" BorderThickness="1" CornerRadius="8" MinWidth="{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}" MaxHeight="{TemplateBinding MaxDropDownHeight}"><ScrollViewer CanContentScroll="True" VerticalScrollBarVisibility="Auto"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/></ScrollViewer></Border>
        </Popup>
      </Grid><ControlTemplate.Triggers><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.55"/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType="CheckBox"><Setter Property="Foreground" Value="#EAF2FC"/><Setter Property="Margin" Value="0,8,0,10"/></Style>
  <Style TargetType="ToolTip"><Setter Property="Background" Value="#203C5A"/><Setter Property="Foreground" Value="#EAF2FC"/><Setter Property="Padding" Value="12"/><Setter Property="MaxWidth" Value="360"/></Style>
  <Style TargetType="ProgressBar"><Setter Property="Background" Value="#0D2037"/><Setter Property="Foreground" Value="#90CFF3"/><Setter Property="BorderThickness" Value="0"/></Style>
</ResourceDictionary>
""");

    /// <summary>
    /// Draws the emblem on a fixed 260 by 220 canvas inside a Viewbox that scales it uniformly to
    /// the requested width, so the default of 250 draws it at about 0.96 scale. Hit testing is off
    /// so clicks pass through to what lies beneath.
    /// </summary>
    public static FrameworkElement ManaTree(double width = 250) {
        var canvas = new Canvas {
            Width = 260, Height = 220,
            Children = {
                new Ellipse { Width = 176, Height = 176, Stroke = Gold, StrokeThickness = .8, Opacity = .35, Margin = new Thickness(42, 12, 0, 0) },
                new Path { Data = Geometry.Parse("M130,202 C132,160 130,107 130,48 M130,142 C100,126 81,104 67,76 M130,112 C160,101 182,77 196,53 M130,166 C166,154 190,132 205,105"), Stroke = Gold, StrokeThickness = 2 }
            }
        };
        // Each entry gives a leaf's base point, before the shared (15, 32) offset, and the angle
        // in degrees it is turned clockwise about that base.
        var leaves = new (double X, double Y, double Angle)[] {
            (111, 39, 0), (87, 65, -50), (61, 57, -60), (137, 64, 45), (168, 35, 35),
            (153, 111, 45), (180, 85, 55), (92, 112, -50), (113, 86, 0)
        };
        foreach (var (x, y, angle) in leaves) {
            // The leaf outline starts and ends at its origin and rises 51 units. RotateTransform
            // turns about the origin by default, so each leaf pivots on its base. The first entry
            // puts the base at (126, 71) and the unrotated tip near y 20.
            var leaf = new Path {
                Data = Geometry.Parse("M0,0 C-18,-19 -18,-38 0,-51 C18,-38 18,-19 0,0 Z"),
                Fill = Mint, Opacity = .75, RenderTransform = new RotateTransform(angle)
            };
            Canvas.SetLeft(leaf, x + 15);
            Canvas.SetTop(leaf, y + 32);
            canvas.Children.Add(leaf);
        }
        return new Viewbox {
            Width = width,
            Child = canvas,
            IsHitTestVisible = false
        };
    }
}

/// <summary>What a status badge shows: green for Ready and Active, red for Missing, amber otherwise.</summary>
internal enum Signal { Ready, Missing, Unavailable, Proceed, Optional, Changed, Attention, Active }

internal sealed class StatusBadge : Border {
    /// <summary>
    /// Holds the last signal shown. It is null until the first Set, so that call is never skipped.
    /// </summary>
    private Signal? previous;
    private readonly TextBlock glyph = Theme.Text("…", 32, bold: true);

    public StatusBadge() {
        // A corner radius of 29, exactly half of 58, makes the border a circle.
        Width = Height = 58; CornerRadius = new CornerRadius(29); BorderThickness = new Thickness(1);
        Margin = new Thickness(0, 0, 16, 0);
        glyph.TextAlignment = TextAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center; glyph.LineHeight = 40;
        glyph.FontFamily = new FontFamily("Segoe UI Symbol");
        Child = glyph;
        Set(Signal.Attention);
    }

    /// <summary>
    /// Returns early when the signal repeats, so a caller can set it on every refresh without
    /// replacing brushes. Ready and Active use green, Missing uses red, and every other signal uses
    /// amber. The glyph covers Missing, Proceed, Ready and Optional; any other signal, including
    /// Attention and Active, shows "!". Theme.Brush builds new brushes on each change.
    /// </summary>
    public void Set(Signal signal) {
        if (previous == signal) return;
        previous = signal;
        bool go = signal is Signal.Ready or Signal.Active;
        glyph.Text = signal switch { Signal.Missing => "×", Signal.Proceed => "→", Signal.Ready => "✓", Signal.Optional => "?", _ => "!" };
        var border = go ? Theme.Brush("#98E6AF") : signal == Signal.Missing ? Theme.Brush("#FFADAA") : Theme.Brush("#FFD09C");
        glyph.Foreground = BorderBrush = border;
        Background = Theme.Brush(go ? "#173A32" : signal == Signal.Missing ? "#422937" : "#42352E");
    }
}
