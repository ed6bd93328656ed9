// Stand-in for HintAssist of the NuGet package MaterialDesignThemes, which no registry here serves.
// Plain WPF has no style that draws the hint inside the field, so the hint is shown as its tooltip.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist),
        new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement element) element.ToolTip = e.NewValue; }));

    public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
}
