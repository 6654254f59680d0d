/*
 * Reads a grouper algorithm description from a dynamic object into a typed schema: the name, the
 * description, the episode limit, the spell-output flag and four lists of field definitions. Parse
 * copies the top-level values, then calls GetFields once for each pairing of input or output with
 * spell or episode. GetFields tags every definition it builds with the direction and owner it was
 * given. For each field entry it starts every optional attribute at a default and overrides it
 * only when the entry carries that key. Parse does not set OutputEpisodeFieldsTitle.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using GrouperSchemaReader.Models;

namespace GrouperSchemaReader.SpellEpisode
{
    public class AlgorithmSchema
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int MaxEpisodes { get; set; }
        public bool HideSpellOutput { get; set; }

        public string OutputEpisodeFieldsTitle { get; set; }

        public List<GrouperFieldDefinition> InputEpisodeFields { get; set; }
        public List<GrouperFieldDefinition> InputSpellFields { get; set; }

        public List<GrouperFieldDefinition> OutputEpisodeFields { get; set; }
        public List<GrouperFieldDefinition> OutputSpellFields { get; set; }

        /// <summary>
        /// Parse has no error handling of its own, so a failure while reading any of these members
        /// propagates to the caller.
        /// </summary>
        public virtual void Parse(dynamic algorithm)
        {
            Name = algorithm.Name;
            Description = algorithm.Description;
            MaxEpisodes = algorithm.MaxEpisodes;
            HideSpellOutput = algorithm.HideSpellOutput;

            InputSpellFields = GetFields(
                algorithm.InputSpellFields,
                FieldDirection.Input,
                FieldOwner.Spell);

            InputEpisodeFields = GetFields(
                algorithm.InputEpisodeFields,
                FieldDirection.Input,
                FieldOwner.Episode);

            OutputSpellFields = GetFields(
                algorithm.OutputSpellFields,
                FieldDirection.Output,
                FieldOwner.Spell);

            OutputEpisodeFields = GetFields(
                algorithm.OutputEpisodeFields,
                FieldDirection.Output,
                FieldOwner.Episode);
        }

		/// <summary>
		/// The first argument is the field collection itself, not the whole algorithm, and must be
		/// enumerable. The result keeps the input order, and an empty collection gives an empty
		/// list.
		/// </summary>
		protected static List<GrouperFieldDefinition> GetFields(
			dynamic algorithm, 
			FieldDirection direction, 
			FieldOwner owner
		)
        {
            List<GrouperFieldDefinition> result = new List<GrouperFieldDefinition>();

            foreach (dynamic field in algorithm)
            {
                string defaultValue = "";
                bool required = false;
                int requiredLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                bool persistOnCopy = false;
                int persistOnCopyLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                bool persistForce = false;
                bool incrementOnCopy = false;
                bool isDate = false;
                bool isCurrency = false;
                bool isPercentage = false;

                // A single try covers every optional key, so one unreadable value stops the rest
                // from being read. For example, if "required" fails, the persistOnCopy, date,
                // currency and percent values stay at their defaults even when they are present.
                try
                {
                    if (field["default"] != null)
                        defaultValue = field.@default;

                    if (field["required"] != null)
                    {
                        required = field.required;

                        // Anything that is not a number (e.g. a bool) means UNLIMITED
                        if (field["requiredLimit"] != null &&
                            !int.TryParse(field.requiredLimit.ToString(), out requiredLimit))
                        {
                            // This reassignment is needed because a failed TryParse sets the out
                            // value to 0, which would otherwise replace the unlimited default.
                            requiredLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                        }
                    }

                    if (field["persistOnCopy"] != null)
                    {
						persistOnCopy = field.persistOnCopy;

                        // Anything that is not a number (e.g. a bool) means UNLIMITED
						if (field["persistOnCopyLimit"] != null &&
							!int.TryParse(field.persistOnCopyLimit.ToString(), out persistOnCopyLimit))
                        {
							persistOnCopyLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                        }
                    }

					// The value is compared with the text "true", and incrementOnCopy below is
					// compared with "1", unlike the other flags, which are assigned directly.
					if (field["persistForced"] != null)
						persistForce = field.persistForced == "true";

					if (field["incrementOnCopy"] != null)
						incrementOnCopy = field.incrementOnCopy == "1";

					if (field["date"] != null)
                        isDate = field.date;

                    if (field["currency"] != null)
                        isCurrency = field.currency;

                    if (field["percent"] != null)
                        isPercentage = field.percent;
                }
                catch (Exception)
                {
                    // Values that cannot be read leave the defaults in place.
                }

                // Name and Type are read outside the try, so a failure there is not caught and
                // ends the whole GetFields call.
                result.Add(new GrouperFieldDefinition
                {
                    Name = field.Name,
                    Type = field.Type,
                    Owner = owner,
                    Direction = direction,
                    DefaultValue = defaultValue,
                    PersistOnCopy = persistOnCopy,
					PersistOnCopyLimit = persistOnCopyLimit,
	                PersistForce = persistForce,
                    IncrementOnCopy = incrementOnCopy,
                    IsDate = isDate,
                    IsCurrency = isCurrency,
                    IsPercentage = isPercentage,
                    Required = required,
                    RequiredLimit = requiredLimit
                });
            }

            return result;
        }
    }
}
