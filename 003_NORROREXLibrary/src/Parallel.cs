using System;
using System.Collections.Generic;
using System.Threading;

namespace NORROREX.Library
{
    public static class Parallel
    {
        #region Thread invoke parameter for .NET threads
        private enum ThreadType
        {
            For, ForEach, Background
        }
        /// <summary>
        /// One parameter type serves all three modes; only the members used by the given Type are
        /// set.
        /// </summary>
        private class ThreadInvokeParam<T>
        {
            public IEnumerator<T> Enumerator { get; set; }
            public Action<T> ActionForEach { get; set; }
            public T Item { get; set; }
            public object SyncRoot { get; set; }
            public int Index { get; set; }
            public int[] Offsets { get; set; }
            public ThreadType Type { get; set; }
            public Action<int> ActionFor { get; set; }
            public Action<T> ActionBackground { get; set; }

        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        static Parallel()
        {
            // Defaults to twice the processor count, so 4 processors give 8 threads per For or
            // ForEach call.
            NumberOfParallelTasks = Environment.ProcessorCount * 2;
        }

        /// <summary>
        /// The default number of parallel tasks to be run in each parallel iteration
        /// </summary>
        public static int NumberOfParallelTasks { get; set; }

        /// <summary>
        /// Run a method in the background
        /// The param option is support for passing parameters, note that type verification is not done
        /// Note: Only one parameter is passed to the action, if you want to pass more than one,
        /// use more than one parameter, maybe you can pass structures or constructs that host
        /// more than one parameter to the function
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="action"></param>
        /// <param name="param"></param>
        /// <returns>Thread instance used for running the task</returns>
        public static Thread Background<T>(Action<T> action, T param)
        {
            Thread thread = new Thread(ThreadAction<T>);
            
            thread.Start(new ThreadInvokeParam<T>()
            {
                Type = ThreadType.Background,
                ActionBackground = action,
                Item = param,
            });
            // The thread is already started; the caller can Join it to wait for the action to
            // finish.
            return thread;
        }

        /// <summary>
        /// Run a method in the background
        /// </summary>
        /// <param name="action"></param>
        /// <returns>Thread instance used for running the task</returns>
        public static Thread Background(Action<Object> action)
        {
            // The action receives null as its argument.
            return Background(action, null);
        }

        /// <summary>
        /// Parallel foreach - iterate over the collection of elements running Action for each item in the collection
        /// Note: This function will create NumberOfParallelTasks threads and wait for each of them to finish,
        /// it will iterate over the elements in the collection until the collection is empty
        /// </summary>
        /// <param name="enumerable"></param>
        /// <param name="action"></param>
        public static void ForEach<T>(IEnumerable<T> enumerable, Action<T> action)
        {
            object syncLock = new object();
            // A null collection does nothing; it does not throw.
            if (enumerable == null)
                return;
            
            IEnumerator<T> loop = enumerable.GetEnumerator();

            // Each slot holds the first item handed to the thread with the same index.
            T[] list = new T[NumberOfParallelTasks];
            List<Thread> threads = new List<Thread>();

            for (int i = 0; i < NumberOfParallelTasks; i++)
            {

                bool next;
                // The caller takes the same lock as the workers, because threads started earlier
                // in this loop may already be advancing the shared enumerator.
                lock (syncLock)
                {
                    next = loop.MoveNext();
                    // Leaving with continue also releases the lock. Once the enumerator is
                    // exhausted, no further threads are started, so a short or empty collection
                    // gets fewer threads or none.
                    if (!next)
                        //None left
                        continue;

                    list[i] = loop.Current;
                }

                if (next)
                {
                    Thread thread = new Thread(ThreadAction<T>);
                    thread.Start(new ThreadInvokeParam<T>()
                    {
                        Enumerator = loop,
                        ActionForEach = action,
                        Index = i,
                        Item = list[i],
                        SyncRoot = syncLock,
                        Type = ThreadType.ForEach,
                    });
                    threads.Add(thread);
                }

            }

            // The call returns only after every worker has drained the enumerator.
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            loop.Dispose();
        }

