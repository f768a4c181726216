/*
 * Shows a paged welcome card and drives it from buttons and keys. Open saves the element that
 * should get focus back, builds one title-and-body stack per page, resets to the first page and
 * focuses the primary button. GoNext, GoBack and the arrow keys move the shared page index, and
 * each move runs Update. Update shows only the current stack, syncs the step text, pips, demo art
 * and buttons, and may announce the page. Close stops the art, hides the card, tries to refocus
 * the saved element and raises Closed with a word saying how it closed. The page rules themselves
 * come from Welcome.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Controls;

/// <summary>
/// The welcome card. Pages of text plus an animated demo, over a dimmed
/// layer. Esc skips.
/// </summary>
public sealed partial class WelcomeDialog : UserControl
{
    /// <summary>
    /// Stacks are kept in page order, so index i here is page i in Update.
    /// </summary>
    private readonly List<StackPanel> texts = new();
    UIElement? restoreFocus;
    int page;

    public WelcomeDialog()
    {
        InitializeComponent();
        SkipButton.Click += (_, _) => Close("skip");
        BackButton.Click += (_, _) => GoBack();
        NextButton.Click += (_, _) => GoNext();
        Surface.PreviewKeyDown += OnPreviewKeyDown;
        // Example: a 600-wide window allows a card up to 552 wide; any window narrower than 368
        // still leaves the card 320.
        SizeChanged += (_, e) =>
        {
            // The card follows the window, down to a minimum size.
            Surface.MaxWidth = Math.Max(320, e.NewSize.Width - 48);
            Surface.MaxHeight = Math.Max(184, e.NewSize.Height - 48);
        };
    }

    public bool IsOpen => Visibility == Visibility.Visible;
    public int Page => page;

    /// <summary>Did Close hand focus back to the element it was opened from, or
    /// must the caller put it somewhere.</summary>
    public bool FocusRestored { get; private set; }
    public event Action<string>? Closed;

    internal void Open(WelcomeFacts facts, SmTheme mapTheme, UIElement? focusAfter)
    {
        restoreFocus = focusAfter;
        BuildText(Welcome.Pages(facts));
        ApplyTheme(mapTheme);
        page = 0;
        Visibility = Visibility.Visible;
        Update(announce: false);
        FocusFirst();
        Log.Info("welcome: opened");
    }

    public void Close(string how)
    {
        // Returning early keeps a second Close from raising Closed again.
        if (!IsOpen)
            return;
        Art.Stop();
        Visibility = Visibility.Collapsed;
        Log.Info($"welcome: closed ({how}) on page {page + 1}");
        // The saved element is cleared first so no later Close can reuse a stale one.
        var back = restoreFocus;
        restoreFocus = null;
        // True only for a Control still in a tree, visible, and accepting focus; a null or
        // non-Control target gives false.
        FocusRestored = back is Control c && c.XamlRoot != null &&
                        c.Visibility == Visibility.Visible && c.Focus(FocusState.Programmatic);
        Closed?.Invoke(how);
    }

    public void GoNext()
    {
        // On the last page the primary button finishes instead of advancing.
        if (Welcome.IsLast(page))
            Close("get started");
        else
        {
            page = Welcome.Next(page);
            Update(announce: true);
        }
    }

    public void GoBack()
    {
        if (!Welcome.BackEnabled(page))
            return;
        page = Welcome.Back(page);
        Update(announce: true);
    }

    internal void ApplyTheme(SmTheme mapTheme) => Art.ApplyTheme(mapTheme);

    private void BuildText(IReadOnlyList<WelcomePage> pages)
    {
        // Clearing both collections lets Open run again without duplicating pages.
        PageText.Children.Clear();
        texts.Clear();
        foreach (var p in pages)
        {
            var title = new TextBlock
            {
                Text = p.Title,
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
            var body = new TextBlock
            {
                Text = p.Body,
                Style = (Style)Application.Current.Resources["BodyTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            };
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(title);
            stack.Children.Add(body);
            texts.Add(stack);
            PageText.Children.Add(stack);
        }
    }

    private void Update(bool announce)
    {
        for (int i = 0; i < texts.Count; i++)
        {
            bool cur = i == page;
            // Every page stays in PageText. Hidden pages get zero opacity, no hit testing, and a
            // Raw accessibility view on the stack and each child, so pointer and screen reader
            // reach only the current page.
            texts[i].Opacity = cur ? 1 : 0;
            texts[i].IsHitTestVisible = cur;
            AutomationProperties.SetAccessibilityView(texts[i],
                cur ? AccessibilityView.Content : AccessibilityView.Raw);
            foreach (var child in texts[i].Children)
                AutomationProperties.SetAccessibilityView(child,
                    cur ? AccessibilityView.Content : AccessibilityView.Raw);
        }
        StepText.Text = Welcome.StepText(page);
        // A pip counts only if it is a Grid with at least two children; its first child shows just
        // on the current pip.
        for (int i = 0; i < Pips.Children.Count; i++)
            if (Pips.Children[i] is Grid dot && dot.Children.Count >= 2)
                dot.Children[0].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;

        Art.Show(page);

        var focused = Surface.XamlRoot != null ? FocusManager.GetFocusedElement(Surface.XamlRoot) : null;
        bool skipShown = Welcome.SkipVisible(page);
        bool backOn = Welcome.BackEnabled(page);
        NextButton.Content = Welcome.PrimaryLabel(page);
        AutomationProperties.SetName(NextButton, Welcome.PrimaryLabel(page));
        // Focus moves to Next before Back is disabled or Skip collapses, so keyboard focus is not
        // stranded on a control that stops working.
        if ((focused == BackButton && !backOn) || (focused == SkipButton && !skipShown))
            NextButton.Focus(FocusState.Keyboard);
        SkipButton.Visibility = skipShown ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = backOn;

        // The spoken line is the step text plus the page title, which is the stack's first child.
        // Open passes false, so the first page is not announced.
        if (announce && texts.Count > page && texts[page].Children[0] is TextBlock heading)
            Surface.Announce($"{Welcome.StepText(page)}. {heading.Text}");
        Log.Info($"welcome: page {page + 1}");
    }

    private void FocusFirst()
    {
        // The primary action leads; a person who came to learn starts there.
        if (NextButton.XamlRoot != null && NextButton.Focus(FocusState.Programmatic))
            return;
        // If the button is not yet in a tree or refuses focus, a one-shot Loaded handler and a
        // low-priority retry follow. The retry acts only while the card is open.
        NextButton.Loaded += FocusNextOnLoaded;
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (IsOpen)
                NextButton.Focus(FocusState.Programmatic);
        });
    }

    void FocusNextOnLoaded(object s, RoutedEventArgs e)
    {
        // Unsubscribing first makes the handler run once.
        NextButton.Loaded -= FocusNextOnLoaded;
        NextButton.Focus(FocusState.Programmatic);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            // The handler sits on Surface's preview event, so it sees these keys before the
            // focused child does.
            case Windows.System.VirtualKey.Escape:
                Close("esc");
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Left:
                GoBack();
                e.Handled = true;
                break;
            // Right on the last page is swallowed without closing, unlike the Next button; Left
            // and Right are always marked handled even when nothing changes.
            case Windows.System.VirtualKey.Right:
                if (!Welcome.IsLast(page))
                    GoNext();
                e.Handled = true;
                break;
        }
    }
}
