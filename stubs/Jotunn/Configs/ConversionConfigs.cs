// Stand-in for Jotunn's item conversion configs: cooking station (CookTime) and fermenter (ProducedItems) conversions.
namespace Jotunn.Configs
{
    public abstract class ConversionConfig
    {
        public string Station { get; set; }
        public string FromItem { get; set; }
        public string ToItem { get; set; }
    }

    public class CookingConversionConfig : ConversionConfig
    {
        public float CookTime { get; set; } = 10f;

        public CookingConversionConfig()
        {
            Station = "piece_cookingstation";
        }
    }

    public class FermenterConversionConfig : ConversionConfig
    {
        public int ProducedItems { get; set; } = 6;

        public FermenterConversionConfig()
        {
            Station = "fermenter";
        }
    }
}
