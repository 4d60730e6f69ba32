/*
 * Describes one exclusion region as a list of offset-height boundary points, tagged with an
 * ExclusionMethod of Outside or Inside.
 */
using System.Collections.Generic;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMExclusionBounds
    {

        /// <summary>
        /// Outside is 0, so a default-constructed value has Method Outside and a null Bounds list.
        /// </summary>
        public enum ExclusionMethod { Outside = 0, Inside};
        public CMExclusionBounds(ExclusionMethod method, List<CMPointOH> boundaries)
        {
            _bounds = boundaries;
            _excMethod = method;
        }
        private ExclusionMethod _excMethod;

        public ExclusionMethod Method
        {
            get { return _excMethod; }
            set { _excMethod = value; }
        }
        private List<CMPointOH> _bounds;

        public List<CMPointOH> Bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }
    }
}
