using System;
using Assembly.PromoteNTA;

namespace Example
{
    /// <summary>
    /// Prints an application's notification area state, then changes it
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Example NAME [NotifyOnly|Hidden|Show]
        /// </summary>
        /// <param name="args">The application name and, optionally, the state to set</param>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example NAME [NotifyOnly|Hidden|Show]");
                return;
            }

            Console.WriteLine(PromoteNTA.GetNotificationTrayAppState(args[0]));

            if (args.Length == 1)
            {
                Console.WriteLine(PromoteNTA.PromoteNotificationTrayApp(args[0]));
            }
            else
            {
                PromoteNTA.PromoteState state = (PromoteNTA.PromoteState)Enum.Parse(typeof(PromoteNTA.PromoteState), "PS_" + args[1]);
                Console.WriteLine(PromoteNTA.PromoteNotificationTrayApp(args[0], state));
            }
        }
    }
}
