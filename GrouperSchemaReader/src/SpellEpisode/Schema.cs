/*
 * Builds a Schema from JSON: the string overload deserializes to a dynamic object for the dynamic
 * overload, which creates one algorithm per mode and indexes them by name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GrouperSchemaReader.SpellEpisode
{
    public class Schema
    {
        public string Name { get; set; }

        public Dictionary<string, AlgorithmSchema> Algorithms { get; set; }

        public Schema()
        {
            Algorithms = new Dictionary<string, AlgorithmSchema>();
        }

        public static Schema Parse(string jsonString)
        {
            dynamic js = JsonConvert.DeserializeObject(jsonString);

            return Schema.Parse(js);
        }

        public static Schema Parse(dynamic js)
        {
            // Any other header format returns null instead of throwing, so callers must check the
            // result.
            if (js.SchemaHeader.Format != "SpellEpisode" && js.SchemaHeader.Format != "SpellTariffEpisode") return null;

            Schema s = new Schema();

            foreach (dynamic mode in js.SpellEpisode.Modes)
            {
                AlgorithmSchema algorithm = null;
                // "SpellEpisode" yields AlgorithmSchema; "SpellTariffEpisode" yields
                // TariffAlgorithmSchema.
                if (js.SchemaHeader.Format == "SpellEpisode")
                    algorithm = new AlgorithmSchema();
                else
                    algorithm = new TariffAlgorithmSchema();

                algorithm.Parse(mode);

                // Double-check that we have an algorithm.
                if (algorithm != null)
                    s.Algorithms.Add(algorithm.Name, algorithm);
            }

            return s;
        }

    }
}
