using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Tests.Ipc;
using static Sentinel.Tests.GameMode.GameBoostBench;

namespace Sentinel.Tests.PerformanceLab;

public sealed class GpuLoadGeneratorTests
{
    [Fact]
    public async Task Without_direct3d_the_generator_reports_itself_unavailable_through_the_probe()
    {
        using var generator = new GpuComputeLoadGenerator();
        var handler = new GpuLoadGeneratorProbeIpcHandler(generator, new GameBoostIpcHandlerTests.FailingRuntime());

        JsonElement started = Payload(await Send(handler.HandleAsync, "gpu-load-probe.start", new { workload = "mixed" }));
        Assert.False(started.GetProperty("Success").GetBoolean());
        Assert.False(started.GetProperty("IsAvailable").GetBoolean());
        Assert.False(generator.IsRunning);
        Assert.Equal("AdapterSelection", started.GetProperty("Stage").GetString());
        Assert.StartsWith("[AdapterSelection]", started.GetProperty("Reason").GetString());
    }

    [Theory]
    [InlineData(80.0, 1, 126, true)]
    [InlineData(88.0, 1, 109, true)]
    [InlineData(92.0, 1, 100, true)]
    [InlineData(97.0, 1, 92, true)]
    [InlineData(99.0, 1, 85, true)]
    [InlineData(80.0, 0, 100, false)]
    [InlineData(null, 1, 100, false)]
    public void The_regulator_moves_the_batches_once_per_new_sample_towards_90_95_percent(double? load, int sampleSecond, int batch, bool corrected)
    {
        var last = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var result = GpuLoadRegulator.Apply(100, 100, load, last.AddSeconds(sampleSecond), last);
        Assert.Equal((batch, batch, corrected), (result.CoreBatch, result.MemoryBatch, result.Corrected));
    }
}
