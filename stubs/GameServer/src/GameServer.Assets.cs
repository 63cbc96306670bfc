// Stand-in for the game server: the HTTP asset gateway the client's profile names.
namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private void StartAssetGateway() { }

    private void StopAssetGateway() { }
}
