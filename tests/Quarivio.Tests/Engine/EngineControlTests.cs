/*
 * Drives the Deception module through EngineControl and checks what ProtectionHealth then reports.
 * The constructor points the settings store at a fresh temporary root, and Dispose switches the
 * module off before deleting that root, so a running module cannot carry over into the next test.
 * ApplyDeceptionSetting first writes the setting, then applies it by field name with the state
 * read back from Current. DeceptionHealth builds the dashboard from a settings snapshot taken
 * together with its generation. The tests cover tier gating, a failed stop that stays Faulted
 * until a stop succeeds, and a timed resume that must finish while another thread reads the
 * dashboard.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core;
using Quarivio.Core.Protection;
using Xunit;

namespace Quarivio.Tests.Engine
{
    // Shares the settings store, so it runs in the settings tests' collection.
    [Collection("Settings")]
    public class EngineControlTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "quarivio-engine-" + Guid.NewGuid().ToString("N"));

        public EngineControlTests()
        {
            Directory.CreateDirectory(_root);
            QuarivioSettings.UseProductRoot(_root);
        }

        public void Dispose()
        {
            // Stopping the module comes first, and its errors are ignored, so the directory can
            // still be removed.
            try { EngineControl.ApplyOne("Deception", false); } catch { }
            try { Directory.Delete(_root, true); } catch { }
        }

        private static EngineApplyResult ApplyDeceptionSetting(bool enabled)
        {
            QuarivioSettings.Update(s => s.DistributedDeceptionEnabled = enabled);
            // The requested state comes from IsEnabled on the settings just updated, so the
            // setting and the applied state cannot drift apart.
            return EngineControl.ApplyByFieldVerified(nameof(QuarivioSettings.DistributedDeceptionEnabled),
                EngineControl.IsEnabled(QuarivioSettings.Current, "Deception"), out _);
        }

        private static EngineHealthEntry DeceptionHealth()
        {
            // The snapshot and its generation come from one call, so the dashboard describes a
            // single consistent settings state.
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out long generation);
            return ProtectionHealth.CaptureDashboard(settings, generation).Find("Deception");
        }

        [Fact]
        public void TheSettingTurnsTheModuleOnAndOffAndHealthReportsItStopped()
        {
            QuarivioSettings.Update(s => s.LicenseTier = (int)LicenseTierLevel.BusinessBasic);

            EngineApplyResult on = ApplyDeceptionSetting(true);
            Assert.True(on.Succeeded, on.Message);
            Assert.True(DistributedDeception.IsRunning);
            // Turning the module on must bring up at least three decoys; turning it off must bring
            // the count back to zero.
            Assert.True(DistributedDeception.ActiveDecoyCount >= 3);

            EngineApplyResult off = ApplyDeceptionSetting(false);
            Assert.True(off.Succeeded, off.Message);
            Assert.False(DistributedDeception.IsRunning);
            Assert.Equal(0, DistributedDeception.ActiveDecoyCount);

            EngineHealthEntry health = DeceptionHealth();
            Assert.Equal(EngineRuntimeState.Off, health.State);
            // With the setting off, health must report the module as both not configured and Off.
            Assert.False(health.IsConfigured);
        }

        [Fact]
        public void AModuleAboveTheTierIsRefusedAndStaysStoppedButCanStillBeTurnedOff()
        {
            // PersonalPro is a tier that must not include Deception, while BusinessBasic in the
            // other tests does.
            QuarivioSettings.Update(s => s.LicenseTier = (int)LicenseTierLevel.PersonalPro);

            EngineApplyResult refused = ApplyDeceptionSetting(true);

            Assert.False(refused.Succeeded);
            Assert.False(DistributedDeception.IsRunning);
            // A refused module reports NotIncluded rather than Off.
            Assert.Equal(EngineRuntimeState.NotIncluded, DeceptionHealth().State);
            // Turning a module off must succeed even when the tier would refuse turning it on.
            Assert.True(ApplyDeceptionSetting(false).Succeeded);
        }

        [Fact]
        public void AStopThatFailedIsReportedAsFaultedUntilAStopSucceeds()
        {
            // Both fields are set in one Update call, so the stored setting already says off when
            // the failure is reported.
            QuarivioSettings.Update(s => { s.LicenseTier = (int)LicenseTierLevel.BusinessBasic; s.DistributedDeceptionEnabled = false; });

            // Records a failed transition for the module with a detail text that must show up in
            // the dashboard entry.
            ProtectionHealth.ReportTransitionFailed("Deception", false, "decoy listener still bound");
            EngineHealthEntry failed = DeceptionHealth();
            Assert.Equal(EngineRuntimeState.Faulted, failed.State);
            Assert.Contains("decoy listener still bound", failed.Detail);

            // Only an explicit stop that succeeds may clear the Faulted state back to Off.
            Assert.True(EngineControl.ApplyOne("Deception", false).Succeeded);
            Assert.Equal(EngineRuntimeState.Off, DeceptionHealth().State);
        }

        [Fact]
        public void ATimedResumeCompletesWhileAnotherThreadReadsThePausedState()
        {
            QuarivioSettings.Update(s => s.LicenseTier = (int)LicenseTierLevel.BusinessBasic);
            PauseProtectionService pause = QuarivioEngine.PauseProtection;
            using var resumed = new ManualResetEventSlim();
            // The handler only signals once the service reports that it is no longer paused.
            pause.StateChanged += (s, e) => { if (!pause.IsPaused) resumed.Set(); };
            // A 300 ms pause whose resume fires on its own, without a call from the test.
            pause.PauseFor(TimeSpan.FromMilliseconds(300));
            // A transition waits on a thread that reads the dashboard, as the clipboard guard waits on the window.
            bool dashboardRead = false;
            EventHandler onChanged = null;
            // The handler unsubscribes itself first, so it runs once. It then blocks the thread
            // that raised Changed for up to 5 s while a worker thread builds the dashboard. If
            // that read needed something the transition still held, the worker would not finish in
            // time and dashboardRead would stay false.
            onChanged = (s, e) => { ProtectionHealth.Changed -= onChanged; dashboardRead = Task.Run(DeceptionHealth).Wait(TimeSpan.FromSeconds(5)); };
            ProtectionHealth.Changed += onChanged;

            // The 60 s limit only guards against a hang; a working resume completes shortly after
            // the 300 ms pause.
            Assert.True(resumed.Wait(TimeSpan.FromSeconds(60)));
            // dashboardRead is true only if the handler ran and the worker's read finished inside
            // its 5 s wait.
            Assert.True(dashboardRead);
        }
    }
}
