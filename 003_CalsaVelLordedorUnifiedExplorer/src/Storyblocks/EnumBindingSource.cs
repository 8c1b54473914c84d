/*
 * Markup extension giving the values of an enum, for menus and lists to bind their items to.
 */
using System;
using System.Windows.Markup;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class EnumBindingSource : MarkupExtension
    {
        public EnumBindingSource(Type enumType)
        {
            EnumType = enumType;
        }

        public Type EnumType { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => Enum.GetValues(EnumType);
    }
}
