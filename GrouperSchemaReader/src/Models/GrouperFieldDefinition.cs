/*
 * Holds one field definition from a grouper schema: the values read from the schema, such as type,
 * owner, direction, default and the required and persistence settings, plus the date, currency and
 * percentage flags.
 */
using System;
using System.Linq;

namespace GrouperSchemaReader.Models
{
    public class GrouperFieldDefinition
    {
        /// <summary>
        /// Marker value -1 for a limit with no bound, distinct from any real count of zero or more.
        /// </summary>
        public static int LIMIT_UNLIMITED = -1;

        // Values read directly from schema
        public string Name { get; set; }
        public string Type { get; set; }
        public FieldOwner Owner { get; set; }
        public FieldDirection Direction { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public int RequiredLimit { get; set; }
        public bool PersistForce { get; set; }
        public bool PersistOnCopy { get; set; }
        public int PersistOnCopyLimit { get; set; }
        public bool IncrementOnCopy { get; set; }

        // Grouper Data flags
        public bool IsDate { get; set; }
        public bool IsCurrency { get; set; }
        public bool IsPercentage { get; set; }
    }
}
