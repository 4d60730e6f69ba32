/*
 * Extends the base progress monitor so that a disposable result is not left undisposed. It records
 * whether the result was ever fetched and disposes the result if it arrives after close or if the
 * monitor is disposed before the result is fetched.
 */
using System;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;

namespace Taldavex.PointCloudEngine.Codecs.Las
{
    internal class ProgressMonitor : BasicRemoteProgressMonitor
    {
        /// <summary>
        /// Set by InnerGetResult, including the call made from Dispose; decides whether Dispose
        /// still owns the result.
        /// </summary>
        private bool _resultFetched;

        protected override object InnerGetResult()
        {
            _resultFetched = true;
            return base.InnerGetResult();
        }

        public override void SetDone(object result)
        {
            lock (Lock)
            {
                base.SetDone(result);
                // Once closed, nobody will fetch the result, so a disposable one is disposed here
                // while the lock is still held.
                if (IsClosed && (result is IDisposable))
                {
                    try
                    {
                        ((IDisposable) result).Dispose();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A null or non-disposable result makes the cast or the call throw; that exception is
            // swallowed so base disposal still runs.
            if (disposing && !_resultFetched)
            {
                try
                {
                    ((IDisposable) InnerGetResult()).Dispose();
                }
                catch (Exception)
                {
                }
            }
            base.Dispose(disposing);
        }
    }
}
