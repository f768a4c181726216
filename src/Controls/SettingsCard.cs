using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SpaceMap.Controls;

/// A Windows 11-style card row: a rounded surface, a label with an optional
/// description on the left, then either a control at the trailing edge or, on a
/// narrow card, the control flowed below the text.
public sealed class SettingsCard : UserControl
{
    /// Below this width a settings card has no room for both the description and
    /// a trailing control: the description takes the full width and the control
    /// moves under it, as in Fluent settings cards.
    private const double WrapWidth = 560;

    private readonly Grid grid;
    private readonly FontIcon icon;
    private readonly TextBlock header;
    private readonly TextBlock description;
    private readonly StackPanel text;
    private readonly ContentPresenter control;
    /// <summary>
    /// This is the last result of Arrange, exposed through ControlBelow so the wrap decision can be
    /// read back.
    /// </summary>
    private bool below;

    public SettingsCard()
    {
        grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // A theme icon glyph stands beside the words. Decorative
        // (AccessibilityView.Raw): the header already names the row.
        icon = new FontIcon { FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0) };
        header = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        control = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };

        header.Style = (Style)Application.Current.Resources["BodyTextBlockStyle"];
        description.Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
        description.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(
            icon, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        text.Children.Add(header);
        text.Children.Add(description);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        icon.Visibility = Visibility.Collapsed;
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);

        Content = new Border
        {
            MinHeight = 68,
            Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["ControlCornerRadius"],
            Padding = new Thickness(16, 12, 16, 12),
            Child = grid,
        };
        // The card itself is not a tab stop, so the controls it holds keep their
        // own focus and arrow-key behavior.
        IsTabStop = false;
        // The wrap decision follows the card's own width, so it is recalculated on every resize.
        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
        IsEnabledChanged += (_, _) => UpdateEnabled();
        // Width 0 means not yet measured, and Arrange treats it as wide unless ContentBelow is
        // set, so an unmeasured card starts with the control trailing.
        Arrange(0);
    }

    public string Header
    {
        get => header.Text;
        set
        {
            header.Text = value;
            // The card's automation name follows the header, so assistive tools announce the row
            // by its label.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, value);
        }
    }

    public string Description
    {
        get => description.Text;
        set
        {
            description.Text = value;
            // The text is read without a null check, so null throws here; an empty string
            // collapses the line so no blank space stays under the header.
            description.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(this, value);
        }
    }

    /// A theme icon shown before the header text.
    public string Glyph
    {
        get => icon.Glyph;
        set { icon.Glyph = value; icon.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed; }
    }

    public UIElement? Control
    {
        get => control.Content as UIElement;
        set
        {
            control.Content = value;
            // Only a control with no automation name of its own takes the header text. Setting
            // Header later does not update it, so Header should be set before Control.
            if (value is FrameworkElement fe
                && Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(fe).Length == 0)
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(fe, header.Text);
            // Placement is recomputed right away, because the visibility of the presenter depends
            // on whether it has content.
            Arrange(ActualWidth);
        }
    }

    /// Always place the control under the header text, instead of deciding by
    /// card width: for cards that carry a control too wide to share a narrow row
    /// with its text.
    public bool ContentBelow { get; set; }

    private void Arrange(double width)
    {
        // A width of 0 or less never wraps on its own, so only ContentBelow can wrap a card that
        // has not been laid out.
        bool wrap = ContentBelow || (width > 0 && width < WrapWidth);
        below = wrap;
        Grid.SetRow(control, wrap ? 1 : 0);
        Grid.SetColumn(control, wrap ? 1 : 2);
        // In the wrapped layout the control spans the text and trailing columns but not the icon
        // column, so it lines up under the text.
        Grid.SetColumnSpan(control, wrap ? 2 : 1);
        grid.RowSpacing = wrap ? 12 : 0;
        control.Margin = new Thickness(wrap ? 0 : 16, 0, 0, 0);
        control.Visibility = control.Content is null ? Visibility.Collapsed : Visibility.Visible;
        control.HorizontalAlignment = wrap
            ? (ContentBelow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left)
            : HorizontalAlignment.Right;
    }

    internal bool ControlBelow => below;

    private void UpdateEnabled()
    {
        string fill = IsEnabled ? "TextFillColorPrimaryBrush" : "TextFillColorDisabledBrush";
        header.Foreground = (Brush)Application.Current.Resources[fill];
        // When enabled, the description goes back to the secondary brush set in the constructor,
        // not the primary one.
        description.Foreground = (Brush)Application.Current.Resources[
            IsEnabled ? "TextFillColorSecondaryBrush" : "TextFillColorDisabledBrush"];
    }
}
