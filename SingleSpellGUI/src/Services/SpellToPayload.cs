using System.Collections.Generic;
using System.Linq;
using GrouperSchemaReader.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SingleSpellGUI.Viewmodels;

namespace SingleSpellGUI.Services
{
    /// <summary>
    /// Builds the logic module's JSON payload for one spell:
    /// {"Algorithm":"SPELL","Spell":{"Id":"1",...},"Episodes":[{"Id":"1","Diagnosis":["A011",""],...}]}.
    /// </summary>
    public static class SpellToPayload
    {
        /// <summary>
        /// Fields go under their schema names; an episode takes its episode-section inputs (not the
        /// spell Id it shares).
        /// </summary>
        public static string Create(string algorithm, IEnumerable<SingleSpellFieldVM> spellFields, IEnumerable<SingleEpisodeVM> episodes)
        {
            var payload = new JObject
            {
                { "Algorithm", algorithm },
                { "Spell", ToObject(spellFields) },
                { "Episodes", new JArray(episodes.Select(t => ToObject(t.InputFields.Where(f => f.Section == FieldOwner.Episode)))) }
            };
            return payload.ToString(Formatting.None);
        }

        /// <summary>
        /// An array field (Index from 0) becomes a JSON array of its slots in Index order, a scalar
        /// a string.
        /// </summary>
        private static JObject ToObject(IEnumerable<SingleSpellFieldVM> fields)
        {
            var result = new JObject();
            foreach (var field in fields.GroupBy(t => t.FieldName))
            {
                result[field.Key] = field.First().Index >= 0
                    ? (JToken)new JArray(field.OrderBy(t => t.Index).Select(t => t.Value))
                    : field.First().Value;
            }
            return result;
        }
    }
}
