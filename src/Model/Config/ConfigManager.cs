/*
 * Stores config objects as indented JSON and reads them back with the same serializer options.
 */
using System.IO;
using System.Text.Json;

namespace Model.Config
{
    public static class ConfigManager
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions() { WriteIndented = true };

        public static void Save(string file, object config)
        {
            // Serializing by runtime type writes the derived class's properties, read-only ones
            // included. The folder must already exist.
            File.WriteAllText(file, JsonSerializer.Serialize(config, config.GetType(), Options));
        }

        public static void Save(HandoffConfig config)
        {
            Save(config.ConfigFile, config);
        }

        /// <summary>
        /// A missing file throws FileNotFoundException.
        /// </summary>
        public static T Load<T>(string file)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options);
        }
    }
}
