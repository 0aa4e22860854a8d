namespace Virgo_DRT.Modules
{
    /// <summary>
    /// Attributes of a recipe's root element, as Recipe.Parse reads them (empty when absent)
    /// </summary>
    public class RecipeHead
    {
        public string PressureMode { get; set; }
        public string BasePressure { get; set; }
        public string PumpDownLimit { get; set; }
        public string PurgeActive { get; set; }
        public string MatchPositionC1 { get; set; }
        public string MatchPositionC2 { get; set; }
        public string Barcode { get; set; }
        public string SubstrateTemp { get; set; }
        public string PinStateAfterVent { get; set; }
        public string PumpingPinState { get; set; }
        /// <summary>
        /// The only head value with a non-empty default, "1000", used when the attribute is absent.
        /// </summary>
        public string PinDownPressure { get; set; }
    }
}
