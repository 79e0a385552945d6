/*
 * Lists the twelve actions that can be applied to a single page.
 */
using BetterPDF.Core;

namespace BetterPDF.App;

public enum PageAction
{
    RotateLeft,
    RotateRight,
    Duplicate,
    MoveToStart,
    MoveToEnd,
    Copy,
    Cut,
    Paste,
    Export,
    Favorite,
    Lock,
    Delete,
}
