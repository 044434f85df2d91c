/*
 * Wraps a native voice conversion library behind IConverterEngine, and every public method
 * forwards its arguments to one P/Invoke export through NativeMethods.Invoke. Invoke reads the
 * returned pointer as an ANSI error message and throws ConverterEngineException when the message
 * is non-empty, so a native failure surfaces as a managed exception instead of a return code.
 * Setup methods return this so calls can be chained, and query methods hand a local to the export
 * as an out parameter and return it once the call succeeds. Start raises the whole process to High
 * priority before the native start, and Stop and Shutdown put it back to Normal after their native
 * call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services.Impl;

public class ConverterEngine : IConverterEngine
{
    public void ClearPostSynthesisBuffer()
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_ClearPostSynthesisBuffer());
    }

    public void ClearPreSynthesisBuffer()
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_ClearPreSynthesisBuffer());
    }

    /// <summary>
    /// The application name from AppStringConstants is passed as the native regKeyName argument, so
    /// callers supply only the directories and product type.
    /// </summary>
    public IConverterEngine Initialize(string modelsDir, string logsDir, string productType)
    {
        NativeMethods.Invoke(() =>
            NativeMethods.ConverterEngine_Initialize(modelsDir, logsDir, AppStringConstants.AppName, productType));
        return this;
    }

    /// <summary>
    /// Sample rate and frames per buffer are forwarded unchanged as unsigned values; no range check
    /// happens on the managed side.
    /// </summary>
    public IConverterEngine Configure(uint sampleRate, uint framesPerBuffer, bool isIncomingSynthesisAbilityEnabled)
    {
        NativeMethods.Invoke(() =>
            NativeMethods.ConverterEngine_Configure(sampleRate, framesPerBuffer, isIncomingSynthesisAbilityEnabled));
        return this;
    }

    public IConverterEngine EnableLatencyMonitor(bool enableLatencyMonitor, string latencyWavFilePath)
    {
        NativeMethods.Invoke(() =>
            NativeMethods.ConverterEngine_EnableLatencyMonitor(enableLatencyMonitor, latencyWavFilePath));
        return this;
    }

    public IConverterEngine EnableSynthesis(bool enableSynthesis)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_EnableSynthesis(enableSynthesis));
        return this;
    }

    public bool IsSynthesisEnabled()
    {
        var isSynthesisEnabled = false;
        // The lambda captures the local, so the native out write lands in isSynthesisEnabled; if
        // the export reports an error, Invoke throws and the initial false is never returned.
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_IsSynthesisEnabled(out isSynthesisEnabled));
        return isSynthesisEnabled;
    }

    public IConverterEngine EnableIncomingStreamSynthesis(bool enableSynthesis)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_EnableIncomingStreamSynthesis(enableSynthesis));
        return this;
    }

    public bool IsIncomingStreamSynthesisEnabled()
    {
        var isSynthesisEnabled = false;
        NativeMethods.Invoke(() =>
            NativeMethods.ConverterEngine_IsIncomingStreamSynthesisEnabled(out isSynthesisEnabled));
        return isSynthesisEnabled;
    }

    /// <summary>
    /// The count comes back through the out parameter; any reset is done inside the native export,
    /// not here.
    /// </summary>
    public uint GetAndResetLatestProcessSamplesCount()
    {
        var count = 0U;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetAndResetLatestProcessSamplesCount(out count));
        return count;
    }

    public uint GetCurrentPosition()
    {
        var currentPosition = 0U;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetCurrentPosition(out currentPosition));
        return currentPosition;
    }

    /// <summary>
    /// resetCount is forwarded as is, so the managed side keeps no copy of the counter.
    /// </summary>
    public uint GetDroppedFramesCount(bool resetCount)
    {
        var count = 0U;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetDroppedFramesCount(out count, resetCount));
        return count;
    }

    public uint GetDroppedFramesCountIncomingFlow(bool resetCount)
    {
        var count = 0U;
        NativeMethods.Invoke(() =>
            NativeMethods.ConverterEngine_GetDroppedFramesCountIncomingFlow(out count, resetCount));
        return count;
    }

    public float GetLatencyRunningAverage()
    {
        var runningAverage = 0F;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetLatencyRunningAverage(out runningAverage));
        return runningAverage;
    }

    public uint GetMaxPosition()
    {
        var maxPosition = 0U;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetMaxPosition(out maxPosition));
        return maxPosition;
    }

    /// <summary>
    /// Uses two native calls: the first reports how long the metadata is, the second fills a buffer
    /// of that size.
    /// </summary>
    public string GetModelMetadata(string modelFileName)
    {
        var metadataLength = 0;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetModelMetadataLength(modelFileName, out metadataLength));
        // A negative length from the native side would make the StringBuilder constructor throw
        // ArgumentOutOfRangeException before the second native call.
        var sb = new StringBuilder(metadataLength);
        // sb.Capacity is passed instead of metadataLength; it is at least the requested length, so
        // the native side gets the real size of the buffer it may write into.
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_GetModelMetadata(modelFileName, sb, sb.Capacity));
        return sb.ToString();
    }

    public IConverterEngine LoadModel(string modelFileName, string modelKey, StreamDirection dir)
    {
        // The StreamDirection value crosses the boundary as its numeric value cast to uint, so the
        // enum's numbering must match what the native export expects.
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_LoadModel(modelFileName, modelKey, (uint)dir));
        return this;
    }

    public void SavePostSynthesisBufferToWavFile(string wavFilePath)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_SavePostSynthesisBufferToWavFile(wavFilePath));
    }

    public void SavePreSynthesisBufferToWavFile(string wavFilePath)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_SavePreSynthesisBufferToWavFile(wavFilePath));
    }

    public IConverterEngine ShouldStorePostSynthesisToBuffer(bool shouldStore)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_ShouldStorePostSynthesisToBuffer(shouldStore));
        return this;
    }

    public IConverterEngine ShouldStorePreSynthesisToBuffer(bool shouldStore)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_ShouldStorePreSynthesisToBuffer(shouldStore));
        return this;
    }

    public void Shutdown()
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_Shutdown());
        // Priority is put back to Normal only after the native shutdown returns without error; if
        // it throws, the process keeps its current priority.
        SetProcessPriority(ProcessPriorityClass.Normal);
    }

    public void Start()
    {
        // Priority is raised first, so the native pipeline begins under the High priority class;
        // if the native start then throws, the process stays at High.
        SetProcessPriority(ProcessPriorityClass.High);
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_Start());
    }

    public void Stop()
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_Stop());
        // As in Shutdown, Normal priority is restored only when the native stop succeeds.
        SetProcessPriority(ProcessPriorityClass.Normal);
    }

    public void TranscodeDirectly(string inputWavFilePath, string outputWavFilePath)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_TranscodeDirectly(inputWavFilePath, outputWavFilePath));
    }

    public IConverterEngine UseInputDevice(string inputDeviceId)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_UseInputDevice(inputDeviceId));
        return this;
    }

    public IConverterEngine UseOutputDevice(string outputDeviceId)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_UseOutputDevice(outputDeviceId));
        return this;
    }

    public IConverterEngine UseWavFileInput(string inputWavFilePath, bool enableLooping = false)
    {
        // enableLooping defaults to false, so a caller that omits it plays the file only once,
        // unless the native side does otherwise.
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_UseWavFileInput(inputWavFilePath, enableLooping));
        return this;
    }

    public bool IsPipelineRunning()
    {
        var isRunning = false;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_IsPipelineRunning(out isRunning));
        return isRunning;
    }

    public bool IsIncomingPipelineRunning()
    {
        var isRunning = false;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_IsIncomingPipelineRunning(out isRunning));
        return isRunning;
    }

    public bool IsOutgoingPipelineRunning()
    {
        var isRunning = false;
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_IsOutgoingPipelineRunning(out isRunning));
        return isRunning;
    }

    /// <summary>
    /// Forwards the flag to the native side, so IsPipelineRunning and its siblings can be driven
    /// without a live audio pipeline.
    /// </summary>
    public void SetPipelineRunningForTests(bool isPipelineRunning)
    {
        NativeMethods.Invoke(() => NativeMethods.ConverterEngine_SetPipelineRunningForTests(isPipelineRunning));
    }

    private static void SetProcessPriority(ProcessPriorityClass priority)
    {
        // The Process object is disposed right after use, but the priority class set through it
        // applies to the whole running process, not just the calling thread.
        using var process = Process.GetCurrentProcess();
        process.PriorityClass = priority;
    }

    /// <summary>
    /// Every export returns an IntPtr that is read as an error message, and CharSet.Unicode
    /// marshals string arguments as UTF-16; bool parameters use the default P/Invoke marshaling as
    /// a 4-byte Win32 BOOL.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_Initialize(string modelsDir, string logsDir, string regKeyName, string productType);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_Configure(
            uint sampleRate, uint framesPerBuffer, bool isIncomingSynthesisAbilityEnabled);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_LoadModel(string fileName, string modelKey, uint dir);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetModelMetadataLength(string fileName, out int metadataLength);

        /// <summary>
        /// The LPStr attribute overrides the Unicode charset for this one buffer, so the metadata
        /// is written back as narrow ANSI characters while fileName still goes out as UTF-16.
        /// </summary>
        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetModelMetadata(string fileName,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder metadataBuilder, int metadataLength);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_Shutdown();

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_UseInputDevice(string inputDeviceId);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_UseOutputDevice(string outputDeviceId);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_UseWavFileInput(string wavFilePath, bool enableLooping);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_Start();

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_Stop();

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_TranscodeDirectly(string inputWavFilePath, string outputWavFilePath);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetDroppedFramesCount(out uint count, bool resetCount);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetDroppedFramesCountIncomingFlow(out uint count, bool resetCount);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_EnableSynthesis(bool enableSynthesis);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_IsSynthesisEnabled(out bool isSynthesisEnabled);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_EnableIncomingStreamSynthesis(bool enableSynthesis);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_IsIncomingStreamSynthesisEnabled(out bool isSynthesisEnabled);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_EnableLatencyMonitor(bool enable,
            string latencyWavFilePath);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetLatencyRunningAverage(out float runningAverage);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetAndResetLatestProcessSamplesCount(out uint count);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_ShouldStorePreSynthesisToBuffer(bool shouldStore);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_SavePreSynthesisBufferToWavFile(string wavFilePath);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_ClearPreSynthesisBuffer();

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_ShouldStorePostSynthesisToBuffer(bool shouldStore);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_SavePostSynthesisBufferToWavFile(string wavFilePath);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_ClearPostSynthesisBuffer();

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetMaxPosition(out uint maxPosition);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_GetCurrentPosition(out uint currentPosition);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_IsPipelineRunning(out bool isRunning);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_IsIncomingPipelineRunning(out bool isRunning);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_IsOutgoingPipelineRunning(out bool isRunning);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ConverterEngine_SetPipelineRunningForTests(bool isRunning);

        /// <summary>
        /// These exports report their outcome twice: through the out bool and through the usual
        /// error pointer.
        /// </summary>
        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_JackInVirtualMic(out bool isMicConnected);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_JackInVirtualSpeaker(out bool isSpeakerConnected);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_UnJackVirtualMic(out bool isMicUnjacked);

        [DllImport("VoiceConversionEngine.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_UnJackVirtualSpeaker(out bool isSpeakerUnjacked);

        /// <summary>
        /// Taking a Func instead of a pointer lets callers wrap each export in a lambda that
        /// captures their out locals, and keeps error checking in one place.
        /// </summary>
        internal static void Invoke(Func<IntPtr> nativeMethod)
        {
            // The native call runs on the calling thread; nothing here serializes concurrent calls
            // into the library.
            var result = nativeMethod();
            ThrowIfFailed(result);
        }

        internal static void ThrowIfFailed(IntPtr result)
        {
            // Marshal.PtrToStringAnsi returns null for IntPtr.Zero, so a zero pointer means
            // success. For example, a pointer to the text "model missing" becomes a
            // ConverterEngineException with that message.
            var error = Marshal.PtrToStringAnsi(result);

            // An empty string is treated like a null pointer, so a native side that returns ""
            // still counts as success.
            if (!string.IsNullOrEmpty(error))
            {
                throw new ConverterEngineException(error);
            }
        }
    }
}
