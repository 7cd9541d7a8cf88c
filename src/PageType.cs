namespace FTPRushMaui;

/// <summary>
/// The shell's tabs, in their order.
/// </summary>
public enum PageType
{
    Server,
    First,
    Second,
    Transfer,
    Misc
}
