/*
 * Loops printing until RequestStop sets the flag, then prints a termination message; volatile lets
 * the loop see a stop set by another thread.
 */
using System;

namespace DalreMex
{
    public class Worker
    {
        private volatile bool _shouldStop;

        public void DoWork(object caseId)
        {
            while (!_shouldStop)
            {
                Console.WriteLine("worker thread: working...");
            }
            Console.WriteLine("worker thread: terminating gracefully.");
        }

    
        public void RequestStop()
        {
            _shouldStop = true;
        }
        
    }
}
