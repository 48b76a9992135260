/*
 * Finds Stormshield SSL VPN client site folders under the local application data folder and
 * rebuilds a chosen site's OpenVPN profile as one text block. Sites lists the folders that contain
 * openvpn_client.ovpn, newest first. Build reads a Site produced by Sites and copies the profile
 * line by line. It replaces file references with the referenced files' contents and normalizes
 * auth-retry and verb 0 lines.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Stormshield ISO client audits, caches, and builds a normal OpenVPN profile.</summary>
static partial class StormshieldImport
{
	public static string SitesFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Stormshield", "Stormshield SSL VPN Client", "SnsSites");

	/// <summary>Lists only site folders with the standard OVPN profile.</summary>
	public static List<Site> Sites()
	{
		if (!Directory.Exists(SitesFolder)) return [];
		return Directory.GetDirectories(SitesFolder).Where(d => File.Exists(Path.Combine(d, "openvpn_client.ovpn")))
			.Select(d =>
			{
				var folder = Path.GetFileName(d);
				// A trailing "-digits" in the folder name becomes a port, so "host-4443" is shown
				// as "host:4443".
				return new Site(PortSuffix().Replace(folder, ":$1"), d, File.GetLastWriteTime(Path.Combine(d, "openvpn_client.ovpn")),
					File.Exists(Path.Combine(d, "openvpn_client_compatibility.ovpn")));
			}).OrderByDescending(s => s.Updated).ToList();
	}

	/// <summary>Inlines cached files so the Store profile is self-contained and remains after cache deletion.</summary>
	public static string Build(Site site, bool compatibility)
	{
		// The compatibility profile is used only when it was requested and the file exists;
		// otherwise the standard profile is read.
		var profile = Path.Combine(site.Folder, compatibility && site.HasCompatibility ? "openvpn_client_compatibility.ovpn" : "openvpn_client.ovpn");
		var output = new StringBuilder();
		output.AppendLine(L.F("tunnels.parse.stormshieldHeader", ("address", site.Address), ("date", site.Updated)));
		foreach (var raw in File.ReadAllLines(profile))
		{
			var line = raw.Trim();
			var match = FileOption().Match(line);
			if (match.Success)
			{
				var kind = match.Groups[1].Value;
				// Only the file name of the referenced path is kept and resolved inside the site
				// folder, whatever directory the profile names.
				var path = Path.Combine(site.Folder, Path.GetFileName(match.Groups[2].Value));
				if (!File.Exists(path)) throw new InvalidOperationException(L.F("tunnels.parse.stormshieldMissingFile", ("file", Path.GetFileName(path)), ("folder", site.Folder)));
				// A trailing direction digit on tls-auth cannot stay on an inline block, so it is
				// emitted as a separate key-direction line first.
				if (kind == "tls-auth" && match.Groups[3].Value.Length > 0) output.AppendLine("key-direction " + match.Groups[3].Value);
				output.AppendLine($"<{kind}>");
				output.AppendLine(File.ReadAllText(path).Trim());
				output.AppendLine($"</{kind}>");
			}
			else
			{
				// Any auth-retry setting is forced to none, and only an exact "verb 0" line is
				// raised to verb 3.
				if (line.StartsWith("auth-retry", StringComparison.OrdinalIgnoreCase)) line = "auth-retry none";
				else if (VerbZero().IsMatch(line)) line = "verb 3";
				output.AppendLine(line);
			}
		}
		return output.ToString();
	}

	[GeneratedRegex(@"-(\d+)$")] private static partial Regex PortSuffix();
	/// <summary>
	/// Matches a certificate or key option followed by one optionally quoted path without spaces
	/// and an optional single-digit direction.
	/// </summary>
	[GeneratedRegex("^(ca|cert|key|tls-auth|tls-crypt)\\s+\"?([^\"\\s]+)\"?\\s*(\\d)?$")] private static partial Regex FileOption();
	[GeneratedRegex("^verb\\s+0$")] private static partial Regex VerbZero();

	public sealed record Site(string Address, string Folder, DateTime Updated, bool HasCompatibility);
}
