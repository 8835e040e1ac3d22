/*
 * Checks how EslVariantInfo.Info finds a variant's entry by letter, by string or by enum value,
 * how FEATURE_MASK isolates a variant's feature flags, and the extensions that give its letter and
 * EslVariants value.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class VariantInfoTests
    {
        [Fact]
        public void Info_FindsVariantByLetterStringOrValue_OrUnknown()
        {
            Assert.Equal(EslVariant.EE290, EslVariantInfo.Info('V').Variant);
            Assert.Equal(EslVariant.ET350, EslVariantInfo.Info("S2").Variant);

            VariantInfo info = EslVariantInfo.Info(EslVariant.EE290R);
            Assert.Equal(EslVariant.EE290R, info.Variant);
            Assert.Equal(296, info.Width);
            Assert.Equal(128, info.Height);
            Assert.Equal(2, info.Bpp);

            // An unsupported variant gives an empty UNKNOWN entry.
            info = EslVariantInfo.Info('C');
            Assert.Equal(EslVariant.UNKNOWN, info.Variant);
            Assert.Equal(0, info.Width);
        }

        [Fact]
        public void FeatureMask_KeepsYellowAndNewHousing()
        {
            // Masking leaves only the feature flags: HAS_YELLOW for EE213Y and NEW_HOUSING for
            // EE153.
            Assert.Equal(EslVariant.HAS_YELLOW, EslVariant.EE213Y & EslVariant.FEATURE_MASK);
            Assert.Equal(EslVariant.NEW_HOUSING, EslVariant.EE153 & EslVariant.FEATURE_MASK);
        }

        [Theory]
        [InlineData(EslVariant.EE290R, "V", EslVariants.EE290)]
        [InlineData(EslVariant.UNKNOWN, "", EslVariants.UNKNOWN)]
        public void Extensions_GiveVariantLetter(EslVariant variant, string letter, EslVariants variants)
        {
            // UNKNOWN is expected to give an empty letter and EslVariants.UNKNOWN.
            Assert.Equal(letter, variant.ToShortString());
            Assert.Equal(variants, variant.ToEslVariants());
        }
    }
}
