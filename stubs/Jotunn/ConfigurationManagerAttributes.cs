// Stand-in for the ConfigurationManagerAttributes class Jotunn ships: display hints for a setting, as a ConfigDescription tag.
public sealed class ConfigurationManagerAttributes
{
    // Only an admin may change the setting on a server.
    public bool? IsAdminOnly;
}
