/*
 * Presents the welcome panel to UI Automation as a dialog window through a custom peer. Announce
 * raises an important notification through whatever peer the element has and does nothing when
 * there is none.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SpaceMap.Models;

namespace SpaceMap.Controls;

/// <summary>
/// The first-launch panel, with a dialog automation peer so Narrator reads it as one.
/// </summary>
public sealed partial class WelcomeSurface : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new WelcomeSurfacePeer(this);
    internal void Announce(string text)
        => FrameworkElementAutomationPeer.FromElement(this)
            ?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.ImportantMostRecent,
                text, "WelcomePage");
}

/// <summary>
/// Reports itself as both a control and a content element, so it appears in both automation views.
/// </summary>
internal sealed class WelcomeSurfacePeer(WelcomeSurface owner) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Window;
    protected override string GetClassNameCore() => "WelcomeDialog";
    protected override string GetNameCore() => Welcome.DialogName;
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
    protected override bool IsDialogCore() => true;
}
