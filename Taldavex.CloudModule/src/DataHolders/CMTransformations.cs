namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// Placement applied to a point cloud in the group file.
    /// </summary>
    public struct CMTransformations
    {
        /// <summary>
        /// Translation in meters.
        /// </summary>
        public CMPoint3D Translation
        {
            get;
            set;
        }

        /// <summary>
        /// Rotations along axis, angles are in radians.
        /// </summary> 
        public CMPoint3D Rotation
        {
            get;
            set;
        }

        /// <summary>
        /// Scales along the three axises, factor less than 0.0 are ignored.
        /// </summary>
        public double ScaleFactor
        {
            get;
            set;
        }
    }
}
