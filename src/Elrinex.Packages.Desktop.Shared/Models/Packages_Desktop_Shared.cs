using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;
using Elrinex.Packages.Desktop.Shared.Models;

namespace Elrinex.Packages.Desktop.Shared.Models
{
	public record PackageInfo
	{
		public string Name { get; set; } = string.Empty;

		public string Version { get; set; } = string.Empty;

		public byte[] ContentHash { get; set; } = Array.Empty<byte>();

		public long Size { get; set; }

		/// <summary>
		/// Publicly accessible URI of .cab package that contains only a single file.
		/// Source file will be read directly from an archive.
		/// </summary>
		public string DownloadUrl { get; set; } = string.Empty;

		public string ReleaseNotes { get; set; } = string.Empty;

		[Newtonsoft.Json.JsonProperty("ReleaseDate")]
		public DateTimeOffset DateCreated { get; set; }
	}
}

namespace Elrinex.Packages.Desktop.Shared.Models
{
	public class Setting : Interfaces.ICloneable<Setting>
	{
		public string Name { get; set; } = string.Empty;

		public string UserName { get; set; } = string.Empty;

		public string? Value { get; set; }

		public Setting Clone()
		{
			return (Setting)MemberwiseClone();
		}
	}
}

namespace Elrinex.Packages.Desktop.Shared.Models
{
	public abstract class SettingsBase
	{
		private readonly Dictionary<string, string?> _errors = new Dictionary<string, string?>();

		public virtual bool IsValid()
		{
			Validate(silent: true);
			return _errors.Count == 0;
		}

		public virtual void Validate(bool silent = false)
		{
			_errors.Clear();
			foreach (PropertyInfo item in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				ValidateProperty(item);
			}

			if (_errors.Count > 0 && !silent)
			{
				throw new ValidationException(PrintErrors());
			}
		}

		public string PrintErrors()
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (KeyValuePair<string, string?> error in _errors)
			{
				stringBuilder.AppendLine($"{error.Key} : {error.Value}");
			}

			return stringBuilder.ToString();
		}

		private void ValidateProperty(PropertyInfo pi)
		{
			List<ValidationResult> list = new List<ValidationResult>(1);
			ValidationContext validationContext = new ValidationContext(this, null, null);
			validationContext.MemberName = pi.Name;
			bool flag = Validator.TryValidateProperty(pi.GetValue(this), validationContext, list);
			if (!flag)
			{
				ValidationResult result = list.First();
				_errors[pi.Name] = result.ErrorMessage;
			}
			else if (_errors.ContainsKey(pi.Name))
			{
				_errors.Remove(pi.Name);
			}
		}
	}
}

namespace Elrinex.Packages.Desktop.Shared.Models
{
	public static class Strings
	{
		public const string CompanyName = "Elrinex.ai";

		public const string VadName = "Elrinex Virtual Audio";

		public static string AppName { get; set; } = "Elrinex Accent Translator";


		public static string InternalAppName { get; set; } = "DesktopApp";


		public static readonly string[] UnsupportedInputDevices = new string[3] { "array", "webcam", "camera" };
	}
}

namespace Elrinex.Packages.Desktop.Shared
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum AgentGender
	{
		Unknown,
		Female,
		Male
	}

	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum VoiceProcessingSpecialization
	{
		VE,
		PHL,
		IND
	}
}

namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	public enum ProductEnvironment
	{
		Prod,
		Uat,
		Dev,
		Pr
	}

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

		AgentGender Voice { get; set; }

		uint AudioBufferSize { get; set; }

		int NumThreads { get; set; }

		string? LicenseId { get; set; }

		string AppInsightsConnectionString { get; }

		string AppInsightsStorageDir { get; set; }

		int AppInsightsMaxTransmissionStorageCapacity { get; set; }

		int AppInsightsMaxTelemetryBufferCapacity { get; set; }

		int AppInsightsMaxTransmissionBufferCapacity { get; set; }

		string MachineLicenseKey { get; }

		bool IsMagicAudioEnabled { get; set; }

		string LocalLicenseKey { get; set; }

		bool IsLicensed { get; set; }

		string LicenseCache { get; set; }

		string LicensedCustomerName { get; set; }

		string GetModelsPath();
	}
	public interface ICloneable<out T>
	{
		T Clone();
	}
	public interface ILogger
	{
		void LogTrace(string message);

		void LogInformation(string message);

		void LogDebug(string message);

		void LogWarning(string message);

		void LogError(string message);

		void LogCritical(Exception ex);
	}
	public interface IPerformanceBenchmarkService
	{
		string LogsDir { get; set; }

		bool CalcOptimalBufferSize(uint initialSize, out uint bufferSize);
	}
}

namespace Elrinex.Packages.Desktop.Shared.IoC
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class ContainerRegistrationAttribute : Attribute
	{
		public Type? InterfaceType { get; set; }

		public string Configuration { get; set; } = string.Empty;

		public ObjectLifetime Lifetime { get; set; }

		public string? Name { get; set; }

		public bool Ignore { get; set; }
	}
	public enum ObjectLifetime
	{
		Default,
		Transient,
		Singleton,
		Scoped
	}
}

namespace Elrinex.Packages.Desktop.Shared.Extensions
{
	public static class StringExtensions
	{
		public static string[] GetLines(this string text, bool removeEmptyEntries = true)
		{
			string[]? array = text?.Split(new string[1] { Environment.NewLine }, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
			if (array == null)
			{
				throw new ArgumentNullException("text");
			}

			return array;
		}

		public static string Extract(this string text, int start, int end)
		{
			int startIndex = start;
			return text.Substring(startIndex, end - start);
		}
	}
}
