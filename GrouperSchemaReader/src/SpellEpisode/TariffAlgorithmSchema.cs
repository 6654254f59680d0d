/*
 * Fills a tariff-capable algorithm schema from a dynamically typed description. It copies the
 * scalar settings and turns each field collection into a list tagged with its direction and owner.
 */
using System.Collections.Generic;
using GrouperSchemaReader.Models;

namespace GrouperSchemaReader.SpellEpisode
{
    public class TariffAlgorithmSchema : AlgorithmSchema
    {     
        public bool HideTariffOutput { get; set; }
        public List<GrouperFieldDefinition> OutputTariffFields { get; set; }

        /// <summary>
        /// Each member access on algorithm is resolved at run time, so misspelled member names are
        /// not caught at compile time.
        /// </summary>
        public override void Parse(dynamic algorithm)
        {
                Name = algorithm.Name;
                Description = algorithm.Description;
                MaxEpisodes = algorithm.MaxEpisodes;
                // The source member is EpisodeOutputFieldsTitle, whose word order differs from the
                // property it sets.
                OutputEpisodeFieldsTitle = algorithm.EpisodeOutputFieldsTitle;
                HideSpellOutput = algorithm.HideSpellOutput;
                HideTariffOutput = algorithm.HideTariffOutput;
                InputSpellFields = GetFields(algorithm.InputSpellFields, FieldDirection.Input, FieldOwner.Spell);
                InputEpisodeFields = GetFields(algorithm.InputEpisodeFields, FieldDirection.Input, FieldOwner.Episode);
                OutputSpellFields = GetFields(algorithm.OutputSpellFields, FieldDirection.Output, FieldOwner.Spell);
                OutputEpisodeFields = GetFields(algorithm.OutputEpisodeFields, FieldDirection.Output, FieldOwner.Episode);
                // Only the tariff output list is tagged with FieldOwner.Tariff.
                OutputTariffFields = GetFields(algorithm.OutputTariffFields, FieldDirection.Output, FieldOwner.Tariff);
        }
    }   
}
