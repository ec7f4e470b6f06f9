namespace DsEtlPlus.DSC
{
    /** 
     * Constantes compartilhadas pelas ferramentas e pelos agentes
     */
    public static class DSConstantArea
    {
        /// <summary>
        /// Seconds within which an agent device must have refreshed LastRun to count as online.
        /// </summary>
        public static int AgentDeviceRefreshTime = 30;

        /// <summary>
        /// Version reported for an agent device that has none stored.
        /// </summary>
        public static string version = "2023.04.30.0";

        /// <summary>
        /// Written to LineOwnerID of the AgentProtocol rows filed by this library.
        /// </summary>
        public static string OwnerId = "DSTools";
    }
}
