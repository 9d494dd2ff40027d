/*
 * The pieces of the connection checklist card. CheckGlyph draws a check state as a small ringed
 * mark, ChecklistRow is one numbered step with its glyph, result line and advice, and CheckNotes
 * collects the per-entry lines of a step so the row can show them together. Colours come from the
 * CheckSuccess, CheckFailure, CheckAttention and CheckNeutral resources through resource
 * references, so the card's high-contrast overrides reach them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Nortavia.Windows;

internal sealed class CheckGlyph : Border
{
    private readonly Path mark = new()
    {
        Width = 12,
        Height = 12,
        StrokeThickness = 2,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public CheckGlyph()
    {
        Width = 22;
        Height = 22;
        CornerRadius = new CornerRadius(11);
        BorderThickness = new Thickness(1.5);
        VerticalAlignment = VerticalAlignment.Top;
        Child = mark;
        Show(CheckState.Waiting);
    }

    /// <summary>
    /// Passed is green, Failed red, the states that did not run or have not run yet neutral, and
    /// every state that needs the user's attention amber.
    /// </summary>
    internal static string ColorKey(CheckState state) => state switch
    {
        CheckState.Passed => "CheckSuccess",
        CheckState.Failed => "CheckFailure",
        CheckState.Waiting or CheckState.Running or CheckState.Skipped or CheckState.NotApplicable or CheckState.Observed => "CheckNeutral",
        _ => "CheckAttention"
    };

    internal void Show(CheckState state)
    {
        string key = ColorKey(state);
        SetResourceReference(BorderBrushProperty, key);
        mark.SetResourceReference(Shape.StrokeProperty, key);
        // The figures are drawn on a 12 by 12 box: a tick, a cross, three dots while running, a
        // dash for a step that did not run, an empty ring while waiting and "!" for the rest.
        mark.Data = state switch
        {
            CheckState.Waiting => Geometry.Empty,
            CheckState.Passed => Geometry.Parse("M2 6 L5 9 L10 3"),
            CheckState.Failed => Geometry.Parse("M3 3 L9 9 M9 3 L3 9"),
            CheckState.Running => Geometry.Parse("M2 6 L2.2 6 M6 6 L6.2 6 M10 6 L10.2 6"),
            CheckState.Skipped or CheckState.NotApplicable or CheckState.Observed => Geometry.Parse("M3 6 L9 6"),
            _ => Geometry.Parse("M6 2 L6 7 M6 10 L6 10.2")
        };
    }

    /// <summary>
    /// Shows the state and gives the headline beside the glyph the same colour; a waiting card
    /// keeps its headline in the ordinary text colour.
    /// </summary>
    public void Apply(CheckState state, TextBlock headline)
    {
        Show(state);
        headline.SetResourceReference(TextBlock.ForegroundProperty, state == CheckState.Waiting ? "PrimaryText" : ColorKey(state));
    }
}

internal sealed class ChecklistRow : Grid
{
    private readonly CheckGlyph glyph = new() { Margin = new Thickness(0, 1, 12, 0) };
    private readonly TextBlock status = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock advice = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    public string Label { get; }
    public CheckState State { get; private set; }

    /// <summary>
    /// number is the position shown before the label.
    /// </summary>
    public ChecklistRow(string label, int number)
    {
        Label = label;
        Margin = new Thickness(0, 12, 0, 12);
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());
        Children.Add(glyph);
        var text = new StackPanel();
        SetColumn(text, 1);
        var title = new TextBlock { Text = $"{number}. {label}", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        advice.SetResourceReference(TextBlock.ForegroundProperty, "CheckAttention");
        text.Children.Add(title);
        text.Children.Add(status);
        text.Children.Add(advice);
        Children.Add(text);
        Set(CheckState.Waiting);
    }

    /// <summary>
    /// The state in a few words, used when no detail is given and in the card's conclusion.
    /// </summary>
    public string ShortStatus => State switch
    {
        CheckState.Waiting => "等待检查",
        CheckState.Running => "检查中",
        CheckState.Passed => "已通过",
        CheckState.Failed => "未通过",
        CheckState.Permission => "需要授权",
        CheckState.Unverified => "未能验证",
        CheckState.NotReady => "未就绪",
        CheckState.Skipped => "已跳过",
        CheckState.NotApplicable => "不适用",
        CheckState.Stale => "已失效",
        CheckState.Cancelled => "已取消",
        _ => "已记录"
    };

    /// <summary>
    /// An empty or missing detail shows the short status instead; an empty advice hides its line.
    /// </summary>
    public void Set(CheckState state, string? detail = null, string? advice = null)
    {
        State = state;
        glyph.Show(state);
        status.Text = string.IsNullOrEmpty(detail) ? ShortStatus : detail;
        this.advice.Text = advice ?? "";
        this.advice.Visibility = string.IsNullOrEmpty(advice) ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(this, $"{Label}：{ShortStatus}");
    }

    public void ShowNotes(CheckState state, CheckNotes notes) => Set(state, notes.Detail);
}

/// <summary>
/// Lines of one step, in the order they were added; a problem line carries its entry's label.
/// </summary>
internal sealed class CheckNotes
{
    private readonly List<string> lines = [];
    private int problems;

    public void Add(string text) => lines.Add(text);

    public void Problem(string text, string? label = null)
    {
        problems++;
        lines.Add(label is null ? text : label + " · " + text);
    }

    /// <summary>
    /// Failed once any problem was noted; with only plain lines nothing failed here, and the step
    /// counts as skipped.
    /// </summary>
    public CheckState Failure => problems > 0 ? CheckState.Failed : CheckState.Skipped;

    public string Detail => string.Join("\n", lines);
}
