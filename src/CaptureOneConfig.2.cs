namespace CaptureOneSuite
{
    using System.Collections.Generic;

    public class EntryPoint
    {
        public string display_name { get; set; }
        public string plugin_id { get; set; }
        public IList<string> products { get; set; }
    }

    /// <summary>
    /// Mirrors the layout of CaptureOneconfig.json; property names match the JSON keys exactly
    /// because the serializer is used without naming options.
    /// </summary>
    public class CaptureOneConfig
    {
        public string product { get; set; }
        public string version_year { get; set; }
        public string deployment { get; set; }
        public IList<EntryPoint> entry_points { get; set; }
    }
}