        /// <summary>
        /// A generic worker thread to invoke Action on the param of type T 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="param"></param>
        private static void ThreadAction<T>(object param)
        {
            // Dispatches on Type to the worker for the mode that built the parameter.
            ThreadInvokeParam<T> invokeParams = (ThreadInvokeParam<T>)param;
            if (invokeParams.Type == ThreadType.ForEach)
            {
                InvokeAction(invokeParams.Enumerator,
                            invokeParams.ActionForEach,
                            invokeParams.Item,
                            invokeParams.SyncRoot,
                            invokeParams.Index);
            }
            else if (invokeParams.Type == ThreadType.For)
            {
                InvokeActionFor(invokeParams.Offsets[0],
                                invokeParams.Offsets[1],
                                invokeParams.ActionFor,
                                invokeParams.Index);
            }
            else if (invokeParams.Type == ThreadType.Background)
            {
                invokeParams.ActionBackground(invokeParams.Item);
            }
        }
        /// <summary>
        /// A generic function that invokes the Action provided, this function will retrieve the number of elements in the
        /// enumerator until its empty, running the task
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerator"></param>
        /// <param name="action"></param>
        /// <param name="item"></param>
        /// <param name="syncRoot"></param>
        /// <param name="i"></param>
        private static void InvokeAction<T>(IEnumerator<T> enumerator, Action<T> action, T item, object syncRoot, int i)
        {
            //Name the thread
            if(string.IsNullOrEmpty(Thread.CurrentThread.Name))
                Thread.CurrentThread.Name = string.Format("Parallel.ForEach Worker Thread No:{0}", i);
            
            bool next = true;
            while (next)
            {
                // The action runs outside the lock, so items are processed concurrently and in no
                // fixed order. Only MoveNext and Current are serialized.
                action(item);

                lock (syncRoot)
                {
                    // Workers share one enumerator, so each item is fetched by exactly one thread.
                    next = enumerator.MoveNext();
                    if (!next)
                        return;
                    item = enumerator.Current;
                }
            }
        }

        /// <summary>
        /// A simple for invoker that iterates from start (inclusive) until end (exclusive) and calls the action for each iteration
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="action"></param>
        /// <param name="i"></param>
        private static void InvokeActionFor(int start, int end, Action<int> action, int i)
        {
            //Name the thread
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
                Thread.CurrentThread.Name = string.Format("Parallel.For Worker Thread No:{0}", i);

            // Start is inclusive and end is exclusive.
            for (int index = start; index < end; index++)
            {
                action(index);
            }
        }

        /// <summary>
        /// A simple parallel for - this function splits the range into NumberOfParallelTasks slices, one thread per slice
        /// </summary>
        /// <param name="start">Start of iteration</param>
        /// <param name="end">End of iteration</param>
        /// <param name="action">Action to perform for each step</param>
        public static void For(int start, int end, Action<int> action)
        {
            List<Thread> threads = new List<Thread>();

            // Rounding up covers the whole range. For example, 0..10 over 4 tasks gives a step of
            // 3 and the slices [0,3), [3,6), [6,9) and [9,10). Slices past end have start >= end
            // and run no iterations.
            int step = (int)Math.Ceiling((double)(end - start) / NumberOfParallelTasks);

            // A thread is started for every task even when its slice is empty, so the thread count
            // always equals NumberOfParallelTasks.
            for (int i = 0; i < NumberOfParallelTasks; i++)
            {
                Thread thread = new Thread(ThreadAction<int>);
                thread.Start(new ThreadInvokeParam<int>()
                {
                    ActionFor = action,
                    Index = i,
                    Offsets = new int[]{
                        start, Math.Min(start + step, end)
                    },
                    Type = ThreadType.For,
                });
                threads.Add(thread);
                start += step;
            }

            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }


    }
}
