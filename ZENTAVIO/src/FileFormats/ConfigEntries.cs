namespace ZENTAVIO
{
    // CFG / HPP : Config //  IMPORTANT NOT THE SAME THING "ZENTAVIO_Config"
    public class raP_SimpleClass : raP_Entry
    {
        public string className;
    }
    /// <summary>
    /// Derives from ConfigEntry, unlike raP_SimpleClass, which derives from raP_Entry.
    /// </summary>
    public class Config_ExternalClass : ConfigEntry
    {
        public string className;
    }
}
