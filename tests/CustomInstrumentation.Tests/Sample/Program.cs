/*
 * A small console program that the weaver tests instrument. Its methods cover a constructor, an
 * early return, two overloads, a throw, a static method and a struct instance method. Main prints
 * every result, so runs before and after weaving can be compared line by line.
 */
using System;
using System.Diagnostics;

namespace SampleApp
{
    public class Worker
    {
        private int count = 0;

        public Worker()
        {
            Console.WriteLine("Worker created");
        }

        public void Run()
        {
            count++;
            // Every call after the first returns here, so the method also leaves without reaching
            // its print.
            if (count > 1)
            {
                return;
            }
            Console.WriteLine("Run called, count=" + count);
        }

        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Add(int a, int b, int c)
        {
            return a + b + c;
        }

        public void Fail()
        {
            throw new InvalidOperationException("boom");
        }

        public static int Twice(int a)
        {
            return 2 * a;
        }
    }

    public struct Point
    {
        public int X;

        public int Scale(int factor)
        {
            X *= factor;
            return X;
        }
    }

    public class Program
    {
        public static void Main()
        {
            // Routes Trace output to the console, so the woven tracker's JSON lines appear in the
            // captured standard output.
            Trace.Listeners.Add(new ConsoleTraceListener());
            var worker = new Worker();
            worker.Run();
            worker.Run();
            Console.WriteLine("Add=" + worker.Add(2, 3) + " Add3=" + worker.Add(1, 2, 3) + " Twice=" + Worker.Twice(4));
            var point = new Point { X = 2 };
            // Point is a value type and Scale changes the local variable itself. X goes from 2 to
            // 6 to 12, and the next line prints Scale=12 X=12.
            point.Scale(3);
            Console.WriteLine("Scale=" + point.Scale(2) + " X=" + point.X);
            try
            {
                worker.Fail();
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine("caught " + e.Message);
            }
        }
    }
}
