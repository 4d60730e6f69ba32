/*
 * Traces ridge lines through a 2D point cloud, using SideOffset as X and Height as Y, and returns
 * them as polylines of CMPointOH. Each public Find method lays a padded grid of Field cells over
 * the cloud's bounding box and gives every cell an elevation that sums inverse-distance
 * contributions from the points. It then records each cell's steepest neighbour and whether the
 * cell is a local crest along some axis. FindCurve sums every point into every cell, while the
 * rectangular and circular variants add a precomputed table only around each point and then drop
 * weak ridge cells. The ridge cells are walked into pixel segments, chained by nearest endpoints,
 * split where gaps exceed the maximum distance and passed to Quality.Improve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taldavex.CloudModule.DataHolders;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.CurveFittingAlgorithms
{
    /// <summary>
    /// Grid state lives in fields shared by all three Find methods, so each call replaces what the
    /// previous call left behind.
    /// </summary>
    public class FieldCurve
    {
        /// <summary>
        /// Cell edge length in the units of SideOffset and Height; it sets the grid spacing and the
        /// distance that one cell step stands for in the contribution tables.
        /// </summary>
        private readonly double _delta;
        /// <summary>
        /// Largest gap, in point units, allowed between the end of one sorted segment and the start
        /// of the next before a new polyline begins; it is compared against cell-centre
        /// coordinates, not cell indices.
        /// </summary>
        private readonly double _maxDistance;
        /// <summary>
        /// Softening term s in each contribution 1/sqrt(d² + s²); for a nonzero s, a point lying
        /// exactly on a cell centre adds 1/|s| instead of an infinite value, so s = 2 gives 0.5.
        /// </summary>
        private readonly double _fieldStrength;
        /// <summary>
        /// Fraction of the highest major-ridge elevation below which RemoveGhostLines clears a
        /// major ridge cell. It stays 0 with the three-argument constructor, and because elevations
        /// are sums of non-negative terms, nothing is cleared then.
        /// </summary>
        private readonly double _lowerBoundFraction;
        /// <summary>
        /// Neighbourhood half-width in cells for the rectangular and circular tables; a value of 0
        /// gives a 1 by 1 table, so each point then raises only its own cell.
        /// </summary>
        private readonly int _offset;
        /// <summary>
        /// Number of cells along X (SideOffset); the first array index runs over these.
        /// </summary>
        private int _gridRows;
        /// <summary>
        /// Number of cells along Y (Height); the second array index runs over these.
        /// </summary>
        private int _gridCols;
        /// <summary>
        /// Cells hold their centre coordinates, accumulated elevation, steepest-neighbour direction
        /// and magnitude, ridge flags and the Traversed flag used while building segments. Members
        /// are assigned straight through the array index, so Field is a value type, and a fresh
        /// grid starts with zero elevation and all flags false.
        /// </summary>
        private Field[,] _grid;

        /// <summary>
        /// Leaves _offset and _lowerBoundFraction at 0, which suits FindCurve because it reads
        /// neither.
        /// </summary>
        public FieldCurve(double delta, double maxDistance, double fieldStrength)
        {
            _delta = delta;
            _maxDistance = maxDistance;
            _fieldStrength = fieldStrength;
        }

        /// <summary>
        /// Adds the neighbourhood half-width and the ghost-line fraction that FindCurveRectangular
        /// and FindCurveCircular read.
        /// </summary>
        public FieldCurve(double delta, double maxDistance, double fieldStrength, int offset, double lowerBoundFraction)
            : this(delta, maxDistance, fieldStrength)
        {
            _offset = offset;
            _lowerBoundFraction = lowerBoundFraction;
        }

        /// <summary>
        /// Finds field curve lines for the given point cloud
        /// </summary>
        /// <param name="points">input point cloud</param>
        /// <returns></returns>
        public List<List<CMPointOH>> FindCurve(List<CMPointOH> points)
        {
            // Exact field version: every cell sums contributions from all points, so cost grows
            // with rows × columns × points, and no ghost-line filtering follows.
            if (points == null || points.Count == 0)
            {
                return new List<List<CMPointOH>>(0);
            }

            // One point, or points sharing a coordinate, give a zero extent on that axis, which
            // still yields three cells there.
            var xMin = points.First().SideOffset;
            var xMax = points.First().SideOffset;
            var yMin = points.First().Height;
            var yMax = points.First().Height;

            foreach (CMPointOH p in points)
            {
                if (p.SideOffset < xMin)
                {
                    xMin = p.SideOffset;
                }
                if (p.SideOffset > xMax)
                {
                    xMax = p.SideOffset;
                }
                if (p.Height < yMin)
                {
                    yMin = p.Height;
                }
                if (p.Height > yMax)
                {
                    yMax = p.Height;
                }
            }

            double extentX = xMax - xMin;
            double extentY = yMax - yMin;

            // floor(extent / delta) + 1 cells cover the box, and one padding cell is added on each
            // side. For example, extentX 1.0 and delta 0.25 give 4 + 1 + 2 = 7 rows; a zero extent
            // gives 3, which GetGrid handles as a special case.
            _gridRows = (int)(extentX / _delta) + 1;
            _gridCols = (int)(extentY / _delta) + 1;

            _gridRows += 2;
            _gridCols += 2;

            // The grid must exist before elevations are written, and every elevation must be
            // filled before the ridge loop, because each cell reads its neighbours' values.
            _grid = GetGrid(xMin, yMin);

            SetElevationValues(points);

            // Gradient and ridge tests run in one pass. This works because the ridge tests read
            // only elevations, which are already final, plus the current cell's gradient
            // direction, which is set just before.
            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    SetGradientDirection(i, j);
                    SetMajorOrMinorRidgePoint(i, j);
                }
            }

            return GetPolylineFromMajorRidgePoints();
        }

        /// <summary>
        /// Creates the field curve considering only the region around given points
        /// </summary>
        /// <param name="points">cloud points</param>
        /// <returns></returns>
        public List<List<CMPointOH>> FindCurveRectangular(List<CMPointOH> points)
        {
            if (points.Count == 0)
            {
                return new List<List<CMPointOH>>(0);
            }

            double xMin;
            double yMin;
            // GetGridAndRange also sets _gridRows and _gridCols, and it hands back the box minimum
            // that the elevation step needs to map points to cell indices.
            _grid = GetGridAndRange(points, out xMin, out yMin);
            SetElevationValuesForRectangularCurve(points, _offset, xMin, yMin); 

            // Highest elevation among major ridge cells, found in the same pass that flags them.
            // If no cell becomes major, it stays double.MinValue and RemoveGhostLines has nothing
            // to clear.
            var maxElevation = double.MinValue;

            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    SetGradientDirection(i, j);
                    SetMajorOrMinorRidgePoint(i, j);
                    if (_grid[i, j].IsMajorRidgePoint && _grid[i, j].Elevation > maxElevation)
                    {
                        maxElevation = _grid[i, j].Elevation;
                    }
                }
            }

            // Runs only after the whole grid is flagged, because the threshold depends on the
            // global maximum.
            RemoveGhostLines(maxElevation);

            return GetPolylineFromMajorRidgePoints();
        }

        /// <summary>
        /// Same pipeline as FindCurveRectangular, but with a round table, so a point raises only
        /// cells within offset × delta of its own cell.
        /// </summary>
        public List<List<CMPointOH>> FindCurveCircular(List<CMPointOH> points)
        {
            if (points == null || points.Count == 0)
            {
                return new List<List<CMPointOH>>(0);
            }

            double xMin;
            double yMin;
            _grid = GetGridAndRange(points, out xMin, out yMin);

            // The offset passed here is clamped inside the callee without changing _offset.
            SetElevationValuesForCircularCurve(points, _offset, xMin, yMin);

            var maxElevation = double.MinValue;

            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    SetGradientDirection(i, j);
                    SetMajorOrMinorRidgePoint(i, j);
                    if (_grid[i, j].IsMajorRidgePoint && _grid[i, j].Elevation > maxElevation)
                    {
                        maxElevation = _grid[i, j].Elevation;
                    }
                }
            }

            RemoveGhostLines(maxElevation);
            return GetPolylineFromMajorRidgePoints();
        }

        /// <summary>
        /// Drops the grid reference. The row and column counts remain, and any later Find call
        /// builds a new grid before reading them.
        /// </summary>
        internal void Close()
        {
            if (_grid != null)
            {
                _grid = null; 
            }
        }

        /// <summary>
        /// For each cell, sums 1/sqrt(dx² + dy² + s²) over every point, with dx and dy measured
        /// from the cell centre. For example, one point 3 units from a cell with s = 4 adds
        /// 1/sqrt(9 + 16) = 0.2.
        /// </summary>
        private void SetElevationValues(List<CMPointOH> points)
        {
            long numPoints = points.Count;
            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    // Reset per cell, so the sum overwrites whatever the cell held instead of
                    // adding to it.
                    var elevation = 0.0;
                    for (int k = 0; k < numPoints; k++)
                    {
                        elevation = elevation +
                               (1.0 / Math.Sqrt(((_grid[i, j].X - points[k].SideOffset) *
                                                 (_grid[i, j].X - points[k].SideOffset))
                                                +
                                                ((_grid[i, j].Y - points[k].Height) *
                                                 (_grid[i, j].Y - points[k].Height))
                                                + (_fieldStrength * _fieldStrength)));
                    }
                    _grid[i, j].Elevation = elevation;
                }
            }
        }

        /// <summary>
        /// Adds a precomputed rectangular table around each point's cell instead of summing all
        /// points for every cell. The longer grid axis gets a half-width of offset, clamped to that
        /// axis length, and the shorter axis gets it scaled by the aspect ratio with integer
        /// division. For example, offset 10 with 40 rows and 12 columns gives offsetVert 10 and
        /// offsetHori 10 × 12 / 40 = 3, a 21 by 7 table.
        /// </summary>
        private void SetElevationValuesForRectangularCurve(List<CMPointOH> points, int offset, double xMin, double yMin)
        {            
            int offsetVert;
            int offsetHori;
            if (_gridRows >= _gridCols)
            {
                // offset for curve constructed along the side offset(X)
                if (offset > _gridRows)
                {
                    offset = _gridRows;
                }

                offsetVert = offset;
                offsetHori = (offset * _gridCols) / _gridRows;
            }
            else
            {
                // offset for curve contructed paralel to height(Y)
                if (offset > _gridCols)
                {
                    offset = _gridCols;
                }
                offsetVert = (offset * _gridRows) / _gridCols;
                offsetHori = offset;
            }

            // The table is built once per call and shared by every point, since each contribution
            // depends only on the cell offset from the point's cell.
            double[,] fixedContributions = GetFixedContributionsForRectangularCurve(offsetHori, offsetVert);
            int numPoints = points.Count;
            for (int i = 0; i < numPoints; i++)
            {
                //while calculating the index which cell the given point lies in, we should use +1 
                //everywhere since we are starting from 1 and not from 0.

                int vertInd = (int)((points[i].SideOffset - xMin) / _delta) + 1;
                int horInd = (int)((points[i].Height - yMin) / _delta) + 1;

                // Window of grid rows and columns this point touches, clamped to the grid; near an
                // edge, part of the table simply falls outside.
                int vertMin;
                if ((vertInd - offsetVert) < 0)
                {
                    vertMin = 0;
                }
                else
                {
                    vertMin = vertInd - offsetVert;
                }

                int vertMax;
                if ((vertInd + offsetVert) > _gridRows - 1)
                {
                    vertMax = _gridRows - 1;
                }
                else
                {
                    vertMax = vertInd + offsetVert;
                }

                int horMin;
                if ((horInd - offsetHori) < 0)
                {
                    horMin = 0;
                }
                else
                {
                    horMin = horInd - offsetHori;
                }

                int horMax;
                if ((horInd + offsetHori) > _gridCols - 1)
                {
                    horMax = _gridCols - 1;
                }
                else
                {
                    horMax = horInd + offsetHori;
                }

                // n1 and n2 map a grid cell back to the table: n1 is 0 at vertInd - offsetVert and
                // 2 × offsetVert at vertInd + offsetVert. Clamping the window only skips table
                // entries and never indexes past the table; for example, vertInd 1 with offsetVert
                // 3 gives vertMin 0, and n1 starts at 2.
                for (int j = vertMin; j <= vertMax; j++)
                {
                    var n1 = j - (vertInd - offsetVert);
                    for (int k = horMin; k <= horMax; k++)
                    {
                        var n2 = k - (horInd - offsetHori);                        
                        // Contributions accumulate, so the windows of nearby points add up, and
                        // cells outside every window keep elevation zero.
                        _grid[j, k].Elevation = _grid[j, k].Elevation + fixedContributions[n1, n2];
                    }
                }
            }
        }

        /// <summary>
        /// Each entry is 1/sqrt((di·delta)² + (dj·delta)² + s²) for row and column offsets di and
        /// dj from the centre. For example, with delta 1 and s 1, an entry one cell away diagonally
        /// is 1/sqrt(3) ≈ 0.577.
        /// </summary>
        private double[,] GetFixedContributionsForRectangularCurve(int offsetHori, int offsetVert)
        {
            // The table is (2 * offsetVert + 1) by (2 * offsetHori + 1), centred on the point's
            // cell. For example, offsets 1 and 2 give a 3 by 5 table with the centre at [1, 2].
            var fixedContributions = new double[(2 * offsetVert) + 1, (2 * offsetHori) + 1];
            for (int i = 0; i <= 2 * offsetVert; i++)
            {
                for (int j = 0; j <= 2 * offsetHori; j++)
                {
                    fixedContributions[i, j] = (1.0 / Math.Sqrt(((i - offsetVert) * (i - offsetVert) * (_delta * _delta))
                                                               + ((j - offsetHori) * (j - offsetHori) * (_delta * _delta))
                                                           + (_fieldStrength * _fieldStrength)));
                }
            }
            return fixedContributions;
        }

        /// <summary>
        /// Unlike the rectangular case, one offset serves both axes, clamped to the longer grid
        /// dimension.
        /// </summary>
        private void SetElevationValuesForCircularCurve(List<CMPointOH> points, int offset, double xMin, double yMin)
        {
            if (_gridRows >= _gridCols)
            {
                // offset for curve constructed along the side offset(X)
                if (offset > _gridRows)
                {
                    offset = _gridRows;
                }
            }
            else
            {
                // offset for curve contructed paralel to height(Y)
                if (offset > _gridCols)
                {
                    offset = _gridCols;
                }
            }

            // The square table is filled with zeros outside the circle, so the loops below can add
            // it unchanged.
            double[,] fixedContributions = GetFixedContributionsForCircularCurve(offset);
            long numPoints = points.Count;
            for (int i = 0; i < numPoints; i++)
            {
                //while calculating the index which cell the given point lies in, we should use +1 
                //everywhere since we are starting from 1 and not from 0.

                int vertInd = (int)((points[i].SideOffset - xMin) / _delta) + 1;
                int horInd = (int)((points[i].Height - yMin) / _delta) + 1;

                int vertMin;
                if ((vertInd - offset) < 0)
                {
                    vertMin = 0;
                }
                else
                {
                    vertMin = vertInd - offset;
                }

                int vertMax;
                if ((vertInd + offset) > _gridRows - 1)
                {
                    vertMax = _gridRows - 1;
                }
                else
                {
                    vertMax = vertInd + offset;
                }

                int horMin;
                if ((horInd - offset) < 0)
                {
                    horMin = 0;
                }
                else
                {
                    horMin = horInd - offset;
                }

                int horMax;
                if ((horInd + offset) > _gridCols - 1)
                {
                    horMax = _gridCols - 1;
                }
                else
                {
                    horMax = horInd + offset;
                }

                // Same index mapping as in the rectangular case, with the same offset on both
                // axes; zero entries outside the circle leave their cells unchanged.
                for (int j = vertMin; j <= vertMax; j++)
                {
                    var n1 = j - (vertInd - offset);
                    for (int k = horMin; k <= horMax; k++)
                    {
                        var n2 = k - (horInd - offset);
                        _grid[j, k].Elevation = _grid[j, k].Elevation + fixedContributions[n1, n2];
                    }
                }
            }
        }

        /// <summary>
        /// Builds a square table of side 2 × offset + 1 and zeroes entries farther than offset ×
        /// delta from the centre, giving a round footprint. For example, offset 2 and delta 0.5
        /// give range 1.0: corner [0,0] lies sqrt(8) × 0.5 ≈ 1.41 away and gets 0, while [0,2] lies
        /// exactly 1.0 away and keeps 1/sqrt(1 + s²).
        /// </summary>
        private double[,] GetFixedContributionsForCircularCurve(int offset)
        {
            int dim = 2 * offset;
            double[,] fixedContributions = new double[dim + 1, dim + 1];
            double range = offset * _delta;

            for (int i = 0; i <= dim; i++)
            {
                for (int j = 0; j <= dim; j++)
                {
                    // Distance in point units from the table centre, taken from the cell offsets
                    // scaled by delta.
                    double distance = Math.Sqrt(((i - offset) * (i - offset)) + ((j - offset) * (j - offset))) * _delta;
                    if (distance <= range)
                    {
                        fixedContributions[i, j] = (1.0 / Math.Sqrt((distance * distance) + (_fieldStrength * _fieldStrength)));
                    }
                    else
                    {
                        fixedContributions[i, j] = 0.0;
                    }
                }
            }
            return fixedContributions;
        }

        /// <summary>
        /// Clears the major flag on cells below _lowerBoundFraction × maxElevation; with fraction
        /// 0.3 and maximum 10, majors under 3 are cleared. Minor flags stay, but only major cells
        /// feed the polylines.
        /// </summary>
        private void RemoveGhostLines(double maxElevation)
        {
            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    if (_grid[i, j].IsMajorRidgePoint && _grid[i, j].Elevation < _lowerBoundFraction * maxElevation)
                    {
                        _grid[i, j].IsMajorRidgePoint = false;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the largest absolute elevation difference between the cell and its up to eight
        /// neighbours and records that direction and magnitude. Row steps (first index, along X)
        /// are called left and right, and column steps run along Y. The grid is always at least 3
        /// by 3, so even a corner cell has neighbours and gradValues is never empty at Max.
        /// </summary>
        private void SetGradientDirection(int ii, int jj)
        {
            double leftGrad = 0.0, rightGrad = 0.0, topGrad = 0.0, botGrad = 0.0, topLeftGrad = 0.0, botRightGrad = 0.0;
            double botLeftGrad = 0.0, topRightGrad = 0.0;
            var gradValues = new List<double>();

            // Border cells: each comparison is guarded so indices stay inside the grid, and
            // missing neighbours keep their 0.0 starting value.
            if (ii == 0 || ii == _gridRows - 1 || jj == 0 || jj == _gridCols - 1)
            {
                if (ii != 0)
                {
                    leftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj].Elevation);
                    gradValues.Add(leftGrad);
                }
                if (ii != _gridRows - 1)
                {
                    rightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj].Elevation);
                    gradValues.Add(rightGrad);
                }
                if (jj != _gridCols - 1)
                {
                    topGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii, jj + 1].Elevation);
                    gradValues.Add(topGrad);
                }
                if (jj != 0)
                {
                    botGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii, jj - 1].Elevation);
                    gradValues.Add(botGrad);
                }
                if (ii != 0 && jj != 0)
                {
                    topLeftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj - 1].Elevation);
                    gradValues.Add(topLeftGrad);
                }
                if (ii != _gridRows - 1 && jj != _gridCols - 1)
                {
                    botRightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj + 1].Elevation);
                    gradValues.Add(botRightGrad);
                }
                if (ii != 0 && jj != _gridCols - 1)
                {
                    botLeftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj + 1].Elevation);
                    gradValues.Add(botLeftGrad);
                }
                if (ii != _gridRows - 1 && jj != 0)
                {
                    topRightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj - 1].Elevation);
                    gradValues.Add(topRightGrad);
                }
            }
            else
            {
                leftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj].Elevation);
                gradValues.Add(leftGrad);
                rightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj].Elevation);
                gradValues.Add(rightGrad);
                topGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii, jj + 1].Elevation);
                gradValues.Add(topGrad);
                botGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii, jj - 1].Elevation);
                gradValues.Add(botGrad);
                topLeftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj - 1].Elevation);
                gradValues.Add(topLeftGrad);
                botRightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj + 1].Elevation);
                gradValues.Add(botRightGrad);
                botLeftGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii - 1, jj + 1].Elevation);
                gradValues.Add(botLeftGrad);
                topRightGrad = Math.Abs(_grid[ii, jj].Elevation - _grid[ii + 1, jj - 1].Elevation);
                gradValues.Add(topRightGrad);
            }

            // Ties resolve in the order of the checks below: left, right, bot, top, then the four
            // diagonals. Because absent border neighbours hold 0.0, a border cell whose
            // differences are all zero matches the first check and gets Left even without a left
            // neighbour.
            double maxGradMag = gradValues.Max();

            if (leftGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.Left;
                _grid[ii, jj].GradientMagnitude = leftGrad;
            }
            else if (rightGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.Right;
                _grid[ii, jj].GradientMagnitude = rightGrad;
            }
            else if (botGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.Top;
                _grid[ii, jj].GradientMagnitude = botGrad;
            }
            else if (topGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.Bottom;
                _grid[ii, jj].GradientMagnitude = topGrad;
            }
            else if (topLeftGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.TopLeft;
                _grid[ii, jj].GradientMagnitude = topLeftGrad;
            }
            else if (botRightGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.BottomRight;
                _grid[ii, jj].GradientMagnitude = botRightGrad;
            }
            else if (botLeftGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.BottomLeft;
                _grid[ii, jj].GradientMagnitude = botLeftGrad;
            }
            else if (topRightGrad == maxGradMag)
            {
                _grid[ii, jj].GradientDirection = Direction.TopRight;
                _grid[ii, jj].GradientMagnitude = topRightGrad;
            }
        }

        /// <summary>
        /// Three independent axis tests run here, and a cell can pass several. Flags are only ever
        /// set true, so a cell that is major on any axis stays major.
        /// </summary>
        private void SetMajorOrMinorRidgePoint(int ii, int jj)
        {
            SetMajorOrMinorRidgePointForHorizontalCells(ii, jj);
            SetMajorOrMinorRidgePointForVerticalCells(ii, jj);
            SetMajorOrMinorRidgePointsForDiagonalCells(ii, jj);
        }

        /// <summary>
        /// A cell is a minor ridge point along X when it is strictly higher than both row
        /// neighbours, and major only if its steepest neighbour lies on that same axis. For
        /// example, elevation 5 with ii - 1 at 3 and ii + 1 at 4, and no steeper drop elsewhere,
        /// gives Left with magnitude 2, so the cell is major. Border rows never pass, and equal
        /// neighbours fail the strict test, so flat plateaus yield no ridge cells.
        /// </summary>
        private void SetMajorOrMinorRidgePointForHorizontalCells(int ii, int jj)
        {
            if ((ii > 0 && ii < _gridRows - 1) && (_grid[ii - 1, jj].Elevation < _grid[ii, jj].Elevation) &&
                (_grid[ii + 1, jj].Elevation < _grid[ii, jj].Elevation))
            {
                _grid[ii, jj].IsMinorRidgePoint = true;
                if (_grid[ii, jj].GradientDirection == Direction.Left ||
                    _grid[ii, jj].GradientDirection == Direction.Right)
                {
                    _grid[ii, jj].IsMajorRidgePoint = true;
                }
            }
        }

        /// <summary>
        /// Same test along Y using columns jj ± 1, accepting the Top or Bottom label.
        /// </summary>
        private void SetMajorOrMinorRidgePointForVerticalCells(int ii, int jj)
        {
            if ((jj > 0 && jj < _gridCols - 1) && (_grid[ii, jj - 1].Elevation < _grid[ii, jj].Elevation) &&
                (_grid[ii, jj + 1].Elevation < _grid[ii, jj].Elevation))
            {
                _grid[ii, jj].IsMinorRidgePoint = true;
                if ((_grid[ii, jj].GradientDirection == Direction.Top ||
                     _grid[ii, jj].GradientDirection == Direction.Bottom))
                {
                    _grid[ii, jj].IsMajorRidgePoint = true;
                }
            }
        }

        /// <summary>
        /// Two diagonal tests, one per diagonal pair, each accepting only that diagonal's two
        /// labels; both require the cell to be away from every border.
        /// </summary>
        private void SetMajorOrMinorRidgePointsForDiagonalCells(int ii, int jj)
        {
            if ((ii > 0 && ii < _gridRows - 1) && (jj > 0 && jj < _gridCols - 1) &&
                (_grid[ii - 1, jj - 1].Elevation < _grid[ii, jj].Elevation) &&
                (_grid[ii + 1, jj + 1].Elevation < _grid[ii, jj].Elevation))
            {
                _grid[ii, jj].IsMinorRidgePoint = true;
                if ((_grid[ii, jj].GradientDirection == Direction.TopLeft ||
                     _grid[ii, jj].GradientDirection == Direction.BottomRight))
                {
                    _grid[ii, jj].IsMajorRidgePoint = true;
                }
            }

            if ((ii > 0 && ii < _gridRows - 1) && (jj > 0 && jj < _gridCols - 1) &&
                (_grid[ii - 1, jj + 1].Elevation < _grid[ii, jj].Elevation) &&
                (_grid[ii + 1, jj - 1].Elevation < _grid[ii, jj].Elevation))
            {
                _grid[ii, jj].IsMinorRidgePoint = true;
                if ((_grid[ii, jj].GradientDirection == Direction.BottomLeft ||
                     _grid[ii, jj].GradientDirection == Direction.TopRight))
                {
                    _grid[ii, jj].IsMajorRidgePoint = true;
                }
            }
        }

        /// <summary>
        /// Counts major cells at ii ± 1, including traversed ones; used to classify pixels by
        /// connectivity.
        /// </summary>
        private int GetNoOfHorizontalNeighbours(int ii, int jj)
        {
            int noOfHorNeigh = 0;
            if ((ii < _gridRows - 1) && _grid[ii + 1, jj].IsMajorRidgePoint)
            {
                noOfHorNeigh++;
            }
            if ((ii > 0) && _grid[ii - 1, jj].IsMajorRidgePoint)
            {
                noOfHorNeigh++;
            }
            return noOfHorNeigh;
        }

        private int GetNoOfVerticalNeighbours(int ii, int jj)
        {
            int noOfVertNeigh = 0;
            if ((jj > 0) && _grid[ii, jj - 1].IsMajorRidgePoint)
            {
                noOfVertNeigh++;
            }
            if ((jj < _gridCols - 1) && _grid[ii, jj + 1].IsMajorRidgePoint)
            {
                noOfVertNeigh++;
            }
            return noOfVertNeigh;
        }

        /// <summary>
        /// Counts major cells on the four diagonals, with each corner guarded against the border.
        /// </summary>
        private int GetNoOfDiagonalNeighbours(int ii, int jj)
        {
            int noOfDiagonalNeigh = 0;
            if (ii < _gridRows - 1 && jj > 0 && _grid[ii + 1, jj - 1].IsMajorRidgePoint)
            {
                noOfDiagonalNeigh++;
            }
            if (ii > 0 && jj > 0 && _grid[ii - 1, jj - 1].IsMajorRidgePoint)
            {
                noOfDiagonalNeigh++;
            }
            if (ii > 0 && jj < _gridCols - 1 && _grid[ii - 1, jj + 1].IsMajorRidgePoint)
            {
                noOfDiagonalNeigh++;
            }
            if (ii < _gridRows - 1 && jj < _gridCols - 1 && _grid[ii + 1, jj + 1].IsMajorRidgePoint)
            {
                noOfDiagonalNeigh++;
            }
            return noOfDiagonalNeigh;
        }

        /// <summary>
        /// Total count of 8-connected major neighbours, from 0 to 8.
        /// </summary>
        private int GetNoOfTotalNeighbours(int ii, int jj)
        {
            int noOfTotalNeigh = 0;
            noOfTotalNeigh = noOfTotalNeigh + GetNoOfDiagonalNeighbours(ii, jj)
                             + GetNoOfVerticalNeighbours(ii, jj)
                             + GetNoOfHorizontalNeighbours(ii, jj);
            return noOfTotalNeigh;
        }

        /// <summary>
        /// Buckets major cells by neighbour count, in row-major order, into isolated cells, cells
        /// with one neighbour and cells with two. Cells with three or more neighbours go in no list
        /// and are reached only by walks from other starts. Callers index the result at 0, 1 and 2,
        /// so the order of the lists matters.
        /// </summary>
        private List<List<Pixel>> GetPixelsWithNeighbors()
        {
            var zeroNeighbors = new List<Pixel>();
            var oneNeighbor = new List<Pixel>();
            var twoNeighbors = new List<Pixel>();

            for (int i = 0; i < _gridRows; i++)
            {
                for (int j = 0; j < _gridCols; j++)
                {
                    if (_grid[i, j].IsMajorRidgePoint)
                    {
                        // zeroNeighbor and oneNeighbor pixels are end pixels
                        var noOfTotalNeighbors = GetNoOfTotalNeighbours(i, j);
                        if (noOfTotalNeighbors == 0)
                        {
                            zeroNeighbors.Add(new Pixel { Col = j, Row = i });
                        }
                        else if (noOfTotalNeighbors == 1)
                        {
                            oneNeighbor.Add(new Pixel { Col = j, Row = i });
                        }
                        else if (noOfTotalNeighbors == 2)
                        {
                            twoNeighbors.Add(new Pixel { Col = j, Row = i });
                        }
                    }
                }
            }

            return new List<List<Pixel>> { zeroNeighbors, oneNeighbor, twoNeighbors };
        }

        /// <summary>
        /// Collects unvisited major neighbours in a fixed order: the two along Y first, then the
        /// two along X, then the diagonals. CreateSegments depends on axial neighbours coming
        /// before diagonal ones.
        /// </summary>
        private List<Pixel> GetTotalNeighboringPixels(Pixel current)
        {
            List<Pixel> neighbors = new List<Pixel>();
            List<Pixel> verticalNeighbours = GetVerticalNeighboringPixels(current);
            if (verticalNeighbours.Count > 0)
            {
                neighbors.AddRange(verticalNeighbours);
            }

            List<Pixel> horizontalNeighbours = GetHorizontalNeighboringPixels(current);
            if (horizontalNeighbours.Count > 0)
            {
                neighbors.AddRange(horizontalNeighbours);
            }

            List<Pixel> diagonalNeighbours = GetDiagonalNeighboringPixels(current);
            if (diagonalNeighbours.Count > 0)
            {
                neighbors.AddRange(diagonalNeighbours);
            }

            return neighbors;
        }

        /// <summary>
        /// Unlike the counting helpers, this skips cells already marked Traversed, so a walk never
        /// steps back onto its own path.
        /// </summary>
        private List<Pixel> GetHorizontalNeighboringPixels(Pixel current)
        {
            var neighbors = new List<Pixel>(2);
            int ii = current.Row;
            int jj = current.Col;
            // left
            if (ii > 0 && _grid[ii - 1, jj].IsMajorRidgePoint && !_grid[ii - 1, jj].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj, Row = ii - 1 });
            }

            //right
            if (ii < _gridRows - 1 && _grid[ii + 1, jj].IsMajorRidgePoint && !_grid[ii + 1, jj].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj, Row = ii + 1 });
            }

            return neighbors;
        }

        private List<Pixel> GetVerticalNeighboringPixels(Pixel current)
        {
            var neighbors = new List<Pixel>(2);
            int ii = current.Row;
            int jj = current.Col;
            // top
            if (jj > 0 && _grid[ii, jj - 1].IsMajorRidgePoint && !_grid[ii, jj - 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj - 1, Row = ii });
            }

            // bottom
            if (jj < _gridCols - 1 && _grid[ii, jj + 1].IsMajorRidgePoint && !_grid[ii, jj + 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj + 1, Row = ii });
            }

            return neighbors;
        }

        /// <summary>
        /// Each diagonal is guarded on both indices, so corner cells only look inward.
        /// </summary>
        private List<Pixel> GetDiagonalNeighboringPixels(Pixel current)
        {
            var neighbors = new List<Pixel>(4);
            int ii = current.Row;
            int jj = current.Col;
            // left above
            if (ii > 0 && jj > 0 && _grid[ii - 1, jj - 1].IsMajorRidgePoint && !_grid[ii - 1, jj - 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj - 1, Row = ii - 1 });
            }

            // right above
            if (ii > 0 && jj < _gridCols - 1 && _grid[ii - 1, jj + 1].IsMajorRidgePoint && !_grid[ii - 1, jj + 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj + 1, Row = ii - 1 });
            }

            // left below
            if (ii < _gridRows - 1 && jj > 0 && _grid[ii + 1, jj - 1].IsMajorRidgePoint && !_grid[ii + 1, jj - 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj - 1, Row = ii + 1 });
            }

            // right below
            if (ii < _gridRows - 1 && jj < _gridCols - 1 && _grid[ii + 1, jj + 1].IsMajorRidgePoint && !_grid[ii + 1, jj + 1].Traversed)
            {
                neighbors.Add(new Pixel() { Col = jj + 1, Row = ii + 1 });
            }

            return neighbors;
        }

        /// <summary>
        /// Walks a chain from each start pixel not yet visited, marking cells Traversed and
        /// stopping when no unvisited major neighbour remains. Traversed flags persist between
        /// calls on the same grid, so a start pixel already reached as the far end of an earlier
        /// chain is skipped and each chain is produced once.
        /// </summary>
        private List<List<Pixel>> CreateSegments(List<Pixel> endPixels)
        {
            var segments = new List<List<Pixel>>();
            foreach (Pixel endPixel in endPixels)
            {
                //Control comes here when one of the points in the matrix has two 
                // neighbors. This would mean that there would be two segments connected to it 
                //We should make sure that we don't traverse again thro' that point because
                //that is already part of another segment
                if (!_grid[endPixel.Row, endPixel.Col].Traversed)
                {
                    var list = new List<Pixel>();
                    var current = endPixel;
                    list.Add(current);
                    _grid[current.Row, current.Col].Traversed = true;

                    var neighbors = GetTotalNeighboringPixels(current);

                    while (neighbors.Count > 0)
                    {
                        // Both branches below assign next, so the default value never enters the
                        // list.
                        Pixel next = default(Pixel);
                        // This would occur at the end pixels
                        if (neighbors.Count == 1)
                        {
                            next = neighbors.First();
                        }
                        else
                        {
                            // we need to traverse in the right order into this neighbor with only one neighbor;
                            // with three or more (a thick ridge or a junction) an axial one is taken first too
                            if (neighbors.First().Row == current.Row || neighbors.First().Col == current.Col)
                            {
                                next = neighbors.First();
                            }
                            else
                            {
                                // If the first neighbour is diagonal, none is axial, because axial
                                // ones are listed first, so the last diagonal is taken. The
                                // unchosen neighbours stay unvisited for later walks.
                                next = neighbors.Last();
                            }
                        }
                        list.Add(next);
                        _grid[next.Row, next.Col].Traversed = true;
                        current = next;
                        // Neighbours are re-read from the new position; every visited cell is
                        // marked, so the walk cannot loop and takes at most one step per major
                        // cell.
                        neighbors = GetTotalNeighboringPixels(current);
                    }

                    segments.Add(list);
                }

            }
            return segments;
        }

        /// <summary>
        /// Picks two-neighbour pixels that have exactly one axial and one diagonal neighbour; these
        /// serve as extra start points for CreateSegments. Pixels in the middle of a straight run,
        /// with two axial or two diagonal neighbours, are not picked. For example, (5,5) with
        /// majors at (5,6) and (4,4) qualifies.
        /// </summary>
        private List<Pixel> GetEndPixels(List<Pixel> twoNeighbors)
        {
            var possibleEndPixels = new List<Pixel>();
            foreach (Pixel twoNeighbor in twoNeighbors)
            {
                int noOfHorizontalNeighs = GetNoOfHorizontalNeighbours(twoNeighbor.Row, twoNeighbor.Col);
                int noOfVertNeighs = GetNoOfVerticalNeighbours(twoNeighbor.Row, twoNeighbor.Col);
                int noOfDiagonalNeighs = GetNoOfDiagonalNeighbours(twoNeighbor.Row, twoNeighbor.Col);
                if ((noOfHorizontalNeighs + noOfVertNeighs == 1) && noOfDiagonalNeighs == 1)
                {
                    possibleEndPixels.Add(twoNeighbor);
                }
            }
            return possibleEndPixels;
        }

        /// <summary>
        /// True when an already-chained segment has the same two endpoints in either orientation.
        /// Both orientations are checked because SortSegments reverses lists in place before
        /// chaining them.
        /// </summary>
        private static bool SkipSegments(List<List<Pixel>> sorted, Pixel start, Pixel end)
        {
            bool skip = false;
            foreach (var item in sorted)
            {
                Pixel start1 = item.First();
                Pixel end1 = item.Last();
                if (((start.Row == start1.Row && start.Col == start1.Col && end.Row == end1.Row &&
                      end.Col == end1.Col) || (start.Row == end1.Row && start.Col == end1.Col && end.Row == start1.Row && end.Col == start1.Col)))
                {
                    skip = true;
                    break;
                }
            }

            return skip;
        }

        /// <summary>
        /// Returns the first candidate with the smallest distance, because strict less-than keeps
        /// earlier entries on ties. Lower segment indices win, and within one segment the order
        /// chain start to segment start, chain start to segment end, chain end to segment start,
        /// chain end to segment end decides.
        /// </summary>
        private static Segment FindMinDistantSegment(List<Segment> values)
        {
            Segment segment = values.First();
            foreach (Segment item in values)
            {
                if (item.Distance < segment.Distance)
                {
                    segment = item;
                }
            }

            return segment;
        }

        /// <summary>
        /// Greedy chaining: each round attaches the unchained segment whose endpoint lies nearest
        /// either open end of the chain, reversing it when needed so its touching end meets the
        /// chain. Distances here are in cell indices, not point units. Each round adds one segment
        /// and rescans all segments.
        /// </summary>
        private List<List<Pixel>> SortSegments(List<List<Pixel>> segments)
        {
            var sorted = new List<List<Pixel>>();

            if (segments.Count == 0)
            {
                return sorted;
            }

            // Main assumption we make over here is that the first pixel comes from some segment reading from top left. 
            sorted.Add(segments.First());

            // The seed is segments[0], and GetPolylineFromMajorRidgePoints lists isolated pixels
            // first, so an isolated pixel seeds the chain whenever one exists.
            while (sorted.Count < segments.Count)
            {
                var values = new List<Segment>();
                for (int i = 0; i < segments.Count; i++)
                {
                    Pixel start = segments[i].First();
                    Pixel end = segments[i].Last();
                    if (!SkipSegments(sorted, start, end))
                    {
                        // The first pixel of the first chained segment and the last pixel of the
                        // last one are the chain's two open ends.
                        List<Pixel> first = sorted.First();
                        List<Pixel> last = sorted.Last();
                        Pixel sortStart = first.First();
                        Pixel sortEnd = last.Last();
                        //first from start
                        double distance = Math.Sqrt((sortStart.Row - start.Row) * (sortStart.Row - start.Row) +
                                                    (sortStart.Col - start.Col) * (sortStart.Col - start.Col));
                        var segmentValue = new Segment { Distance = distance, Index = i, ToEnd = false, FromEnd = false };
                        values.Add(segmentValue);
                        //second from start
                        distance = Math.Sqrt((sortStart.Row - end.Row) * (sortStart.Row - end.Row) +
                                             (sortStart.Col - end.Col) * (sortStart.Col - end.Col));
                        segmentValue = new Segment { Distance = distance, Index = i, ToEnd = true, FromEnd = false };
                        values.Add(segmentValue);
                        //first from end
                        distance = Math.Sqrt((sortEnd.Row - start.Row) * (sortEnd.Row - start.Row) +
                                             (sortEnd.Col - start.Col) * (sortEnd.Col - start.Col));
                        segmentValue = new Segment { Distance = distance, Index = i, ToEnd = false, FromEnd = true };
                        values.Add(segmentValue);
                        //second from end
                        distance = Math.Sqrt((sortEnd.Row - end.Row) * (sortEnd.Row - end.Row) +
                                             (sortEnd.Col - end.Col) * (sortEnd.Col - end.Col));
                        segmentValue = new Segment { Distance = distance, Index = i, ToEnd = true, FromEnd = true };
                        values.Add(segmentValue);
                    }
                }

                // FromEnd tells which chain end was nearest, and ToEnd tells whether the segment's
                // last pixel, rather than its first, was the one measured.
                Segment min = FindMinDistantSegment(values);
                List<Pixel> next = segments[min.Index];

                // Segment end nearest the chain start: it is prepended as is, so its last pixel
                // meets the chain's first. For example, with the chain starting at (10,10) and a
                // segment running (2,2) to (9,10), the end distance 1 wins and the segment goes in
                // front unchanged.
                if (!min.FromEnd && min.ToEnd)
                {
                    sorted.Insert(0, next);
                }
                else if (min.FromEnd && !min.ToEnd)
                {
                    sorted.Add(next);
                }
                else if (!min.FromEnd && !min.ToEnd)
                {
                    // Reverse changes the list held in segments as well, which is why SkipSegments
                    // matches both orientations.
                    next.Reverse();
                    sorted.Insert(0, next);
                }
                else if (min.FromEnd && min.ToEnd)
                {
                    next.Reverse();
                    sorted.Add(next);
                }
            }

            return sorted;
        }

        /// <summary>
        /// Euclidean distance between cell centres in point units. For example, with delta 0.5, two
        /// cells three rows apart in one column are 1.5 apart.
        /// </summary>
        private double GetDistanceBetweenPixels(Pixel start, Pixel end)
        {
            double xDistance = _grid[start.Row, start.Col].X - _grid[end.Row, end.Col].X;
            double yDistance = _grid[start.Row, start.Col].Y - _grid[end.Row, end.Col].Y;
            return Math.Sqrt((xDistance * xDistance) + (yDistance * yDistance));
        }

        /// <summary>
        /// Sets cell centres so that X grows with the row index and Y with the column index, both
        /// by _delta. Normally the first centre sits half a cell before the box minimum, so xMin 10
        /// and delta 0.5 give row X values 9.75, 10.25 and so on. A 3 by 3 grid starts a full cell
        /// early, which puts the middle cell exactly at (xMin, yMin); xMin 5 and delta 1 give rows
        /// at 4, 5 and 6.
        /// </summary>
        private Field[,] GetGrid(double xMin, double yMin)
        {
            double startXCoordinate;
            double startYcoordinate;
            if ((_gridRows == 3) && (_gridCols == 3))
            {
                startXCoordinate = xMin - _delta;
                startYcoordinate = yMin - _delta;
            }
            else
            {
                startXCoordinate = xMin - _delta / 2;
                startYcoordinate = yMin - _delta / 2;
            }
            double sXC = startXCoordinate;
            double sYC = startYcoordinate;
            var grid = new Field[_gridRows, _gridCols];
            for (int i = 0; i < _gridRows; i++)
            {
                // Y restarts for each row, while X carries over from row to row.
                sYC = startYcoordinate;
                for (int j = 0; j < _gridCols; j++)
                {
                    grid[i, j].X = sXC;
                    grid[i, j].Y = sYC;
                    sYC = sYC + _delta;
                }
                sXC = sXC + _delta;
            }
            return grid;
        }

        /// <summary>
        /// Same bounding box and sizing as FindCurve, but xMin and yMin are returned through out
        /// parameters because the table-based steps map each point to a cell index from them.
        /// _gridRows and _gridCols are set before GetGrid reads them.
        /// </summary>
        private Field[,] GetGridAndRange(List<CMPointOH> points, out double xMin, out double yMin)
        {
            xMin = points.First().SideOffset;
            var xMax = points.First().SideOffset;
            yMin = points.First().Height;
            var yMax = points.First().Height;

            foreach (CMPointOH p in points)
            {
                if (p.SideOffset < xMin)
                {
                    xMin = p.SideOffset;
                }
                if (p.SideOffset > xMax)
                {
                    xMax = p.SideOffset;
                }
                if (p.Height < yMin)
                {
                    yMin = p.Height;
                }
                if (p.Height > yMax)
                {
                    yMax = p.Height;
                }
            }

            double extentX = xMax - xMin;
            double extentY = yMax - yMin;

            _gridRows = (int)(extentX / _delta) + 1;
            _gridCols = (int)(extentY / _delta) + 1;

            _gridRows += 2;
            _gridCols += 2;

            return GetGrid(xMin, yMin);
        }

        /// <summary>
        /// Turns major ridge cells into polylines. Isolated cells become one-pixel segments, chains
        /// are walked first from one-neighbour pixels and then from the selected two-neighbour
        /// pixels, all segments are chained by SortSegments, and cell centres are copied out as
        /// points. Traversed flags set here stay on this grid until the next Find call builds a new
        /// one.
        /// </summary>
        private List<List<CMPointOH>> GetPolylineFromMajorRidgePoints()
        {
            var segments = new List<List<Pixel>>();
            var pixelsWithNeighbors = GetPixelsWithNeighbors();
            var zeroPixels = pixelsWithNeighbors[0];
            var onePixels = pixelsWithNeighbors[1];
            var twoPixels = pixelsWithNeighbors[2];

            // Isolated cells are never marked Traversed, but since they have no major neighbours,
            // no walk can reach them.
            foreach (var item in zeroPixels)
            {
                segments.Add(new List<Pixel> { item });
            }

            // One-neighbour starts are walked first, so the two-neighbour pass below finds their
            // cells already marked and skips them.
            var singleSegments = CreateSegments(onePixels);
            segments.AddRange(singleSegments);

            var fromTwoNeighbours = GetEndPixels(twoPixels);
            singleSegments = CreateSegments(fromTwoNeighbours);
            segments.AddRange(singleSegments);

            var curve = new List<List<CMPointOH>>();
            var singleCurve = new List<CMPointOH>();
            List<Pixel> previous = null;
            // A gap larger than _maxDistance between one segment's last cell and the next
            // segment's first cell closes the current polyline, while smaller gaps join both
            // segments into one. For example, with delta 0.5 and _maxDistance 1.0, ends three rows
            // apart are 1.5 apart, so a new polyline starts.
            foreach (var item in SortSegments(segments))
            {
                if (previous != null)
                {
                    var pEnd = previous.Last();
                    var iStart = item.First();
                    if (GetDistanceBetweenPixels(pEnd, iStart) > _maxDistance)
                    {
                        curve.Add(singleCurve);
                        singleCurve = new List<CMPointOH>();
                    }
                }

                foreach (var pixel in item)
                {
                    // Output points take the cell centre, not an input point, so coordinates are
                    // snapped to the grid, and only SideOffset and Height are set.
                    singleCurve.Add(new CMPointOH { SideOffset = _grid[pixel.Row, pixel.Col].X, Height = _grid[pixel.Row, pixel.Col].Y });
                }

                previous = item;
            }

            // The last polyline is added only when it holds points, so an empty ridge set yields
            // no polyline here.
            if (singleCurve.Count > 0)
            {
                curve.Add(singleCurve);
            }

            return Quality.Improve(curve);
        }
    }
}
