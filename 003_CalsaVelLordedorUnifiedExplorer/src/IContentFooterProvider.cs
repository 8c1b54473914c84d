/*
 * Exposes the element that a view supplies as its content footer.
 */
using System.Windows;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    internal interface IContentFooterProvider
    {
        FrameworkElement ContentFooter { get; }
    }
}
