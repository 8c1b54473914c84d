/*
 * Commands that leave the explorer for the web: OpenStoryblocksTag opens the Storyblocks page that
 * finds the stock item whose ID it is given, in the default browser.
 */
using System.Diagnostics;
using CalsaVel.Lordedor.LordedorControls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class ENavigationCommands
    {
        public const string StoryblocksItemPageUrl = "https://www.storyblocks.com/search?search-term={0}";

        public static ENavigationCommands Self { get; } = new ENavigationCommands();

        public GenericCommand OpenStoryblocksTag { get; } = new GenericCommand(param =>
        {
            if (param != null)
            {
                Process.Start(new ProcessStartInfo(string.Format(StoryblocksItemPageUrl, param)) { UseShellExecute = true });
            }
        });
    }
}
