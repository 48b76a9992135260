/*
 * Turns a FortiClient XML configuration export into Connection records for the tunnel editor: one
 * record for each SSL VPN connection that has a server, and one for each IPsec connection that has
 * IKE settings and a server. Parse walks both connection lists. It uses Text for every element
 * lookup, so missing elements read as empty strings. For IPsec, Groups and Dh translate
 * Diffie-Hellman ids, Proposals builds cipher strings for each group, and Routes turns remote
 * networks into CIDR text.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Native FortiClient connection profiles translated to Store-v2 editor fields.</summary>
static class FortiClientImport
{
	/// <summary>Reads FortiClient SSL VPN rows and usable IPsec/IKEv2 phase 1/2 settings.</summary>
	public static List<Connection> Parse(string xml)
	{
		var stream = new StringReader(xml);
		// DTDs are prohibited and no resolver is set, so loading the document cannot pull in
		// external definitions or resources.
		var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
		using var reader = XmlReader.Create(stream, settings);
		var doc = XDocument.Load(reader);
		// A missing or differently named root element stops the whole import with a localized
		// error.
		if (doc.Root?.Name.LocalName != "forticlient_configuration")
			throw new InvalidOperationException(L.T("tunnels.parse.notForti"));
		var list = new List<Connection>();

		foreach (var connection in doc.Descendants("sslvpn").Elements("connections").Elements("connection"))
		{
			// SSL rows whose server normalizes to an empty string are dropped.
			var server = SslServer(Text(connection, "server"));
			if (server.Length > 0)
				list.Add(new Connection(Text(connection, "name"), "SSL VPN", "gw-fortissl", server,
					null, null, null, null, "SSL VPN • " + server));
		}

		foreach (var connection in doc.Descendants("ipsecvpn").Elements("connections").Elements("connection"))
		{
			var ike = connection.Element("ike_settings");
			var ipsec = connection.Element("ipsec_settings");
			var server = Text(ike, "server");
			// Text tolerates a null parent, so this check is what actually skips connections
			// without ike_settings.
			if (ike is null || server.Length == 0) continue;

			var version = Text(ike, "version");
			var aggressive = Text(ike, "mode").Equals("aggressive", StringComparison.OrdinalIgnoreCase);
			var xauth = Text(ike.Element("xauth"), "enabled") == "1";
			// The first non-empty value among the three spellings wins; if all are empty the
			// result is "".
			var networkId = new[] { "network_id", "networkid", "network-id" }.Select(name => Text(ike, name)).FirstOrDefault(value => value.Length > 0) ?? "";
			var eap = version == "2" && (xauth || networkId.Length > 0);
			// For example, version "2" with XAuth enabled picks the EAP preset, version "2"
			// without XAuth or a network id picks PSK, and version "1" in aggressive mode picks
			// gw-ipsec-xauth.
			var preset = eap ? "gw-ipsec-ikev2-forti" : version == "2" ? "gw-ipsec-ikev2-psk" :
				aggressive ? "gw-ipsec-xauth" : "gw-ipsec-xauth-main";

			var ikeDh = Groups(Text(ike, "dhgroup"));
			var ikeProposals = string.Join(",", Proposals(ike, ikeDh, true));
			// With PFS off, the ESP group list is empty, so ESP proposals get no group suffix.
			var espDh = Text(ipsec, "pfs") == "1" ? Groups(Text(ipsec, "dhgroup")) : [];
			var espProposals = string.Join(",", Proposals(ipsec, espDh, false));
			var routes = Routes(ipsec);
			var ttls = eap && new[] { "eap_method", "eapmethod", "eap-method" }
				.Any(name => Text(ike, name) is "2" || Text(ike, name).Contains("ttls", StringComparison.OrdinalIgnoreCase));
			// EAP connections use the network id, plus " ttls" when an EAP method names TTLS or is
			// "2", as the local identity; other connections use localid.
			var userId = eap ? (networkId + (ttls ? " ttls" : "")).Trim() : Text(ike, "localid");
			var mode = version == "2" ? "" : " " + L.T(aggressive ? "tunnels.parse.aggressive" : "tunnels.parse.main");
			var summary = $"IPsec IKEv{(version == "2" ? 2 : 1)}{mode}{(eap ? " + EAP" + (networkId.Length > 0 ? " • Network ID " + networkId : "") : xauth ? " + XAuth" : "")} • {server} • DH {string.Join("/", ikeDh)} • {routes ?? L.T("tunnels.parse.allTraffic")}";
			// Empty user id and proposal strings are stored as null rather than "".
			list.Add(new Connection(Text(connection, "name"), "IPsec", preset, server, routes, userId.Length == 0 ? null : userId,
				ikeProposals.Length == 0 ? null : ikeProposals, espProposals.Length == 0 ? null : espProposals, summary));
		}

		return list;
	}

	/// <summary>
	/// Trims the child's text and returns "" when the parent or child is missing, so callers
	/// compare lengths instead of checking for null.
	/// </summary>
	static string Text(XElement? parent, string name) => parent?.Element(name)?.Value.Trim() ?? "";

	/// <summary>Removes Forti's HTTPS display form when it is the default :443 port.</summary>
	static string SslServer(string value)
	{
		var result = value.Trim();
		if (result.Length == 0) return "";
		if (!result.Contains("://", StringComparison.Ordinal)) result = "https://" + result;
		// A bare host is given an https scheme so Uri can parse it. For example, "host" becomes
		// "host" (default 443 dropped) and "host:10443" stays "host:10443". Unparseable input is
		// returned trimmed and unchanged.
		if (!Uri.TryCreate(result, UriKind.Absolute, out var uri)) return value.Trim();
		return uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
	}

	/// <summary>Maps Forti decimal Diffie-Hellman group ids to strongSwan group names.</summary>
	static List<string> Groups(string value) =>
		value.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries).Select(group => Dh(group) ?? "")
			.Where(group => group.Length > 0).ToList();

	static string? Dh(string group) => group switch
	{
		"1" => "modp768", "2" => "modp1024", "5" => "modp1536", "14" => "modp2048", "15" => "modp3072",
		"16" => "modp4096", "17" => "modp6144", "18" => "modp8192", "19" => "ecp256", "20" => "ecp384", "21" => "ecp521",
		"31" => "curve25519", "32" => "curve448", _ => null
	};

	/// <summary>Expands `AES(256);SHA(256|384)` into `aes256-sha256,aes256-sha384`.</summary>
	static IEnumerable<string> Proposals(XElement? parent, List<string> groups, bool ike)
	{
		// Groups form the outer loop, so every proposal is repeated for each group. For example,
		// AES256|SHA256 with modp2048 and ecp256 yields "aes256-sha256-modp2048" and
		// "aes256-sha256-ecp256". With no groups, a single empty suffix is used.
		foreach (var group in groups.Count == 0 ? [""] : groups.Select(g => "-" + g))
			foreach (var proposal in parent?.Element("proposals")?.Elements("proposal") ?? [])
			{
				var parts = proposal.Value.Split('|', StringSplitOptions.TrimEntries);
				var cipher = parts[0].ToUpperInvariant() switch
				{
					"AES128" => "aes128", "AES192" => "aes192", "AES256" => "aes256", "3DES" => "3des", "DES" => "des",
					"AES128GCM" => "aes128gcm16", "AES256GCM" => "aes256gcm16", "CHACHA20POLY1305" => "chacha20poly1305",
					_ => null
				};
				var integrity = parts.Length > 1 ? parts[1].ToUpperInvariant() switch
				{
					"MD5" => "md5", "SHA1" => "sha1", "SHA256" => "sha256", "SHA384" => "sha384", "SHA512" => "sha512", _ => null
				} : null;
				// Proposals with an unrecognized cipher are skipped, even when the integrity part
				// is valid.
				if (cipher is null) continue;
				// AEAD ciphers carry no separate integrity algorithm. In IKE the hash becomes a
				// PRF ("aes256gcm16-prfsha256"); in ESP it is dropped ("aes256gcm16").
				var suffix = cipher.Contains("gcm", StringComparison.Ordinal) || cipher.StartsWith("chacha", StringComparison.Ordinal)
					? ike && integrity is not null ? "-prf" + integrity : ""
					: integrity is null ? "" : "-" + integrity;
				yield return cipher + suffix + group;
			}
	}

	/// <summary>Converts IPv4 remote network rows to explicit CIDRs and omits empty/host entries.</summary>
	static string? Routes(XElement? ipsec)
	{
		var routes = new List<string>();
		foreach (var network in ipsec?.Element("remote_networks")?.Elements("network") ?? [])
		{
			// Rows are skipped when the address is not IPv4 or when either field does not parse.
			if (!IPAddress.TryParse(Text(network, "addr"), out var address) || address.AddressFamily != AddressFamily.InterNetwork ||
				!IPAddress.TryParse(Text(network, "mask"), out var mask)) continue;
			var prefix = mask.GetAddressBytes().Sum(b => BitOperations.PopCount(b));
			if (prefix != 0) routes.Add($"{address}/{prefix}");
		}
		// Null, rather than an empty string, means no explicit routes; the summary then shows the
		// localized all-traffic text.
		return routes.Count == 0 ? null : string.Join(", ", routes);
	}

	public sealed record Connection(string Name, string Kind, string Preset, string Server, string? Routes,
		string? LocalId, string? IkeProposals, string? EspProposals, string Summary);
}
