// Stand-in for Universal x86 Tuning Utility (UXTU), the host program that loads AutoOC. It does the host's part only:
// holds UXTU's mutex while it runs, creates the monitor and a controller per channel, and once a second applies each
// channel's offset, printing it where UXTU would write it to the hardware.
using System.Runtime.InteropServices;
using AutoOC.Controllers;
using AutoOC.Monitors;

using var mutex = new Mutex(true, "UniversalX86TuningUtility", out var ownsMutex);
using var stop = new ManualResetEventSlim();
Action<PosixSignalContext> onStop = context =>
{
    context.Cancel = true;
    stop.Set();
};
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop);

InstabilityMonitor monitor;
AdaptiveUndervoltController[] controllers;
try
{
    monitor = new InstabilityMonitor();
    controllers = [new(monitor, minOffset: -30, isIgpu: false), new(monitor, minOffset: -30, isIgpu: true)];
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}

string[] channels = ["CPU", "iGPU"];
var printed = new int?[controllers.Length];
do
{
    for (var i = 0; i < controllers.Length; i++)
    {
        try
        {
            var offset = controllers[i].UpdateOffset();
            if (offset != printed[i])
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {channels[i],-4} {offset,4} mV  CPU load {monitor.GetCpuUsagePercent():F0}%");
                printed[i] = offset;
            }

            controllers[i].RecordAppliedOffset(offset);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
while (!stop.Wait(TimeSpan.FromSeconds(1)));

foreach (var controller in controllers)
{
    controller.Dispose();
}

try
{
    monitor.Stop();
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
}

if (ownsMutex)
{
    mutex.ReleaseMutex();
}

return 0;
