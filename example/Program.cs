/*
 * Loads a reference and a moved PGM image from the command line, prints quality measurements of
 * the moved image, then registers it against the reference and prints the result.
 */
using System;
using System.Collections.Generic;
using Common.SimpleImageProcessing;

namespace Example
{
    /// <summary>
    /// Measures the quality of a moved image and registers it against its reference.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both image paths are required; with fewer arguments it prints usage and exits with
            // code 1, while a completed run returns 0.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <reference.pgm> <moved.pgm>");
                return 1;
            }
            Img reference = Img.Load(args[0]);
            Img moved = Img.Load(args[1]);

            Console.Write(ImageQuality.MeasureFromImage(moved).ShowInfo());

            var strategies = new List<Strategy> { Strategy.SingleCenter, Strategy.FourCenter, Strategy.FiveCenter, Strategy.EightCenter, Strategy.Direct };
            RegistrationInfo registration = RegistrationX.Register(reference, moved, 1, 2, 1, Strategy.FourCenter, strategies, 2);
            Console.WriteLine(registration);
            return 0;
        }
    }
}
