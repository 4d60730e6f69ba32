/*
 * Carries three deviation figures for a line: maximum, mean and root mean square, each settable
 * after construction.
 */
namespace Taldavex.CloudModule.DataHolders
{
    public struct CMLineDeviationStatistics
    {
        /// <summary>
        /// Values are stored as given; nothing checks that they agree with each other, such as the
        /// maximum being at least the mean.
        /// </summary>
        public CMLineDeviationStatistics(double maxDeviation, double meanDeviation, double rootMeanSquareDeviation)
        {
            _maxDeviation = maxDeviation;
            _meanDeviation = meanDeviation;
            _rootMeanSquareDeviation = rootMeanSquareDeviation;
        }

        private double _maxDeviation;

        public double MaxDeviation
        {
            get { return _maxDeviation; }
            set { _maxDeviation = value; }
        }

        private double _meanDeviation;

        public double MeanDeviation
        {
            get { return _meanDeviation; }
            set { _meanDeviation = value; }
        }

        private double _rootMeanSquareDeviation;

        public double RootMeanSquareDeviation
        {
            get { return _rootMeanSquareDeviation; }
            set { _rootMeanSquareDeviation = value; }
        }
    }
}
