using System;
using System.Collections.Generic;
using Taldavex.CloudModule.DataHolders;
using System.Linq;

namespace Taldavex.CloudModule.XSectionGenAlgorithms.TriangulationAlgorithms
{
    /// <summary>
    /// Orders an unordered point set into a polyline by greedy walking from the lowest point. The
    /// input list is reordered and then cleared.
    /// </summary>
    public class Cluster3D
    {

        private double _radius;

        private double _originalRadius;

        private List<CMPoint3D> _inputPoints;

        private int _endIndexToProcess;

        private List<int> _neighboursIndexes;

        private List<CMPoint3D> _outputLine;

        /// <summary>
        /// takes a set of points from a triangulation and converts them into a closed cross line
        /// </summary>
        /// <param name="points">xsection points in a collection</param>
        /// <param name="radius">The distance between a node and its neighbours. 
        /// If there is/are neighbour(s) in the given radius then the node with the highest score will be chosen to find the next neighbour</param>
        /// <returns></returns>
        public List<CMPoint3D> ComputePolyLine(List<CMPoint3D> points, double radius)
        {
            // Only zero is rejected here. A negative radius still passes, because neighbour search
            // compares against its square.
            if (0 == radius)
            {
                throw new ArgumentException("The radius value for a triangulation algorithm should be greater than zero");
            }
            _outputLine = new List<CMPoint3D>(0);
            if (points != null)
            {
                if (points.Count > 2)
                {
                    // The list is used in place. Slots from _endIndexToProcess+1 to the end hold
                    // points that are already consumed, and FindIndexesOfNeighbours scans only the
                    // slots up to _endIndexToProcess.
                    _radius = _originalRadius = radius;
                    _inputPoints = points;
                    _endIndexToProcess = _inputPoints.Count - 1;

                    int rootIndex = IndexOfPointWithMinElevation(_inputPoints);

                    CMPoint3D rootPoint = _inputPoints[rootIndex];
                    _outputLine.Add(rootPoint);

                    //EXCHANGE the minimum elevation point with the last point
                    CMPoint3D temp = _inputPoints[_endIndexToProcess];
                    _inputPoints[rootIndex] = temp;
                    // Swapping the root to the tail and shrinking the live range removes it from
                    // later searches.
                    _inputPoints[_endIndexToProcess--] = rootPoint;

                    int noNeighboursCount = 0;
                    CMPoint3D rootOfCurrentIteration = rootPoint;
                    // The loop ends only once every point has been consumed. The radius is
                    // enlarged on every second empty search, so isolated points are eventually
                    // reached.
                    while (_endIndexToProcess >= 0)
                    {
                        int indexOfMaxScoreNeib = IndexOfMaxScoreNeighbour(rootOfCurrentIteration);
                        if (-1 != indexOfMaxScoreNeib)
                        {
                            //Store the ROOT of current iteration
                            rootOfCurrentIteration = _inputPoints[indexOfMaxScoreNeib];
                            _outputLine.Add(rootOfCurrentIteration);

                            // All neighbours found in this step are consumed, not only the chosen
                            // one, so points bunched near the path are skipped. Walking the list
                            // from the highest index down keeps the swaps from moving an
                            // unprocessed listed index into the consumed tail.
                            for (int i = _neighboursIndexes.Count - 1; i >= 0; i--)
                            {
                                int indexInInputPoints = _neighboursIndexes[i];

                                CMPoint3D currentNeibPoint = _inputPoints[indexInInputPoints];
                                temp = _inputPoints[_endIndexToProcess];
                                _inputPoints[indexInInputPoints] = temp;
                                _inputPoints[_endIndexToProcess--] = currentNeibPoint;
                            }
                            noNeighboursCount = 0;
                            _radius = _originalRadius;
                        }
                        else
                        {
                            // Empty searches alternate between two actions. The first widens the
                            // radius by the original radius, and the second reverses the line so
                            // growth continues from the other end.
                            if ((noNeighboursCount % 2) == 0)
                            {
                                _radius += _originalRadius;
                            }
                            else
                            {
                                // After Reverse the old first point is the tail, so the walk
                                // continues from the opposite end of the line.
                                rootOfCurrentIteration = _outputLine[0];
                                _outputLine.Reverse();
                            }
                            noNeighboursCount++;
                        }
                    }
                    Close();
                }
                else
                {
                    // Lists of two or fewer points are returned as given, the same instance and
                    // unordered.
                    _outputLine = points;
                }
            }
            return _outputLine;
        }

        /// <summary>
        /// Computes the score for each node which is within the current radius
        /// then computes a total score for each node by adding the nodal scores and takes the max total score
        /// </summary>
        /// <param name="currentPoint"></param>
        /// <returns>Max score of the nodes</returns>
        private int IndexOfMaxScoreNeighbour(CMPoint3D currentPoint)
        {
            _neighboursIndexes = FindIndexesOfNeighbours(currentPoint);
            int maxScoreIndex = -1;
            int nodesCount = _neighboursIndexes.Count;
            if (nodesCount > 0)
            {
                if (1 == nodesCount)
                {
                    // _neighboursIndexes keeps this search's result. ComputePolyLine uses it
                    // afterwards to consume the neighbours.
                    maxScoreIndex = _neighboursIndexes.First();
                }
                else
                {
                    List<double> scoresOfNeighbours = new List<double>(nodesCount);
                    // The scores of the candidates are always computed at the original radius,
                    // even while the search radius is enlarged.
                    _radius = _originalRadius;
                    for (int i = 0; i < nodesCount; i++)
                    {
                        CMPoint3D currentNeighbour = _inputPoints[_neighboursIndexes[i]];
                        var neighboursOfCurrentNeighbour = FindIndexesOfNeighbours(currentNeighbour);
                        // The score is the sum of inverse distances to the candidate's own
                        // neighbours, so a candidate inside a dense cluster wins.
                        double score = GetScoreOfCurrentNode(currentNeighbour, neighboursOfCurrentNeighbour);
                        scoresOfNeighbours.Add(score);
                    }
                    maxScoreIndex = FindMaxScoreNodeIndex(currentPoint, _neighboursIndexes, scoresOfNeighbours);
                }
            }
            return maxScoreIndex;
        }

