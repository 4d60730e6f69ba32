namespace Taldavex.CloudModule.DataHolders
{
    /// <summary>
    /// A reference type, unlike the other parameter holders, so instances are shared when passed
    /// around. The parameterless constructor leaves FieldOfView at 0 and IsOrthographic false.
    /// </summary>
    public class CameraParameters
    {
        /// <summary>
        /// Gets or sets the FOV angle.
        /// </summary>
        public double FieldOfView
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the eye point.
        /// </summary>
        public CMPoint3D EyePoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the target point.
        /// </summary>
        public CMPoint3D TargetPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the up vector.
        /// </summary>
        public CMPoint3D UpVector
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is orthographic.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is orthographic; otherwise, <c>false</c>.
        /// </value>
        public bool IsOrthographic
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraParameters"/> class.
        /// </summary>
        public CameraParameters()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraParameters"/> class.
        /// </summary>
        /// <param name="eyePoint">The eye point.</param>
        /// <param name="targetPoint">The target point.</param>
        /// <param name="upVector">The up vector.</param>
        public CameraParameters(CMPoint3D eyePoint, CMPoint3D targetPoint, CMPoint3D upVector)
        {
            // FieldOfView is not set by this constructor and stays 0 unless assigned later.
            EyePoint = eyePoint;
            TargetPoint = targetPoint;
            UpVector = upVector;
            // Redundant with the bool default but makes perspective the stated starting mode.
            IsOrthographic = false; //default value
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraParameters"/> class.
        /// </summary>
        /// <param name="eyePoint">The eye point.</param>
        /// <param name="targetPoint">The target point.</param>
        /// <param name="upVector">The up vector.</param>
        /// <param name="fieldOfView">The field of view.</param>
        /// <param name="isOrtho">if set to <c>true</c> [is ortho].</param>
        public CameraParameters(CMPoint3D eyePoint,
            CMPoint3D targetPoint, 
            CMPoint3D upVector, 
            double fieldOfView, bool isOrtho) : this(eyePoint, targetPoint, upVector)
        {
            // The chained constructor runs first, so isOrtho here overrides its false.
            FieldOfView = fieldOfView;
            IsOrthographic = isOrtho;
        }
    }
}
