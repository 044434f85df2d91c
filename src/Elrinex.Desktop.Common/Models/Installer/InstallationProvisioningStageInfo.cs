/*
 * Provisioning-stage state for an installation, kept as camel-case JSON in a registry value under
 * HKEY_LOCAL_MACHINE. Commit writes the JSON, and once the parsed stage is ProvisioningCompleted
 * it also writes the activation mechanism and workspace key as separate values. Cleanup removes
 * only the JSON value.
 */
using Microsoft.Win32;
using Elrinex.Desktop.Common.Services;
using System;
using System.Text.Json;

namespace Elrinex.Desktop.Common.Models.Installer;

public class InstallationProvisioningStageInfo
{
	/// <summary>
	/// nameof yields the registry value names "InstallationProvisioningStageInfo" and
	/// "ActivationMechanism".
	/// </summary>
	public const string InstallationProvisioningStageInfoRegValueName = nameof(InstallationProvisioningStageInfo);
	public const string ActivationMechanismRegValueName = nameof(ActivationMechanism);
	public const string AgentWorkspaceKeyRegValueName = "AgentWorkspaceKey";

	public string InstallationTime { get; set; } = string.Empty;
	public string InstallerId { get; set; } = string.Empty;
	public string AppVersion { get; set; } = string.Empty;
	public string WorkspaceKey { get; set; } = string.Empty;
	public string ActivationMechanism { get; set; } = string.Empty;
	public InstallationProvisioningStage Stage { get; set; }
	public ProductType ProductType { get; set; }
	public ProductEnvironment Environment { get; set; }

	public static InstallationProvisioningStageInfo? FromJson(string json)
	{
		// Uses the same camel-case policy as ToJson so the two round-trip. Malformed JSON throws
		// JsonException, and the literal "null" returns null.
		return JsonSerializer.Deserialize<InstallationProvisioningStageInfo>(json, new JsonSerializerOptions()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase
		});
	}

	public static string ToJson(InstallationProvisioningStageInfo info)
	{
		return JsonSerializer.Serialize(info, new JsonSerializerOptions()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase
		});
	}

	public static void Commit(string rootPath, string data)
	{
		// Opened writable because SetValue needs write access; a missing key makes Commit do
		// nothing.
		using var key = Registry.LocalMachine.OpenSubKey(rootPath, true);
		if (key is null)
		{
			return;
		}

		// The raw string is stored before parsing, so malformed data is still written and FromJson
		// then throws.
		key.SetValue(InstallationProvisioningStageInfoRegValueName, data);
		var parsedData = FromJson(data);
		// The property pattern also rejects a null parse result.
		if (parsedData is { Stage: InstallationProvisioningStage.ProvisioningCompleted })
		{
			key.SetValue(ActivationMechanismRegValueName, parsedData.ActivationMechanism);
			key.SetValue(AgentWorkspaceKeyRegValueName, parsedData.WorkspaceKey);
		}
	}

	public static void Cleanup(string rootPath)
	{
		using var key = Registry.LocalMachine.OpenSubKey(rootPath, true);
		if (key is null)
		{
			return;
		}
		// This overload throws ArgumentException when the value is absent. The ActivationMechanism
		// and AgentWorkspaceKey values stay in place.
		key.DeleteValue(InstallationProvisioningStageInfoRegValueName);
	}
}
