namespace RoShopWatcher.Client
{
    /// <summary>
    /// Memory positions of the world and map names for one client build. JavaScriptSerializer
    /// reads and writes it under these property names.
    /// </summary>
    internal sealed class MemoryProfile
    {
        public string Sha256 { get; set; }
        public long ImageSize { get; set; }
        public string[] WorldRvas { get; set; }
        public string MapRva { get; set; }
    }
}
