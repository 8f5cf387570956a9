using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PrintiDTouch_TC
{
    /// <summary>
    /// The saved configuration: the rows and the advanced options, kept in one JSON file in the
    /// program's folder.
    /// </summary>
    static class TCConfiguration
    {
        static string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TCConfiguration.json");

        public static ObservableCollection<ThinClient> thinClients = new ObservableCollection<ThinClient>();
        /// <summary>
        /// Caption of the window to capture when the software opens several; empty takes any.
        /// </summary>
        public static string WindowName = "";
        public static int ColorBits = 32;

        /// <summary>
        /// Only IP and SWPath of each row are kept, since the rest belongs to a run. Throws on
        /// failure, so Save_Click shows the error.
        /// </summary>
        public static void Save()
        {
            JObject config = new JObject();
            config["WindowName"] = WindowName;
            config["ColorBits"] = ColorBits;
            config["thinClients"] = new JArray(thinClients.Select(tc => new JObject { ["IP"] = tc.IP, ["SWPath"] = tc.SWPath }));
            File.WriteAllText(path, config.ToString());
        }

        /// <summary>
        /// Without a saved file the defaults stay: no rows, no window name and 32 colour bits.
        /// </summary>
        public static void Load()
        {
            thinClients = new ObservableCollection<ThinClient>();
            WindowName = "";
            ColorBits = 32;
            if (!File.Exists(path)) return;

            JObject config = JObject.Parse(File.ReadAllText(path));
            WindowName = (string)config["WindowName"];
            ColorBits = (int)config["ColorBits"];
            foreach (var row in config["thinClients"])
            {
                thinClients.Add(new ThinClient((string)row["IP"], (string)row["SWPath"]));
            }
        }
    }
}
