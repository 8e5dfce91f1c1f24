using System;
using System.Threading.Tasks;

namespace CardSetup
{
    /// <summary>
    /// A value made in the background; Value waits for it.
    /// </summary>
    public class Future<T>
    {
        private readonly Task<T> task;

        public Future(Func<T> factory)
        {
            Guard.ArgumentNotNull(factory, "factory");

            task = Task.Factory.StartNew(factory);
        }

        public T Value
        {
            get { return task.GetAwaiter().GetResult(); }
        }
    }
}
