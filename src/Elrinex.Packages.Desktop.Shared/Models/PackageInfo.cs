using System;

namespace Elrinex.Packages.Desktop.Shared.Models
{
	/// <summary>
	/// The string and array members default to empty, so none is null after construction.
	/// </summary>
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

		/// <summary>
		/// Newtonsoft reads and writes this property under the JSON name "ReleaseDate".
		/// </summary>
		[Newtonsoft.Json.JsonProperty("ReleaseDate")]
		public DateTimeOffset DateCreated { get; set; }
	}
}
