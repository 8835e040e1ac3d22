/*
 * Turns a label variant into a letter. The value is masked with VARIANT_MASK and ORed with 0x40,
 * so a masked value of 1 gives 0x41, 'A'. UNKNOWN is checked first and maps to an empty string or
 * to EslVariants.UNKNOWN.
 */
namespace Mivanix.EslControl
{
    // Extentions to display Variant as a character
    public static class Extensions
    {
        public static string ToShortString (this EslVariant variant)
        {
            if ( variant == EslVariant.UNKNOWN ) return "";
            return ( (char)( (ushort)( variant & EslVariant.VARIANT_MASK ) | 0x40 ) ).ToString() ?? "";
        }

        public static EslVariants ToEslVariants ( this EslVariant variant )
        {
            if ( variant == EslVariant.UNKNOWN ) return EslVariants.UNKNOWN;
            return (EslVariants)( (ushort)( variant & EslVariant.VARIANT_MASK ) | 0x40 );
        }
    }
}
