/* 
This is the main program entry point for EM120Agent.exe.
*/

using EM120Agent;

#pragma warning disable 0618

class Program
{
    static EM120AgentClass agent;
    static void Main(string[] args)
    {
		if (agent == null)
		{
			agent=new EM120AgentClass();
		}
		// Blocks until the agent thread finishes.
		agent.Run(args);
    }
}
#pragma warning restore 0618
