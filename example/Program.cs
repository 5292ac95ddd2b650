/*
 * Prints the app name and version, then converts the .docx named by the first argument to the PDF
 * named by the second, returning 1 when a path is missing.
 */
using System;
using HelloWorldLibrary;
using PDF;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine($"{App.AppName} {GlobalSettings.currentAppVersion}");
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe <input.docx> <output.pdf>");
                return 1;
            }

            // Conversion errors are not caught, so they leave Main as exceptions.
            new WordToPdfConverter().ConvertToPdf(args[0], args[1]);
            Console.WriteLine($"PDF written to {args[1]}");
            return 0;
        }
    }
}
