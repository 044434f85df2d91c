/*
 * Tests drive AudioPipelineService and AudioDeviceService against stubbed dependencies and check
 * what the services ask of those stubs. The Pipeline helper builds one pipeline with a recording
 * converter-engine stub, fixed input and output devices, a licence flag and an optional model-load
 * failure, and it collects pipeline error messages from a private messenger. The pipeline tests
 * call Restart and then read the engine's recorded calls. The device test gives AudioDeviceService
 * a device list, per-role defaults and a saved device, runs Initialize then Dispose, and reads
 * which input device it selected.
 */
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog.Core;

namespace Elrinex.Tests.Common;

/// <summary>The voice pipeline over a stub converter engine (the native engine is Windows-only) and the input device
/// choice over a stub device discovery (Core Audio).</summary>
public class AudioTests
{
    /// <summary>
    /// Returns the pipeline, the engine stub and the list of error texts. The stub's Calls list
    /// records each engine call by name and arguments, in order. When loadError is given, LoadModel
    /// throws an InvalidOperationException with that text, so Restart fails while loading the
    /// model.
    /// </summary>
    private static (AudioPipelineService Pipeline, Stub<IConverterEngine> Engine, List<string> Errors) Pipeline(bool activated, string? loadError = null)
    {
        var (engine, engineStub) = Stub<IConverterEngine>.Create();
        if (loadError != null) engineStub.On["LoadModel"] = _ => throw new InvalidOperationException(loadError);
        // The device stub answers only the two selected-device getters, keyed by the get_ accessor
        // names of the properties.
        var devices = Stub<IAudioDeviceService>.Of(new()
        {
            ["get_SelectedInputDevice"] = _ => new AudioDeviceInfo { DeviceId = "mic", Name = "Headset" },
            ["get_SelectedOutputDevice"] = _ => new AudioDeviceInfo { DeviceId = "speaker", Name = "Speakers" }
        });
        var errors = new List<string>();
        var messenger = new StrongReferenceMessenger();
        // The list itself is registered as the recipient, and each error message's text is
        // appended to it.
        messenger.Register<AudioPipelineErrorMessage>(errors, (_, m) => errors.Add(m.Message));
        var process = Stub<IProcessWrapper>.Create().Object;
        // Availability comes from a real SynthesisAvailabilityService over the same device stub,
        // so the activated flag reaches the pipeline through that service and not through a stub
        // answer.
        var pipeline = new AudioPipelineService(Logger.None, engine, Stub<IModelService>.Of(new() { ["get_SelectedVoice"] = _ => new VoiceInfo { FileName = "voice.h5" } }),
            devices, new SynthesisAvailabilityService(devices) { IsUserActivated = activated }, Stub<ICommonSettings>.Create().Object,
            Stub<IMachineInfoService>.Create().Object, Stub<ITelemetryService>.Create().Object, messenger, Stub<IAudioDiscoveryService>.Create().Object,
            Stub<IPerformanceCounterService>.Create().Object, Stub<IProcessSamplesMonitor>.Create().Object, Stub<IModelLocationService>.Create().Object,
            Stub<IProcessFactory>.Of(new() { ["GetCurrentProcess"] = _ => process }), new NullThreadDispatcher());
        return (pipeline, engineStub, errors);
    }

    [Theory]
    [InlineData(false, false, false)] // the licence rule: no synthesis for a user who is not activated
    [InlineData(true, true, true)]
    public void Pipeline_starts_with_synthesis_only_for_an_activated_user(bool activated, bool synthesis, bool incoming)
    {
        // Both cases request synthesis, so only activation decides the expected EnableSynthesis
        // argument. The asserts read the last call of each kind, so earlier calls do not matter,
        // but Start must be the final engine call.
        var (pipeline, engine, errors) = Pipeline(activated);
        pipeline.IsSynthesisEnabled = true;
        pipeline.IsIncomingSynthesisEnabled = incoming; // incoming synthesis as the user set it
        pipeline.IsIncomingSynthesisAbilityEnabled = true;

        pipeline.Restart();

        Assert.Equal(synthesis, engine.Calls.Last(c => c.Name == "EnableSynthesis").Args[0]);
        Assert.Equal(incoming, engine.Calls.Last(c => c.Name == "EnableIncomingStreamSynthesis").Args[0]);
        Assert.Equal("Start", engine.Calls[^1].Name);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("Pa_OpenStream failed", 5)] // retried, then reported
    [InlineData("invalid hdf5 id", 1)] // a corrupted model: reported without a retry
    public void A_failing_pipeline_start_is_retried_then_reported(string error, int attempts)
    {
        // Either error ends in exactly one error message and no Start call. Only the number of
        // LoadModel attempts differs between the two cases.
        var (pipeline, engine, errors) = Pipeline(activated: true, error);

        pipeline.Restart();

        Assert.Equal(attempts, engine.Calls.Count(c => c.Name == "LoadModel"));
        Assert.Single(errors);
        Assert.DoesNotContain(engine.Calls, c => c.Name == "Start");
        Assert.False(pipeline.IsAudioPipelineRunning); // a later start tries again
    }

    /// <summary>
    /// The name doubles as the id, so the expected device can be compared by Name alone.
    /// </summary>
    private static AudioDeviceInfo Device(string name) => new() { DeviceId = name, Name = name };

    [Theory]
    [InlineData("Microphone Array,Line In,Headset", "Headset", "Line In", "Line In")] // the saved device first
    [InlineData("Microphone Array,Line In,Headset", "Headset", null, "Headset")] // then the Windows default
    [InlineData("Microphone Array,Line In,Headset", "Elrinex Microphone", null, "Line In")] // never Elrinex's own: any supported device
    [InlineData("Microphone Array,HD Webcam", "Microphone Array", null, "HD Webcam")] // none supported: the communications default
    public void Device_choice_takes_the_input_device_by_its_priority_rules(string devices, string windowsDefault, string? saved, string expected)
    {
        // GetDefaultInputDevice is answered by role. The multimedia role returns the case's
        // Windows default, and any other role returns HD Webcam, which the last case expects as
        // the fallback. No USB devices are reported.
        var discovery = Stub<IAudioDiscoveryService>.Of(new()
        {
            ["GetAudioDevices"] = _ => devices.Split(',').Select(Device).ToList(),
            ["GetDefaultInputDevice"] = args => (Role)args[0]! == Role.Multimedia ? Device(windowsDefault) : Device("HD Webcam"),
            ["GetUsbInputDevices"] = _ => Array.Empty<MMDevice>()
        });
        var settings = Stub<ICommonSettings>.Of(new() { ["get_InputDevicePrimary"] = _ => saved == null ? null : Device(saved) });
        var service = new AudioDeviceService(new NullThreadDispatcher(), Logger.None, settings, new StrongReferenceMessenger(), discovery,
            Stub<ITelemetryService>.Create().Object, Stub<IAppTimingService>.Create().Object, Stub<IMMNotificationClientWrapper>.Create().Object);

        // The selection is read after Dispose, so the test expects Dispose to leave
        // SelectedInputDevice in place.
        service.Initialize();
        service.Dispose();

        Assert.Equal(expected, service.SelectedInputDevice.Name);
    }
}