        /// <summary>
        /// Finds the maximum score
        /// </summary>
        /// <param name="currentNode">the node considering</param>
        /// <param name="neighboursIndexes">this/these node(s) are within the specified radius</param>
        /// <param name="scoresOfNeighbours">computed scores of the right neighbours</param>
        /// <returns>the nearest node if both have the same maximum score else largest of both</returns>
        private int FindMaxScoreNodeIndex(CMPoint3D currentNode, List<int> neighboursIndexes, List<double> scoresOfNeighbours)
        {
            int maxScoreNodeIndex = -1;
            int scoresCount = scoresOfNeighbours.Count;
            double maxScore = scoresOfNeighbours.Max();
            List<int> maxScoreIndexes = new List<int>();
            for (int index = 0; index < scoresCount; index++)
            {
                // Exact floating-point equality is used, so only exactly tied scores reach the
                // nearest-distance tiebreak.
                if (maxScore == scoresOfNeighbours[index])
                {
                    maxScoreIndexes.Add(neighboursIndexes[index]);
                }
            }
            int countMaxScore = maxScoreIndexes.Count;
            if (1 == countMaxScore)
            {
                maxScoreNodeIndex = maxScoreIndexes.First();
            }
            else
            {
                // The tiebreak compares only the first two tied candidates.
                maxScoreNodeIndex = FindNearestNeighbourIndex(currentNode, maxScoreIndexes);
            }
            return maxScoreNodeIndex;
        }

        /// <summary>
        /// checks the neighbouring nodes and computes the score of the current neighbouring node 
        /// </summary>
        /// <param name="neighboursOfCurrentNeighbour">neighbours found within the current radius</param>
        private double GetScoreOfCurrentNode(CMPoint3D currentNeighbour, List<int> neighboursOfCurrentNeighbour)
        {
            int neibCount = neighboursOfCurrentNeighbour.Count;
            double score = 0;
            for (int i = 0; i < neibCount; i++)
            {
                double dist = CMPoint3D.Distance(currentNeighbour, _inputPoints[neighboursOfCurrentNeighbour[i]]);
                // The node itself and points on it lie at distance zero and add no score.
                if (0 != dist)
                {
                    score += (1 / dist);
                }
            }
            return score;
        }

        //get indexes of the neighbours of current node within the current radius
        private List<int> FindIndexesOfNeighbours(CMPoint3D currentNode)
        {
            var squaredRadius = _radius * _radius;
            List<int> indexes = new List<int>();
            for (int index = 0; index <= _endIndexToProcess; index++)
            {
                double squaredDistance = CMPoint3D.SquaredDistance(currentNode, _inputPoints[index]);
                // Points at distance zero, such as the node itself, are included too, so points
                // on an end of the line are consumed as well; the scoring skips them.
                if (squaredDistance < squaredRadius)
                {
                    indexes.Add(index);
                }
            }
            return indexes;
        }

        //get the nearest neighbour
        private int FindNearestNeighbourIndex(CMPoint3D rootNode, List<int> sameScoreNeighboursIndexes)
        {
            var rootToNeibOne = CMPoint3D.Distance(rootNode, _inputPoints[sameScoreNeighboursIndexes[0]]);
            var rootToNeibTwo = CMPoint3D.Distance(rootNode, _inputPoints[sameScoreNeighboursIndexes[1]]);
            // On equal distances the second candidate is chosen.
            return rootToNeibOne < rootToNeibTwo ? sameScoreNeighboursIndexes[0] : sameScoreNeighboursIndexes[1];
        }

        /// <summary>
        /// Finds the first point with the minimum elevation
        /// </summary>
        /// <param name="points">inout points for computing the polyline</param>
        /// <returns>an index of input points with the minimum elevation than all the points in the collection</returns>
        private static int IndexOfPointWithMinElevation(List<CMPoint3D> points)
        {
            int rootIndex = -1;
            if (points != null && points.Count > 0)
            {
                rootIndex = 0;
                double minZ = points[0].Z;
                int pointsCount = points.Count;
                for (int i = 1; i < pointsCount; i++)
                {
                    // The strict comparison keeps the first index among equal minimum elevations.
                    if (minZ > points[i].Z)
                    {
                        minZ = points[i].Z;
                        rootIndex = i;
                    }
                }
            }
            return rootIndex;
        }

        /// <summary>
        /// Close all the resources
        /// </summary>
        private void Close()
        {
            if (_inputPoints != null)
            {
                _inputPoints.Clear();
                _inputPoints = null;
            }
            if (_neighboursIndexes != null)
            {
                _neighboursIndexes.Clear();
                _neighboursIndexes = null;
            }
        }
    }
}
