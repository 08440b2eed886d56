/* 
This is the main program entry point for EM120Agent.exe.
*/

using EM120Agent;

#pragma warning disable 0618

class Program
{
    static EM120AgentClass iAgent;
    static void Main(string[] args)
    {
		if (iAgent == null)
		{
			iAgent=new EM120AgentClass();
		}
		// Blocks until the agent thread finishes.
		iAgent.Run(args);
    }
}
#pragma warning restore 0618
