using System;
using System.Collections.Generic;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Utilities;
using log4net;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;
using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;
namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// This class is used to process the point cloud asynchronously.
    /// </summary>
    public class DataPointEventArgs : EventArgs
    {
        /// <summary>
        /// This field denotes the point cloud data of type CMPointData(it refers to the Point’s Position, Color and Category).
        /// </summary>
        public List<CMPointData> data;
        /// <summary>
        /// This field is used to tell whether the processing the point cloud data is completed or not.
        /// </summary>
        public bool isLast;
    }
}
