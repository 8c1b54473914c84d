/*
 * Exposes the element that a view supplies as its content header.
 */
using System.Windows;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    internal interface IContentHeaderProvider
    {
        FrameworkElement ContentHeader { get; }
    }
}
