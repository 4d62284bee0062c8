/*
 * Maps connection and session states from the connection layer to the logon states the UI shows,
 * using two stateless static switches.
 */
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
	using Welnolin.LanbeNo.Connections;
	using Welnolin.LanbeNo.Sessions;

	public static class LogonStateConverter
	{
		public static LogonState StateFromConnectionState(ConnectionState state)
		{
			switch (state)
			{
				case ConnectionState.New:
					return LogonState.NotLoggedOn;
				case ConnectionState.Connecting:
					return LogonState.LoggingOn;
				case ConnectionState.Connected:
					return LogonState.LoggedOn;
				case ConnectionState.Reconnecting:
					// Reconnecting is reported as Disconnected, so the UI shows a lost logon
					// rather than a logon in progress.
					return LogonState.Disconnected;
				case ConnectionState.Failed:
				default:
					return LogonState.NotLoggedOn;
			}
		}

		public static LogonState StateFromSessionState(ConnectionState connectionState, WPSessionState sessionState)
		{
			// An invalid session overrides every connection state, so a credential error shows
			// even while connecting or after a failure.
			if (sessionState == WPSessionState.Invalid)
			{
				return LogonState.InvalidCredentials;
			}
			switch (connectionState)
			{
				case ConnectionState.New:
					return LogonState.NotLoggedOn;
				case ConnectionState.Connecting:
					return LogonState.LoggingOn;
				case ConnectionState.Connected:
					// While connected, an Idle session still counts as loading data; any other
					// valid session state counts as fully logged on.
					if (sessionState == WPSessionState.Idle)
					{
						return LogonState.LogOnCompletedLoadingData;

					}
					else
					{
						return LogonState.LoggedOn;
					}
				case ConnectionState.Reconnecting:
					return LogonState.Disconnected;
				case ConnectionState.Failed:
				default:
					return LogonState.NotLoggedOn;
			}
		}
	}
}
