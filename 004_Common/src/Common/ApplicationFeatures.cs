namespace Common
{
    /// <summary>
    /// Feature gates. The EtherCAT master stays off: it needs the upstream master agreement and a native backend
    /// this build does not contain, and nothing in the program turns it on.
    /// </summary>
    public static class ApplicationFeatures
    {
        public static bool EtherCatMasterEnabled => false;
    }
}
