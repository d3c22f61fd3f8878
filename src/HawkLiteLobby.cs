/// <summary>
/// A lobby with no backing service: Join only runs the override callback when allowed, and the
/// queries return fixed placeholder text.
/// </summary>
public class HawkLiteLobby : HawkLobby
{
    public override void Join()
    {
        if (!IsAllowedToJoin()) { return; }
        HandleOverrideJoin(null);
    }

    public override string GetPlayerCount()
    {
        return "0";
    }
    public override string GetMaxPlayerCount()
    {
        return "0";
    }
    public override string GetData(string key)
    {
        return "Unknown";
    }
}
