namespace IxreVia.ViewModels.Stats
{
    /// <summary>A per-metric filter value on the client. <see cref="Min"/> and
    /// <see cref="Max"/> are plain doubles; the row is set when either has a value.</summary>
    public sealed class SeasonStatFilterRow
    {
        public SeasonStatFilterRow(IxreVia.Contracts.SeasonStatField field)
        {
            Field = field;
        }

        public IxreVia.Contracts.SeasonStatField Field { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }

        /// <summary>
        /// Either end alone is enough, so a row with only a Max still counts as set.
        /// </summary>
        public bool IsSet => Min.HasValue || Max.HasValue;
    }
}
