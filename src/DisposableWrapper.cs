/*
 * Shares one disposable among a fixed number of holders; each holder calls ReleaseReference once,
 * and the call that brings the count to zero disposes the instance.
 */
using System;
using System.Threading;

namespace FaceRecognitionService
{
    public class DisposableWrapper<T> where T: IDisposable
    {
        public T _instance;
        private int _referenceCount = 0;

        public DisposableWrapper(T instance, int referenceCount)
        {
            _instance = instance;
            _referenceCount = referenceCount;
        }

        public void ReleaseReference()
        {
            int refCount = Interlocked.Decrement(ref _referenceCount);
            if (refCount == 0)
            {
                _instance.Dispose();
            }
        }
    }
}
