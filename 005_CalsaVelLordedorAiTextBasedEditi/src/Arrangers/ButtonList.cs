/*
 * A row of buttons in the script view's side panel that wraps onto further lines when the panel is
 * narrow.
 */
using System.Windows.Controls;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    public class ButtonList : WrapPanel
    {
    }
}
