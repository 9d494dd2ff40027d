/*
 * Builds the window's control tree in code and supplies a few small helpers. InitializeComponent
 * places the caption bar, the login view, the main view with four tabs and the notice inside
 * WindowFrame, and hooks up the load, close, login and tab events. BrandArtwork turns a vector
 * drawing resource into a frozen image on first use.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Nortavia.Core;
using Microsoft.Win32;
namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each path element's pathData becomes a geometry with a nonzero fill rule and its fillColor
    /// becomes a brush. Lazy builds the image once, and freezing it lets it be shared across
    /// threads.
    /// </summary>
    private static readonly System.Lazy<DrawingImage> BrandArtwork = new(() =>
    {
        using var xml = Application.GetResourceStream(new Uri("pack://application:,,,/resources/dog_icon.xml")).Stream;
        var doc = System.Xml.Linq.XDocument.Load(xml); var ns = (System.Xml.Linq.XNamespace)"http://schemas.android.com/apk/res/android";
        var group = new DrawingGroup();
        foreach (var path in doc.Root!.Elements("path"))
        {
            var geometry = PathGeometry.CreateFromGeometry(Geometry.Parse(path.Attribute(ns + "pathData")!.Value));
            geometry.FillRule = FillRule.Nonzero;
            var color = (Brush)new BrushConverter().ConvertFromInvariantString(path.Attribute(ns + "fillColor")!.Value)!;
            group.Children.Add(new GeometryDrawing(color, null, geometry));
        }
        group.Freeze(); var image = new DrawingImage(group); image.Freeze(); return image;
    });

    /// <summary>
    /// LoginView and MainView share one grid cell and so overlay each other below an auto-height
    /// caption row as high as the chrome's caption; Notice is the status line under them. All four
    /// tab buttons route to TabClick.
    /// </summary>
    public void InitializeComponent()
    {
        Title = "老狗";
        Height = 800;
        MinHeight = 600;
        Loaded += LoadedWindow;
        Closing += ClosingWindow;

        CaptionLogo = new Border();
        CaptionBrand = new StackPanel { Orientation = Orientation.Horizontal };
        CaptionBrand.Children.Add(CaptionLogo);
        CaptionMinimize = new Button();
        CaptionMaximize = new Button();
        CaptionClose = new Button();
        var captionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        captionButtons.Children.Add(CaptionMinimize);
        captionButtons.Children.Add(CaptionMaximize);
        captionButtons.Children.Add(CaptionClose);
        CaptionBar = new Grid { Height = captionChrome.CaptionHeight };
        CaptionBar.Children.Add(CaptionBrand);
        CaptionBar.Children.Add(captionButtons);

        LoginBrand = new Border();
        LoginHeader = new Border();
        LoginIntro = new StackPanel();
        LoginIntro.Children.Add(LoginBrand);
        LoginIntro.Children.Add(LoginHeader);
        Email = new TextBox();
        Password = new PasswordBox();
        LoginButton = new Button();
        // Its content is white, so it takes the dark fill made to carry white text.
        LoginButton.SetResourceReference(Control.BackgroundProperty, "Ink");
        LoginButton.Click += LoginClick;
        var loginFields = new StackPanel();
        loginFields.Children.Add(Email);
        loginFields.Children.Add(Password);
        loginFields.Children.Add(LoginButton);
        LoginCard = new Border { Child = loginFields };
        LoginForm = new StackPanel();
        LoginForm.Children.Add(LoginCard);
        // ArrangeLogin sizes three columns (intro, gap, form) and two rows.
        LoginLayout = new Grid();
        for (int i = 0; i < 3; i++) LoginLayout.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 2; i++) LoginLayout.RowDefinitions.Add(new RowDefinition());
        LoginLayout.Children.Add(LoginIntro);
        LoginLayout.Children.Add(LoginForm);
        LoginView = new ScrollViewer { Content = LoginLayout };

        Page = new StackPanel();
        PageScroll = new ScrollViewer { Content = Page };
        var tabs = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        for (int i = 0; i < 4; i++)
        {
            // The tab's index is its Tag, which TabClick and UpdateNavigation read.
            var tab = new Button { Tag = i.ToString() };
            tab.Click += TabClick;
            tabs.Children.Add(tab);
        }
        // The tab bar lies over the scrolling page, so it takes the page's fill.
        Navigation = new Border { Child = tabs };
        Navigation.SetResourceReference(Border.BackgroundProperty, "Paper");
        // The account view shows once a session's catalogue is loaded (ShowAccount).
        MainView = new Grid { Visibility = Visibility.Collapsed };
        MainView.Children.Add(PageScroll);
        MainView.Children.Add(Navigation);
        Notice = new TextBlock { IsHitTestVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 4, 16, 6) };

        LayoutRoot = new Grid();
        LayoutRoot.RowDefinitions.Add(new RowDefinition());
        LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(Notice, 1);
        LayoutRoot.Children.Add(LoginView);
        LayoutRoot.Children.Add(MainView);
        LayoutRoot.Children.Add(Notice);

        var frame = new Grid();
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(LayoutRoot, 1);
        frame.Children.Add(CaptionBar);
        frame.Children.Add(LayoutRoot);
        WindowFrame = new Border { Child = frame };
        Content = WindowFrame;
    }

    internal static string EnvironmentSummary(string label, CaptureEnvironment data) => label + " · " + data.Conclusion + "。" + data.Detail();

    internal static bool IsUsable(TunnelStatus state) => state.Phase == ConnectionPhase.Connected;

    internal static Button StepButton(string label, int delta)
    {
        var button = new Button { Content = label, MinWidth = 30, MinHeight = 30 };
        // Any delta that is not positive, zero included, is labelled as a decrease. The delta
        // itself is stored in Tag.
        AutomationProperties.SetName(button, delta > 0 ? "增加数量" : "减少数量");
        button.Tag = delta;
        return button;
    }
}
