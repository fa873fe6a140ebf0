/*
 * A button that UI Automation sees as a radio button with a SelectionItem pattern, so assistive
 * tools can tell which annotation tool is selected. Code sets IsSelected, and a real change raises
 * an automation property event. Selecting through automation raises a normal Click, so it runs the
 * same handler as a mouse click. Deselecting through automation always throws.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;

namespace LandeNo.Screenshot.App;

public sealed class ToolButton : System.Windows.Controls.Button
{
    private bool selected;
    public bool IsSelected
    {
        get => selected;
        set
        {
            if (value == selected) return;
            var previous = selected;
            selected = value;
            // A peer exists only after an automation client has asked for one; otherwise no event
            // is raised.
            if (UIElementAutomationPeer.FromElement(this) is ToolPeer peer)
                peer.RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, previous, value);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ToolPeer(this);
    private sealed class ToolPeer(ToolButton owner) : ButtonAutomationPeer(owner), ISelectionItemProvider
    {
        public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.SelectionItem ? this : base.GetPattern(pattern);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
        public bool IsSelected => owner.IsSelected;
        public IRawElementProviderSimple? SelectionContainer => null;
        public void Select()
        {
            // Follows the automation rule of refusing to act on a disabled element.
            if (!owner.IsEnabled) throw new ElementNotEnabledException();
            // Automation calls can arrive off the UI thread, so the Click is raised through the
            // dispatcher.
            owner.Dispatcher.Invoke(() => owner.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
        }
        public void AddToSelection() => Select();
        public void RemoveFromSelection() => throw new InvalidOperationException("One annotation tool must remain selected.");
    }
}
