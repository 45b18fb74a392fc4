/*
 * Contract for objects that take a server's response as text.
 */
namespace Janus.Comms
{
	internal interface IServerRequestHandler
	{		
		void HandleResponse(string response);
	}
}
