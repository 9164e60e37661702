namespace Antlion.Contract
{
    /// <summary>
    /// Field geometry preset constants.
    /// </summary>
    public static class FieldConstants
    {
        /// <summary>9 valid field type codes.</summary>
        public static readonly string[] ValidFieldTypes = new string[]
        {
            "SOCCER", "RUGBY", "TRACK_400M", "AM_FOOTBALL",
            "ICE_RINK", "BASKETBALL", "TENNIS", "HANDBALL", "CUSTOM",
        };

        /// <summary>5 valid focal position codes.</summary>
        public static readonly string[] ValidFocalPositions = new string[]
        {
            "HALF_N", "HALF_S", "HALF_E", "HALF_W", "CUSTOM",
        };

        /// <summary>2 valid focal direction codes.</summary>
        public static readonly string[] ValidFocalDirections = new string[]
        {
            "VERTICAL", "HORIZONTAL",
        };
    }
}
