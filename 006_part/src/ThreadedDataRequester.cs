/*
 * Runs each generateData on its own new thread and queues the result under a lock. Update on the
 * main thread then dequeues results and invokes their callbacks there.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using System;
using System.Collections;

public class ThreadedDataRequester : MonoBehaviour
{
    static ThreadedDataRequester instance;
    Queue<ThreadInfo> dataQueue = new Queue<ThreadInfo>();

    private void Awake()
    {
        // All requests go through the one requester found in the scene.
        instance = FindObjectOfType<ThreadedDataRequester>();
    }

    public static void RequestData(Func<object> generateData, Action<object> callback)
    {
        ThreadStart threadStart = delegate
        {
            instance.DataThread(generateData, callback);
        };

        new Thread(threadStart).Start();
    }

    void DataThread(Func<object> generateData, Action<object> callback)
    {
        object data = generateData();
        lock (dataQueue)
        {
            dataQueue.Enqueue(new ThreadInfo(callback, data));
        }
    }

    private void Update()
    {
        if(dataQueue.Count > 0)
        {
            int count;
            lock (dataQueue)
            {
                // Only the count present now is processed, so results arriving during the loop
                // wait for the next frame.
                count = dataQueue.Count;
            }
            for (int i = 0; i < count; i++)
            {
                ThreadInfo threadInfo;
                lock (dataQueue)
                {
                    threadInfo = dataQueue.Dequeue();
                }
                // Callbacks run outside the lock, so a callback can issue RequestData without
                // blocking the queue.
                threadInfo.callback(threadInfo.parameter);
            }
        }
    }

    struct ThreadInfo
    {
        public readonly Action<object> callback;
        public readonly object parameter;

        public ThreadInfo(Action<object> callback, object parameter)
        {
            this.callback = callback;
            this.parameter = parameter;
        }
    }
}
