namespace Common
{
    /// <summary>
    /// Feature gates. The EtherCAT master is off unless the app setting <c>EtherCatMasterEnabled</c> is "true"
    /// (appSettings of CommunicationSimulator.exe.config); it still needs the upstream master agreement and a native
    /// backend this build does not contain, and nothing in the program gives the agreement.
    /// </summary>
    public static class ApplicationFeatures
    {
        public static bool EtherCatMasterEnabled { get; } = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EtherCatMasterEnabled"], out bool enabled) && enabled;
    }
}
