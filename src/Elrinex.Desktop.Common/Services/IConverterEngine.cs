using System;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Chooses which stream LoadModel attaches a model to. Outgoing is 0, so a default
    /// StreamDirection is Outgoing.
    /// </summary>
    public enum StreamDirection
    {
        Outgoing,
        Incoming
    }

    /// <summary>
    /// An interface for converter engine that uses AI model to adjust voice streams.
    /// </summary>
    public interface IConverterEngine
    {
        /// <summary>
        /// Configures the engine before loading any models.  Returns itself (builder pattern).
        /// </summary>
        /// <param name="modelsDir">
        /// Directory where converter engine will load the models from.
        /// The modelsDir will be folder path containing models (such as *.dat) file.
        /// </param>
        /// <param name="logsDir">
        /// Directory where log messages from converter engine will be written to.
        /// </param>
        /// <param name="productType">AT or NC</param>
        IConverterEngine Initialize(string modelsDir, string logsDir, string productType);

        /// <summary>
        /// Configures the wav streaming processing.
        /// </summary>
        /// <param name="sampleRate">Sample rate for the streaming wav data.</param>
        /// <param name="framesPerBuffer">Frame size for the streaming wav data.</param>
        /// <param name="isIncomingSynthesisAbilityEnabled">Option for Adding incoming noise to the pipeline</param>
        IConverterEngine Configure(uint sampleRate, uint framesPerBuffer, bool isIncomingSynthesisAbilityEnabled);

        /// <summary>
        /// Starts the stream processing pipeline
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the stream processing pipeline
        /// </summary>
        void Stop();

        /// <summary>
        /// Shuts the engine down and releases any resources.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Returns if the pipeline is running, basically this has been started and hasn't been stopped.
        /// </summary>
        bool IsPipelineRunning();
        /// <summary>
        /// Direction-specific variants of IsPipelineRunning, so each stream direction can be
        /// queried on its own.
        /// </summary>
        bool IsOutgoingPipelineRunning();
        bool IsIncomingPipelineRunning();

        /// <summary>
        /// Fake whether the pipeline is running for testing purposes.
        /// </summary>
        void SetPipelineRunningForTests(bool isPipelineRunning);

        /// <summary>
        /// Returns metadata from a DAT model file.
        /// </summary>
        /// <param name="modelFileName">Name of the file containing data</param>
        /// <returns>String with metadata from a single model</returns>
        string GetModelMetadata(string modelFileName);

        /// <summary>
        /// Loads a model that will be converted into a transformer.
        /// </summary>
        /// <param name="modelFileName">Name of the file containing the model</param>
        /// <param name="modelKey">A unique key assigned to this model, that can be used when referencing this model.</param>
        /// <returns>the instance of the engine</returns>
        IConverterEngine LoadModel(string modelFileName, string modelKey, StreamDirection dir);

        /// <summary>
        /// Turns voice synthesis on/off
        /// </summary>
        /// <returns>the instance of the engine</returns>
        IConverterEngine EnableSynthesis(bool enableSynthesis);
        /// <summary>
        /// Query for the flag set by EnableSynthesis; EnableIncomingStreamSynthesis has its own
        /// flag and its own query.
        /// </summary>
        bool IsSynthesisEnabled();

        /// <summary>
        /// Turns voice synthesis on for the additional stream
        /// </summary>
        /// <returns>the instance of the engine</returns>
        IConverterEngine EnableIncomingStreamSynthesis(bool enableSynthesis);
        bool IsIncomingStreamSynthesisEnabled();

        /// <summary>
        /// Apply the algorithm & model to an input wav file, without sending the output to the audio
        /// driver or the processed samples buffer.
        /// </summary>
        /// <param name="inputWavFilePath">Path to input file</param>
        /// <param name="outputWavFilePath">Path to output file</param>
        void TranscodeDirectly(string inputWavFilePath, string outputWavFilePath);

        /// <summary>
        /// Turns latency monitoring on/off
        /// </summary>
        /// <param name="enableLatencyMonitor">true to enable, false to disable</param>
        /// <param name="latencyWavFilePath">Path to wav file that is used for calculating latency</param>
        /// <returns>the instance of the engine</returns>
        IConverterEngine EnableLatencyMonitor(bool enableLatencyMonitor, string latencyWavFilePath);

        /// <summary>
        /// Returns the current running average of processing latency
        /// </summary>
        float GetLatencyRunningAverage();

        /// <summary>
        /// Returns the count of the number of samples processed by the ConverterEngine,
        /// since the last time this method it was called
        /// </summary>
        uint GetAndResetLatestProcessSamplesCount();

        /// <summary>
        /// Returns the current running count of number of times samples were dropped by
        /// the ConverterEngine, and optionally resets the count.
        /// </summary>
        uint GetDroppedFramesCount(bool resetCount);

        /// <summary>
        /// Returns the current running count of number of times samples were dropped by
        /// the Incoming stream of the ConverterEngine, and optionally resets the count.
        /// </summary>
        uint GetDroppedFramesCountIncomingFlow(bool resetCount);

        /// <summary>
        /// Specifies the device that will be the converter engine's signal input
        /// </summary>
        IConverterEngine UseInputDevice(string inputDeviceId);
        /// <summary>
        /// Specifies the device that will be the converter engine's signal output
        /// </summary>
        IConverterEngine UseOutputDevice(string outputDeviceId);

        /// <summary>
        /// Specifies the file path of the 16-bit PCM wav file that will be used as input to the engine
        /// </summary>
        /// <param name="inputWavFilePath">Path to wav file to use as input for the engine</param>
        /// <param name="enableLooping">True to loop at end of file, false to not.</param>
        /// <returns>the instance of the engine</returns>
        IConverterEngine UseWavFileInput(string inputWavFilePath, bool enableLooping = false);


        /// <summary>
        /// These return the engine so they chain like the other builder calls. They decide whether
        /// samples before and after synthesis are kept in the buffers that the Clear and Save
        /// methods below act on.
        /// </summary>
        IConverterEngine ShouldStorePreSynthesisToBuffer(bool shouldStore);
        IConverterEngine ShouldStorePostSynthesisToBuffer(bool shouldStore);

        /// <summary>
        /// Each clear acts only on its own buffer; the pre-synthesis and post-synthesis buffers are
        /// handled separately.
        /// </summary>
        void ClearPreSynthesisBuffer();
        void ClearPostSynthesisBuffer();

        /// <summary>
        /// Writes the matching buffer's samples to a wav file at wavFilePath.
        /// </summary>
        void SavePreSynthesisBufferToWavFile(string wavFilePath);
        void SavePostSynthesisBufferToWavFile(string wavFilePath);

        /// <summary>
        /// Both positions are uint, so in an unchecked context subtracting a larger value wraps
        /// instead of going negative: 5u - 10u gives 4294967291. Compare before subtracting.
        /// </summary>
        uint GetCurrentPosition();
        uint GetMaxPosition();
    }
}
