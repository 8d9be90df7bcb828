namespace pelmeDex
{
    /// <summary>
    /// The dosimeter firmware's reading ids, as sent in live_readings and history_readings. They
    /// are not the report ids of ReadingIntToStringConverter.
    /// </summary>
    public static class Readings
    {
        public enum ReadingId
        {
            TWA, noise, dose, dose100, dose90, texp, L90, Lmin, Lmax, Lpeak, Lpk, SEL_90, SEL_max, CUL, CUL_5, CUL_10, pTWA, pDose
        }
    }
}
