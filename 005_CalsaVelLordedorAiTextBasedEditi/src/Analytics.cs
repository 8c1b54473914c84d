/*
 * Usage events of the text-based editing module. The maker's analytics service is not part of
 * this product, so each event is written to the module's log instead.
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
