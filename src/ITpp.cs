/*
 * Declares a TPP server connection: endpoint, timeouts, request execution and a listening check.
 */
namespace TppAdapter
{
	public interface ITpp
	{
		string Server { get; set; }
		int Port { get; set; }
		int ReadTimeout { get; set; }
		int ApiTimeout { get; set; }
		string Execute(string request);
		bool IsListening();
		bool ResponseContainsRequestGuid { get; }
	}
}
