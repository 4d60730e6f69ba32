/*
 * Delegate type whose handlers receive the sender and a DataPointEventArgs.
 */
using System;
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.PointCloud
{
    public delegate void PointCloudDataEventHandler(Object sender, DataPointEventArgs e);
}
