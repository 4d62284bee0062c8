/*
 * Holds optional WebSocket client settings in nullable fields. Default is never assigned, so it
 * holds both as null, which differs from passing false explicitly.
 */
namespace Welnolin.Web.Sockets
{
	public struct WebSocketClientOptions
	{
		public static readonly WebSocketClientOptions Default;
		
		internal readonly bool? SupportWindowsAuthentication;
		
		internal readonly bool? UseDeflateNoContextTakeover;
		
		public WebSocketClientOptions(bool useDeflateNoContextTakeover, bool windowsAuthentication)
		{
			UseDeflateNoContextTakeover = useDeflateNoContextTakeover;
			SupportWindowsAuthentication = windowsAuthentication;
		}
	}
}
