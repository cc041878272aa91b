/*
 * Maps named text roles to theme brush resource keys, and adds a chainable extension that binds
 * any element's foreground to one of those keys.
 */
using System.Windows;
using System.Windows.Documents;

namespace Obrenix.Gui;

/// <summary>Theme-aware color helpers.</summary>
static class Theme
{
    public const string Primary = "TextFillColorPrimaryBrush"; // value cells
    public const string Normal = "TextFillColorSecondaryBrush";
    public const string Faint = "TextFillColorSecondaryBrush";
    public const string Good = "SystemFillColorSuccessBrush";
    public const string Warn = "SystemFillColorCautionBrush";
    public const string Bad = "SystemFillColorCriticalBrush";

    public static T Fg<T>(this T element, string key) where T : FrameworkElement
    {
        // A resource reference is looked up dynamically, so the brush changes when the theme's
        // resources are swapped; the attached TextElement foreground also passes down to child
        // text.
        element.SetResourceReference(TextElement.ForegroundProperty, key);
        return element;
    }
}
