/*
 * The base window of the small modal dialogs. It lays a dimmed, borderless window over its owner
 * and centres one surface-coloured card on it. Heading puts a title and a detail line at the top
 * of the card's Body, Action builds the card's buttons, and Color reads a theme brush through the
 * main window's Brush lookup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Nortavia.Windows;

public class CardOverlay : Window
{
    /// <summary>
    /// The card's content, top to bottom; subclasses add their controls here after Heading.
    /// </summary>
    protected readonly StackPanel Body = new();

    protected CardOverlay(string title)
    {
        Title = title;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Without an owner the overlay is a plain card-sized window in the middle of the screen.
        Width = 440;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0, 0, 0));
        SetResourceReference(ForegroundProperty, "PrimaryText");
        // The card stretches up to 420 wide and stays centred on a wider overlay.
        var card = new Border
        {
            Child = Body,
            MaxWidth = 420,
            Margin = new Thickness(16),
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(20),
            VerticalAlignment = VerticalAlignment.Center
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        Content = card;
    }

    /// <summary>
    /// The owner is set after construction, so the overlay takes the owner's place and size once
    /// its handle exists; subclasses that read Height must call this first.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (Owner is not { } owner) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // A maximised owner reports its restore position, which puts the overlay on the owner's
        // monitor before it maximises there too.
        Left = owner.Left;
        Top = owner.Top;
        if (owner.WindowState == WindowState.Maximized)
        {
            Height = SystemParameters.WorkArea.Height;
            WindowState = WindowState.Maximized;
            return;
        }
        Width = owner.ActualWidth;
        Height = owner.ActualHeight;
    }

    protected void Heading(string title, string detail)
    {
        Body.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var text = new TextBlock { Text = detail, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 20) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        Body.Children.Add(text);
    }

    /// <summary>
    /// A full-width card button; the primary one is drawn in the accent colour with white text.
    /// </summary>
    protected Button Action(string text, bool primary, System.Action click)
    {
        var button = new Button
        {
            Content = text,
            MinHeight = 44,
            Padding = new Thickness(16, 10, 16, 10),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.SetResourceReference(BackgroundProperty, primary ? "Accent" : "Paper");
        button.SetResourceReference(ForegroundProperty, primary ? "White" : "PrimaryText");
        button.Click += (_, _) => click();
        return button;
    }

    protected static Brush Color(string key) => MainWindow.Brush(key);
}
