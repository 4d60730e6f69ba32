using LeicaGeosystems.ApiFramework.Servers;
using System.Configuration;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// This class provide initialize and terminate methods for PCE services
    /// </summary>
    static class PceServices
    {
        #region Public Methods

        /// <summary>
        /// Initialize the PCE servers 
        /// </summary>
        public static void Initialize(Configuration configuration)
        {
            // A null configuration is ignored without error, and repeat calls do nothing once
            // started, so the engine services start only once.
            if (configuration != null && !IsInitialized)
            {
                LeicaServices.Initialize(configuration);
                IsInitialized = true;
            }
        }
        /// <summary>
        /// Terminates the PCE servers
        /// </summary>
        public static void Terminate()
        {
            // Terminate only runs after a successful Initialize, so extra calls are harmless and
            // services can be started again later.
            if (IsInitialized)
            {
                LeicaServices.Terminate();
                IsInitialized = false;
            }
        }
        #endregion

        #region
        /// <summary>
        /// Tells if the servers are initialized or not
        /// </summary>
        private static bool IsInitialized { get; set; }
        #endregion
    }
}
