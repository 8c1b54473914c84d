/*
 * The module's strings for XAML bindings: Localize.Self["Storyblocks.Downloads"] reads the host's
 * string UnifiedExplorer.Storyblocks.Downloads.
 */
namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class Localize
    {
        public static Localize Self { get; } = new Localize();

        public string this[string key] => Lordedor.LRZ("UnifiedExplorer." + key);
    }
}
