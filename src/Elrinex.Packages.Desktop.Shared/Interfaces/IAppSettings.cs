using System;
using Elrinex.Packages.Desktop.Shared.Models;

namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	/// <summary>
	/// Application settings. In AppSettings most values are stored settings that fall back to
	/// attribute defaults when nothing is stored.
	/// </summary>
	public interface IAppSettings
	{
		/// <summary>
		/// Display UI latency/bandwidth graphs.
		/// </summary>
		bool EnableLatencyMonitor { get; }

		/// <summary>
		/// Automatically upload feedback.
		/// </summary>
		bool EnableAutoFeedback { get; }

		/// <summary>
		/// Last time when user submits feedback.
		/// </summary>
		DateTime? TelemetryFeedbackLastSubmitTimeUtc { get; set; }

		/// <summary>
		/// How often automatic feedback will be uploaded after at least one is delivered.
		/// Value in minutes.
		/// </summary>
		int TelemetryFeedbackBlockDeltaMinutes { get; }

		/// <summary>
		/// Whether should add a test feedback event (not working with prod env).
		/// </summary>
		bool FireTestFeedbackAutoUploadEvent { get; }

		/// <summary>
		/// In AppSettings this is computed once from the entry assembly's product name and cached,
		/// except while a debugger is attached.
		/// </summary>
		ProductEnvironment Environment { get; }

		string Configuration { get; set; }

		string LogsDir { get; set; }

		string ApiUrl { get; set; }

		string BootstrapperUrl { get; }

		string WebAppResponseSignaturePublicKey { get; }

		string FontFamily { get; set; }

		double FontSize { get; set; }

		bool IsVoiceConversionEnabled { get; set; }

		bool IsAutoUpdateEnabled { get; set; }

		AudioDeviceInfo? InputDevice { get; set; }

		AudioDeviceInfo? OutputDevice { get; set; }

		/// <summary>
		/// AppSettings returns Male when no valid name is stored.
		/// </summary>
		AgentGender Voice { get; set; }

		uint AudioBufferSize { get; set; }

		int NumThreads { get; set; }

		string? LicenseId { get; set; }

		string AppInsightsConnectionString { get; }

		string AppInsightsStorageDir { get; set; }

		int AppInsightsMaxTransmissionStorageCapacity { get; set; }

		int AppInsightsMaxTelemetryBufferCapacity { get; set; }

		int AppInsightsMaxTransmissionBufferCapacity { get; set; }

		/// <summary>
		/// In AppSettings this is read from HKLM and trimmed, and it is empty when absent.
		/// </summary>
		string MachineLicenseKey { get; }

		bool IsMagicAudioEnabled { get; set; }

		string LocalLicenseKey { get; set; }

		bool IsLicensed { get; set; }

		string LicenseCache { get; set; }

		string LicensedCustomerName { get; set; }

		/// <summary>
		/// Returns BUILD_ROOT\Shared\Models when BUILD_ROOT is set, otherwise the Models folder
		/// beside the app.
		/// </summary>
		string GetModelsPath();
	}
}
