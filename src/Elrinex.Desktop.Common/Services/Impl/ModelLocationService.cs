/*
 * Finds voice model files in the models folder and turns the metadata the converter engine reports
 * for each one into VoiceInfo records. GetModelsForSpecialization loads a specialization once and
 * keeps the result in _voices, while GetAllVoices rescans every model file on each call. Both use
 * LoadModels, which stops at the first file whose metadata cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl
{
    /// <summary>
    /// Locations and access to AI model files.
    /// </summary>
    [SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable")]
    public class ModelLocationService : IModelLocationService
    {
        private readonly ILogger _logger;
        private readonly ICommonSettings _settings;
        private readonly IConverterEngine _converterEngine;

        /// <summary>
        /// Entries are written only after a successful load and stay for the lifetime of the
        /// instance; callers get the cached array itself.
        /// </summary>
        private Dictionary<VoiceProcessingSpecialization, VoiceInfo[]> _voices = new Dictionary<VoiceProcessingSpecialization, VoiceInfo[]>();

        public ModelLocationService(ILogger logger, ICommonSettings settings, IConverterEngine converterEngine)
        {
            _logger = logger;
            _settings = settings;
            _converterEngine = converterEngine;
        }

        public string GetModelsPath() => _settings.ModelsPath;

        public VoiceInfo[] GetAllVoices()
        {
            return LoadModels("*");
        }

        /// <summary>
        /// Returns all voices that may be selected by the user.
        /// </summary>
        /// <returns>An array of VoiceInfo containing all voices that may be selected, empty if there is no valid combination.</returns>
        public VoiceInfo[] GetModelsForSpecialization(VoiceProcessingSpecialization specialization)
        {
            if (_voices.TryGetValue(specialization, out var voices))
            {
                return voices;
            }

            // If SpecializationToFilenameDisplay gives "X", this scans for "*.all.X.hdf5".
            var selectedVoices = LoadModels(_settings.SpecializationToFilenameDisplay(specialization).ToString());
            _voices[specialization] = selectedVoices;
            return selectedVoices;
        }

        /// <summary>
        /// The pattern goes between ".all." and ".hdf5", so "*" matches every model file. A missing
        /// folder makes Directory.GetFiles throw outside the try, so that error does not become a
        /// LoadModelException.
        /// </summary>
        private VoiceInfo[] LoadModels(string pattern)
        {
            // models folder contains both models variant (.all.hdf5) and .ext files. Using *.hdf5 by mistake may cause double loading. Hence using *.all.hdf5
            var files = Directory.GetFiles(GetModelsPath(), "*.all." + pattern + ".hdf5");

            var models = new List<VoiceInfo>();
            foreach (var path in files)
            {
                try
                {
                    // The engine is queried by bare file name. A null deserialization result adds
                    // no voices, yet the file is still logged as loaded.
                    var json = _converterEngine.GetModelMetadata(Path.GetFileName(path));
                    var modelMetadata = JsonSerializer.Deserialize<ModelFileMetadata>(json);
                    if (modelMetadata != null)
                    {
                        foreach (KeyValuePair<string, VoiceInfo> modelData in modelMetadata.Models)
                        {
                            var vInfo = modelData.Value;
                            vInfo.ModelKey = modelData.Key;
                            vInfo.FileName = Path.GetFileName(path);
                            // AC models get 400 frames per buffer, all others 800.
                            vInfo.FramesPerBuffer = vInfo.Specialization == VoiceProcessingSpecialization.AC ? 400U : 800;
                            models.Add(vInfo);
                        }
                    }

                    _logger.Information($"Voice Loaded from: {path}");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"LoadModels() failed: {ex.Message}");
                    // One unreadable file aborts the whole load: voices from earlier files are
                    // dropped and nothing is cached.
                    throw new LoadModelException(path, GetType().Name);
                }

                // This sits inside the loop, so it logs the running total after each file.
                _logger.Information($"LoadModels() Completed.  Number of Models: {models.Count}");
            }

            return models.ToArray();
        }
    }
}
