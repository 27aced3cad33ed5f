/*
 * Runs the console application on the command-line arguments and exits with 0 on success, 1
 * otherwise.
 */
namespace BraraTia.WaveConverterCafe
{
    class Program
    {
        static int Main(string[] args)
        {
            bool result = new ConsoleApplication().Run(args);

            if (!result)
            {
                return 1;
            }

            return 0;
        }
    }
}
