/*
 * Describes the JSON config that GetEditingActions deserializes: the product, version year and
 * deployment mode, plus entry points that each list the products they serve.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CaptureOneSuite
{
    public class EntryPoint
    {
        public String display_name { get; set; }
        public String plugin_id { get; set; }
        public IList<String> products { get; set; }
    }
    /// <summary>
    /// Mirrors the layout of CaptureOneconfig.json; property names match the JSON keys exactly
    /// because the serializer is used without naming options.
    /// </summary>
    public class CaptureOneConfig
    {
        public String product { get; set; }
        public String version_year { get; set; }
        public String deployment { get; set; }
        public IList<EntryPoint> entry_points { get; set; }
    }

}
