/*
 * Keeps one of two metric managers as the active one, swaps between them on request, and pushes
 * the Apdex threshold to both.
 */
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Metrics
{
    public class MetricsController
    {
        static IMetricManager activemetricManager = AlphaMetricManager.Instance;

        /// <summary>
        /// Flips the active manager and returns the one that was active before; for example, if
        /// Alpha is active, Beta becomes active and Alpha is returned.
        /// </summary>
        public static IMetricManager ChangeMetricManager()
        {
            IMetricManager currentMetricManager = activemetricManager;

            if (activemetricManager is AlphaMetricManager)
            {
                activemetricManager = BetaMetricsManager.Instance;
            }
            else
            {
                activemetricManager = AlphaMetricManager.Instance;
            }
            return currentMetricManager;
        }


        public static IMetricManager ActiveMetricManager
        {
            get
            {
                return activemetricManager;
            }
        }

        public static void SetApdexThreshold(float apdexT)
        {
            AlphaMetricManager.Instance.SetApdexThreshold(apdexT);
            // Both managers get the threshold, so whichever one becomes active after a swap uses
            // the same value.
            BetaMetricsManager.Instance.SetApdexThreshold(apdexT);
        }
    }
}
