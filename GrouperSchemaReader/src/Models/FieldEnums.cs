/*
 * Two enums classify a field by direction and by owner.
 */
namespace GrouperSchemaReader.Models
{
    public enum FieldDirection
    {
        /// <summary>
        /// Input is zero, so an unset FieldDirection reads as Input.
        /// </summary>
        Input,
        Output
    }

    public enum FieldOwner
    {
        Episode,
        Spell,
        Tariff
    }
}
