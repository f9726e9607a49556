namespace DiscoveryTool.DataAccess
{
    internal static class VproData
    {
        /// <summary>
        /// Filled by BizLogic.AssessRisk; read by the reports.
        /// </summary>
        public static MeDriverData MeDriver;
    }
}
