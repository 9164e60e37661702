namespace Antlion.Contract
{
    /// <summary>
    /// One aisle axis of a tier: where it crosses the ring (ax, ay), the ring segment, and the
    /// row span it runs through.
    /// </summary>
    public class SeatAisleAxis
    {
        public int tier_index;
        public double ax;
        public double ay;
        public int seg_index;
        public int j_from;
        public int j_to;
        public bool continuous;
    }
}
