using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;

namespace DalroLia.App.Controls;

/// <summary>Hebung für Karten, Fenster und Flyout-Menüs (DESIGN.md: Elevation statt Outlines).</summary>
public static class CardChrome
{
    public static readonly DependencyProperty LiftProperty =
        DependencyProperty.RegisterAttached("Lift", typeof(bool), typeof(CardChrome),
            new PropertyMetadata(false, OnLiftChanged));

    /// <summary>Hebt das Element an (Inhaltspanel, Karten im Inhalt); per Binding an eine bool-Eigenschaft.</summary>
    public static bool GetLift(DependencyObject element) => (bool)element.GetValue(LiftProperty);
    public static void SetLift(DependencyObject element, bool value) => element.SetValue(LiftProperty, value);

    /// <summary>
    /// Hebt das Element beim Überfahren mit dem Zeiger stärker an und senkt es beim Verlassen wieder ab;
    /// „Animationen verringern" im System lässt das stärkere Anheben weg.
    /// </summary>
    public static readonly DependencyProperty HoverLiftProperty =
        DependencyProperty.RegisterAttached("HoverLift", typeof(bool), typeof(CardChrome),
            new PropertyMetadata(false, OnHoverChanged));

    public static bool GetHoverLift(DependencyObject element) => (bool)element.GetValue(HoverLiftProperty);
    public static void SetHoverLift(DependencyObject element, bool value) => element.SetValue(HoverLiftProperty, value);

    public static void Apply(UIElement element, bool hover = false)
    {
        // The entrance and reposition transitions are left out when the system has animations
        // turned off.
        if (AnimationsEnabled())
        {
            element.Transitions = new TransitionCollection
            {
                new EntranceThemeTransition(), new RepositionThemeTransition()
            };
        }

        element.Shadow = new ThemeShadow();
        // The ThemeShadow only shows with a Z offset; 8 is the resting height that PointerExited
        // also returns to.
        element.Translation = new Vector3(0, 0, 8);
        if (hover) { SetHoverLift(element, true); }
    }

    private static void OnLiftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true applies the lift; changing it back to false leaves shadow and
        // offset in place.
        if (d is UIElement element && e.NewValue is bool on && on)
        {
            Apply(element);
        }
    }

    private static void OnHoverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element || e.NewValue is not bool on || !on) { return; }

        // Ohne Schatten wäre das Anheben nicht zu sehen; ein vorhandener bleibt.
        element.Shadow ??= new ThemeShadow();
        // With animations off the element stays at the resting 8, so hovering causes no lift.
        element.PointerEntered += (_, _) => element.Translation =
            new Vector3(0, 0, AnimationsEnabled() ? 24 : 8);
        element.PointerExited += (_, _) => element.Translation = new Vector3(0, 0, 8);
    }

    private static bool AnimationsEnabled()
    {
        // Falls back to animations on if UISettings cannot be read.
        try { return new UISettings().AnimationsEnabled; } catch { return true; }
    }
}
