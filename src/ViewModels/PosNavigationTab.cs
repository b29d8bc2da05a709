/*
 * POS navigation tabs with explicit values from 0 to 5.
 */
namespace MitaRix.DesktopPos.ViewModels;

public enum PosNavigationTab
{
    Sales = 0,
    Inquiry = 1,
    TopUp = 2,
    Reports = 3,
    Settings = 4,
    Update = 5
}
