/*
 * Names the two panel colour themes, light and dark.
 */
namespace UsageDock.Core.Theming;

public enum PanelTheme
{
    Light,
    Dark
}
