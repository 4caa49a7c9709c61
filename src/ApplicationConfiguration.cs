namespace PcLancher
{
    /// <summary>
    /// net48 has no generated ApplicationConfiguration; this does what it does there.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
