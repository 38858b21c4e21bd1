/*
 * Entry point: builds a BatchGenerator and runs its Execute method.
 */
using System;

namespace LinqGen
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var generator = new BatchGenerator();
            generator.Execute();
        }
    }
}
