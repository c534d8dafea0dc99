/*
 * Logs a startup message, creates the sd2snes connection manager, then stays in Main until its
 * WaitForTermination call returns.
 */
using PriroTia.Common;

namespace ConnectorLib.sd2snes.WebSocketHost
{
    internal static class Program
    {
        private static void Main()
        {
            Log.Message("Starting sd2snes Connection Manager");

            var connection = new sd2snesConnectionManager();
            connection.WaitForTermination();
        }
    }
}
