/*
 * Declares the four visual styles a button can take in this UI library.
 */
namespace SelroNix.Ui;

/// <summary>Visual style of a button.</summary>
public enum FluentButtonKind
{
    Accent,
    Standard,
    Subtle,
    OnHeader,
}
