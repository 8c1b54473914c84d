/*
 * A switchable predicate over items of type C: while inactive every item passes. FilterChanged
 * tells listeners that the result of Evaluate may have changed.
 */
using System;

namespace CalsaVel.Lordedor.RenderDialog.Filters
{
    public interface IFilter<C>
    {
        bool IsActive { get; set; }

        bool Evaluate(C c);

        event Action FilterChanged;
    }
}
