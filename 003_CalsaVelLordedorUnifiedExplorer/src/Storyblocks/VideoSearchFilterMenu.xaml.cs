using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{

}
