using System;
using System.IO;
using System.Security.Cryptography;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class SelfTrustTests
    {
        /// <summary>
        /// The test host is a process, image and set of files that are not the program's own
        /// build, so nothing about it may count as self.
        /// </summary>
        [Fact]
        public void AProcessThatIsNotTheProgramsOwnBuildIsNeverSelf()
        {
            SelfTrust.EnsureInitialized();

            Assert.False(SelfTrust.HasVerifiedOwnIdentity);
            Assert.False(string.IsNullOrEmpty(SelfTrust.InitializationError));
            Assert.False(SelfTrust.IsSelfProcess(Environment.ProcessId));

            string programAssembly = typeof(SelfTrust).Assembly.Location;
            Assert.False(SelfTrust.IsSelfPath(programAssembly));
            Assert.False(SelfTrust.IsSelfHash(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(programAssembly)))));
            Assert.False(SelfTrust.IsSelfCommandLine("\"" + Environment.ProcessPath + "\" --tray"));
        }
    }
}
