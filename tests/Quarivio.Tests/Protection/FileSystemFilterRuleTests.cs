/*
 * Checks how FileSystemFilterEngine picks a rule for a file event. A rule must match both the path
 * pattern and one of its operations, and matching ignores case. When several enabled rules match,
 * the highest priority wins. The engine starts with built-in rules, which the second test relies
 * on, and an added rule can be removed again by its id.
 */
using Quarivio.Core.KernelProtection;
using Xunit;

namespace Quarivio.Tests.Protection
{
    public class FileSystemFilterRuleTests
    {
        /// <summary>
        /// Builds an event with only a path and an operation, the only two fields these checks set.
        /// </summary>
        private static FileSystemEvent Event(string path, FileSystemOperation operation) =>
            new FileSystemEvent { FilePath = path, Operation = operation };

        [Fact]
        public void RuleMatchesTheNamedPathsAndOperationsAndNoOthers()
        {
            var engine = new FileSystemFilterEngine();
            engine.AddRule(new FilterRule
            {
                Id = "locked-docs",
                PathPattern = "*/vault/*.locked",
                Operations = new[] { FileSystemOperation.Write, FileSystemOperation.Create },
                Action = FilterAction.Block,
                Priority = 500,
            });

            Assert.Equal("locked-docs", engine.MatchRule(Event("/home/u/vault/a.locked", FileSystemOperation.Write))?.Id);
            Assert.Equal("locked-docs", engine.MatchRule(Event("/HOME/U/VAULT/B.LOCKED", FileSystemOperation.Create))?.Id);
            Assert.Null(engine.MatchRule(Event("/home/u/vault/a.txt", FileSystemOperation.Write)));
            Assert.Null(engine.MatchRule(Event("/home/u/other/a.locked", FileSystemOperation.Write)));
            Assert.Null(engine.MatchRule(Event("/home/u/vault/a.locked", FileSystemOperation.Delete)));
            Assert.Null(engine.MatchRule(Event("/home/u/vault/a.locked.bak", FileSystemOperation.Write)));

            engine.RemoveRule("locked-docs");
            Assert.Null(engine.MatchRule(Event("/home/u/vault/a.locked", FileSystemOperation.Write)));
        }

        [Fact]
        public void HigherPriorityBuiltInRuleClaimsAnOverlappingPathAndDisabledRulesAreSkipped()
        {
            var engine = new FileSystemFilterEngine();

            // Hive rule (110) before the drivers rule (100); the hosts file falls to the drivers rule (100 > 95).
            Assert.Equal("rule-registry-hives", engine.MatchRule(Event(@"C:\Windows\System32\config\SAM", FileSystemOperation.Write))?.Id);
            Assert.Equal("rule-system32-drivers", engine.MatchRule(Event(@"C:\Windows\System32\drivers\etc\hosts", FileSystemOperation.Write))?.Id);
            // The temp rule fires on Create of an executable but not on Read of the same file.
            Assert.Equal("rule-temp-exec", engine.MatchRule(Event(@"C:\Users\u\AppData\Local\Temp\x.exe", FileSystemOperation.Create))?.Id);
            Assert.Null(engine.MatchRule(Event(@"C:\Users\u\AppData\Local\Temp\x.exe", FileSystemOperation.Read)));

            // A disabled rule is skipped even with priority 1000 and a catch-all pattern.
            engine.AddRule(new FilterRule { Id = "off", PathPattern = "*", Priority = 1000, Enabled = false });
            Assert.Equal("rule-registry-hives", engine.MatchRule(Event(@"C:\Windows\System32\config\SAM", FileSystemOperation.Write))?.Id);
        }
    }
}
