namespace BrilaLix.renviNo.Common.Interop
{
    public static class Features
    {
        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFF);
        }

        /// <summary>
        /// True when every bit of feature is set in the OEM's Windows feature mask.
        /// </summary>
        public static bool IsFeatureEnabled(ulong feature)
        {
            return (Oem.Instance.WindowsOEMFeatures & feature) == feature;
        }
    }
}
