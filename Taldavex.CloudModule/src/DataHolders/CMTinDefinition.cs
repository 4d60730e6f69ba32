/*
 * Groups a TIN's vertex list, its face list and its surface parameters into one value. Both lists
 * are held by reference, so struct copies share them, and a default value has both lists null.
 */
using System.Collections.Generic;

namespace Taldavex.CloudModule.DataHolders
{
    public struct CMTinDefinition
    {
        public CMTinDefinition(List<CMPoint3D> tinPoints, List<CMFace> tinSurface, CMTinSurfaceParameters tinSurfParameters)
        {
            _tinPoints = tinPoints;
            _tinSurface = tinSurface;
            _tinParameters = tinSurfParameters;
        }

        private List<CMPoint3D> _tinPoints;

        public List<CMPoint3D> TinPoints
        {
            get { return _tinPoints; }
            set { _tinPoints = value; }
        }

        private List<CMFace> _tinSurface;

        public List<CMFace> TinSurface
        {
            get { return _tinSurface; }
            set { _tinSurface = value; }
        }

        private CMTinSurfaceParameters _tinParameters;

        public CMTinSurfaceParameters TinSurfaceParameters
        {
            get { return _tinParameters; }
            set { _tinParameters = value; }
        }
    }
}
