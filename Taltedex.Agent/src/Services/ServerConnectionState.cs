/*
 * Names the states a server connection can be in, from disconnected to failed.
 */
namespace Taltedex.Agent.Services;

public enum ServerConnectionState
{
  Disconnected,
  Registering,
  Connecting,
  Connected,
  Reconnecting,
  Failed
}
