/*
 * Checks that UsernameIdentity.TryNormalize accepts names made of characters assigned in the
 * Unicode 3.2 repertoire, across several scripts, and refuses names that hold a later-assigned
 * character or a noncharacter.
 */
using Quarivio.Identity;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class UsernameRepertoireTests
    {
        [Theory]
        [InlineData("Ölaf", true)]
        [InlineData("José.García", true)]
        [InlineData("\u4E2D\u6587", true)]
        [InlineData("user\u0221", false)]          // assigned only from Unicode 4.0
        [InlineData("smile\U0001F600", false)]     // assigned only from Unicode 6.1
        [InlineData("bad\uFDD0", false)]           // noncharacter
        public void NamesAreCheckedAgainstTheUnicode32Repertoire(string name, bool accepted)
        {
            Assert.Equal(accepted, UsernameIdentity.TryNormalize(name, out _, out _));
        }
    }
}
