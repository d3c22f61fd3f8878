/// <summary>
/// HawkConnection tagged with the Steam user id that packets are addressed by.
/// </summary>
public class SteamConnection: HawkNetworking.HawkConnection
{
    public Steamworks.SteamId steamId;
}
