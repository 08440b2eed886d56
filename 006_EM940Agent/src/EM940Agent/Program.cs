// R9_SW_SVN_TRUNK/new-Common/HostServices/Agents/EM940Agent/Program.cs

using log4net;

namespace EM940Agent
{
    class Program
    {
        private static EM940AgentClass EM940Agent = null;
        static void Main(string[] args)
        {
            // Run blocks until the agent's monitor thread ends.
            if (EM940Agent == null)
            {
                EM940Agent = new EM940AgentClass();
            }

            // Kick off the real work
            EM940Agent.Run(args);
        }
    }
}
