/*
 * Checks how EnumDisplayAttribute labels enum members, and how EnumDisplayConverter maps members
 * to text and back, using the label when a member has one and the member name when it does not.
 */
using System;
using NUnit.Framework;
using PixelDL.Attributes;
using PixelDL.Enums;

namespace PixelDL.Tests
{
    public class EnumDisplayTests
    {
        [Test]
        public void GetDisplayNamesListsEveryLabelledMemberWithItsText()
        {
            var names = EnumDisplayAttribute.GetDisplayNames<WebSite>();

            // Comparing with the member count asserts that every WebSite member carries a label,
            // so a new unlabelled member fails here.
            Assert.That(names, Has.Count.EqualTo(Enum.GetValues(typeof(WebSite)).Length));
            Assert.That(names[WebSite.Open2Channel], Is.EqualTo("お-ぷん2ちゃんねる"));
        }

        [Test]
        public void GetDisplyNameGivesTheTextOrEmptyForAnUnlabelledMember()
        {
            Assert.That(EnumDisplayAttribute.GetDisplyName(FileSaveActionType.Rename), Is.EqualTo("違う名前で保存"));
            // An unlabelled member gives an empty string from GetDisplyName, while the converter
            // falls back to the member name, as the Gif case below expects.
            Assert.That(EnumDisplayAttribute.GetDisplyName(Extension.Png), Is.Empty);
        }

        [Test]
        public void ConverterTurnsMembersIntoTextAndBack()
        {
            var converter = new EnumDisplayConverter(typeof(WebSite));

            Assert.That(converter.ConvertTo(WebSite.FiveChannel, typeof(string)), Is.EqualTo("5ちゃんねる"));
            Assert.That(converter.ConvertFrom("Instagram画像検索"), Is.EqualTo(WebSite.InstagramSearchKeyword));
            Assert.That(new EnumDisplayConverter(typeof(Status)).ConvertTo(Status.Ended, typeof(string)), Is.EqualTo("終了"));
            Assert.That(new EnumDisplayConverter(typeof(Extension)).ConvertTo(Extension.Gif, typeof(string)), Is.EqualTo("Gif"));
        }

        [Test]
        public void ConverterParsesMemberNamesAndRejectsUnknownText()
        {
            var converter = new EnumDisplayConverter(typeof(WebSite));

            // ConvertFrom accepts the plain member name as well as the label, and text matching
            // neither must throw ArgumentException.
            Assert.That(converter.ConvertFrom("Pixiv"), Is.EqualTo(WebSite.Pixiv));
            Assert.Throws<ArgumentException>(() => converter.ConvertFrom("存在しないサイト"));
        }
    }
}
