using System;
using System.Threading;
using Xunit;

namespace Imaq.Tests
{
    /// <summary>Collects the arguments of one event and waits for them.</summary>
    internal sealed class Events<T> where T : EventArgs
    {
        private readonly ManualResetEvent _raised = new ManualResetEvent(false);
        private T _args;

        public void Handler(object sender, T args)
        {
            _args = args;
            _raised.Set();
        }

        public T Wait()
        {
            Assert.True(_raised.WaitOne(5000), "The event was not raised.");
            return _args;
        }
    }
}
