// Stand-in for BepInEx's PluginInfo: what the chainloader knows of one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
