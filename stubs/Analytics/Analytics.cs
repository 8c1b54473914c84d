/*
 * Stand-in for the maker's analytics service, compiled into the text-based editing module: its
 * usage events are written to the module's log instead.
 */
using log4net;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing
{
    public static class Analytics
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Analytics));

        /// <summary>
        /// Recorded once for every analysis that finished successfully.
        /// </summary>
        public static void TrackAnalyze()
        {
            _logger.Info("Analytics: TextbasedEditing.Analyze");
        }
    }
}
