using System.Linq;
using Taldavex.CloudModule.DataHolders;
using log4net;
using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;
using Taldavex.CloudModule.Utilities;


namespace Taldavex.CloudModule.Utilities
{
    /// <summary>
    /// This class is used to preferable rendering time and rendering error.
    /// </summary>  
    public static class RenderingConstraints
    {
        /// <summary>
        /// One engine object is shared by all callers; every setter writes into it and the getter
        /// copies out of it.
        /// </summary>
        private static VisualizationConstraints _visualizationConstraints = new VisualizationConstraints();
        private static readonly ILog Slog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Gets the Visualization Constraints from VisualizationConstraints.
        /// </summary>
        public static CMVisualizationConstraints VisualizationConstraints
        {
            // Each read builds a new holder, so changing the returned object does not change the
            // constraints; call SetVisualizationConstraints to apply it.
            get
            {

                return new CMVisualizationConstraints
                {
                    MaxDisplayPointLimit = _visualizationConstraints.MaxDisplayPointCount,
                    MaxLoadPointLimit = _visualizationConstraints.MaxLoadPointCount,
                    RenderError = _visualizationConstraints.MaxRenderError
                };

            }
        }

        /// <summary>
        /// This method is used to set the MaxDisplayPointLimit, MaxLoadPointLimit.
        /// </summary>
        /// <param name="visualizationConstraints">MaxDisplayPointLimit, MaxLoadPointLimit,RenderError.</param>  
        public static void SetVisualizationConstraints(CMVisualizationConstraints visualizationConstraints)
        {
            // The display limit decides whether the call is applied at all; a load limit or render
            // error is never checked on its own.
            if (visualizationConstraints.MaxDisplayPointLimit > 0)
            {
                _visualizationConstraints.MaxDisplayPointCount = visualizationConstraints.MaxDisplayPointLimit;
                _visualizationConstraints.MaxLoadPointCount = visualizationConstraints.MaxLoadPointLimit;
                _visualizationConstraints.MaxRenderError = visualizationConstraints.RenderError;
            }
            else
            {
                Slog.Warn("The max display point limit must be positive and non-zero, Default display limit will be used.");
                // On a zero or negative display limit only that field falls back to the default;
                // the load limit and render error keep their previous values, and the passed
                // values are dropped.
                _visualizationConstraints.MaxDisplayPointCount = new VisualizationConstraints().MaxDisplayPointCount;
            }


        }

        /// <summary>
        /// This method is used to restore the visualization constraints to default values.
        /// </summary>
        public static void RestoreDefaults()
        {
            // Resets the shared object in place rather than replacing it.
            _visualizationConstraints.RestoreDefaults();
        }
    }
}
