// R9_SW_SVN_TRUNK/new-Common/HostServices/Agents/EM940Agent/Program.cs

using log4net;

namespace EM940Agent
{
    class Program
    {
        private static EM940AgentClass agent = null;
        /// <summary>
        /// Builds one agent, whose constructor sets up logging and locale, then passes the
        /// command-line arguments to Run, which blocks until the monitor thread ends.
        /// </summary>
        static void Main(string[] args)
        {
            if (agent == null)
            {
                agent = new EM940AgentClass();
            }

            // Kick off the real work
            agent.Run(args);
        }
    }
}
