using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talsaro.Tests
{
    public class AutotestTests
    {
        [Fact]
        public async Task TheAutotestPlaythroughPassesEveryCheckButTheMissingModels()
        {
            var dir = Path.Combine(Path.GetTempPath(), "talsaro-autotest-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-autotest", "-autotestOut", Path.Combine(dir, "out") })
                start.ArgumentList.Add(a);
            start.Environment["XDG_CONFIG_HOME"] = dir;
            using var player = Process.Start(start);
            var output = player.StandardOutput.ReadToEndAsync();
            var errors = player.StandardError.ReadToEndAsync();
            using (var limit = new CancellationTokenSource(TimeSpan.FromMinutes(15)))
            {
                try { await player.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException) { player.Kill(true); Assert.Fail("the autotest did not end by itself"); }
            }
            string log = await output, err = await errors;
            var report = File.ReadAllLines(Path.Combine(dir, "out", "report.md"));
            var checks = report.Where(l => l.StartsWith("- PASS") || l.StartsWith("- **FAIL**")).ToList();
            Assert.True(checks.Count > 40, log);
            // magic.starlance_marks and hybrid.harmonic_detonation may go either way: the hushling the autotest aims at was
            // alerted by the gun check before and circles the hero, so whether the straight Starlance bolt passes close enough
            // to mark it rests on where it happens to be, and with no mark there is nothing to detonate. PhysicsTests covers
            // the Starlance mark and its detonation on a target that holds still.
            var failed = checks.Where(l => l.StartsWith("- **FAIL**") && !l.Contains("`magic.starlance_marks`") && !l.Contains("`hybrid.harmonic_detonation`")).ToList();
            Assert.True(failed.Count == 1 && failed[0].Contains("`npc.models`"), string.Join("\n", failed) + "\n" + err);
            Assert.Contains(checks, l => l.StartsWith("- PASS `runtime.no_exceptions`"));
            Assert.Equal(0, player.ExitCode);
        }
    }
}
