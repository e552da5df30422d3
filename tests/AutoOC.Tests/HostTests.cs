/*
 * Runs the UXTU host program as a child process and checks it only from outside, through its
 * console lines, exit code and the state files it leaves behind.
 */
using System.Collections.Concurrent;

namespace AutoOC.Tests;

[Collection("Host")]
public sealed class HostTests
{
    [Fact]
    public void The_host_applies_both_channels_and_exits_cleanly_on_sigterm()
    {
        using var rig = new Rig();
        var output = new ConcurrentQueue<string>();
        var host = Rig.StartHost(rig.Folder, output);

        // Two offset lines mean both channels have printed once. The collected output becomes the
        // failure message.
        Assert.True(Rig.Until(() => output.Count(line => line.Contains(" mV  CPU load ")) >= 2), string.Join('\n', output));
        Rig.Terminate(host);

        Assert.Equal(0, host.ExitCode);
        // There is one state file per channel, and each is marked as a clean exit after SIGTERM.
        var states = Directory.GetFiles(rig.StateFolder, "uv_state_*.json");
        Assert.Equal(2, states.Length);
        Assert.All(states, state => Assert.Contains("\"CleanExit\":true", File.ReadAllText(state)));
    }

    [Fact]
    public void Without_the_host_the_library_refuses()
    {
        using var rig = new Rig();
        var output = new ConcurrentQueue<string>();

        // Alone among its own processes, as `dotnet UniversalX86TuningUtility.dll` the program is not UXTU.
        var host = Rig.StartHost(rig.Folder, output, "unshare", "--pid", "--fork", "--mount-proc", "dotnet", Rig.HostProgram + ".dll");

        // With unshare the program gets its own PID namespace and /proc. Its controllers'
        // constructors throw, and the host prints the message and returns 1.
        Assert.True(host.WaitForExit(30_000));
        // Waiting without a timeout also waits for the redirected output to drain, so the refusal
        // line is in the queue before the assert.
        host.WaitForExit();
        Assert.Equal(1, host.ExitCode);
        Assert.Contains("Host application not detected.", output);
    }
}
