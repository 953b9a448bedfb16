// Backend stand-in for BRIVEBEX tests/dev (not the real server): in-memory state per account token and profile.
using System.Security.Cryptography;

namespace Stub;

public sealed record Prof(string Id, string Name, string Avatar, string Color, bool Kids, string Pin);
public sealed class Dev { public string Uid = "", Label = "", Fp = "", Sfp = "", Key = ""; public DateTime BoundAt, LastSeen; }

public sealed class Hist
{
	public int TmdbId, Season, Episode, Total;
	public string Type = "movie", Title = "";
	public string? Poster, Voice, VoiceName;
	public double Progress, Position;
	public DateTime Updated;
	public DateTime? Finished; // movie reached the end
	public Dictionary<string, DateTime> Watched = new(); // "s:e" → when
	public string Key => Type + ":" + TmdbId;
}

/// <summary>A favourite or bookmark: the CatalogItem members the client posts.</summary>
public sealed class Fav
{
	public int Id { get; set; }
	public string Type { get; set; } = "movie";
	public string Title { get; set; } = "";
	public string? OriginalTitle { get; set; }
	public string? Year { get; set; }
	public string? ReleaseDate { get; set; }
	public string? Poster { get; set; }
	public string? Backdrop { get; set; }
	public double Rating { get; set; }
	public string? Overview { get; set; }
	public List<int> GenreIds { get; set; } = [];
	public bool Adult { get; set; }
	[System.Text.Json.Serialization.JsonIgnore] public string Key => Type + ":" + Id;
}

public sealed class PState
{
	public Dictionary<string, Hist> Hist = new();
	public List<Fav> Favs = [], Books = [];
	public Dictionary<string, DateTime> Subs = new(); // "type:id" → since
	public HashSet<string> Read = [];
}

public sealed class Account
{
	public int No;
	public DateTime? PaidUntil;
	public string Active = "p1";
	public bool Chosen;
	public List<Prof> Profiles =
	[
		new("p1", "Основной", "/capi/avatar/p1.png", "0", false, ""),
		new("p2", "Дети", "🐻", "3", true, ""),
		new("p3", "Взрослый", "", "4", false, "1234"),
	];
	public Dictionary<string, Dev> Devices = new();
	public int DeviceLimit = 5; // devices the account may bind (/capi/devices total)
	public HashSet<string> Revoked = [];
	public Dictionary<string, PState> P = new();
	public HashSet<string> YtSubs = ["ch_kino", "ch_nauka"];
	public List<string> YtSeen = [];
	public List<DateTime> Imports = [];
	public bool Paid => PaidUntil > DateTime.UtcNow;
	public string Name => $"Зритель {No}";
	public PState Of(string profile) => P.TryGetValue(profile, out var s) ? s : P[profile] = new PState();
}

public static class Store
{
	public static readonly object L = new();
	public static readonly List<Account> Accounts = [];
	public static readonly Dictionary<string, Account> Tokens = new();
	public static readonly Dictionary<string, string> TokenUid = new();      // token → device uid it bound last
	public static readonly Dictionary<string, Account> UidOwner = new();
	public static readonly Dictionary<string, (DateTime Expires, int Polls, string? Token)> Codes = new();
	public static readonly Dictionary<string, DateTime> Swarm = new();       // torrent hash → first stat

	public static Account? Acc(HttpContext c) { var t = c.Token(); return t != "" && Tokens.TryGetValue(t, out var a) ? a : null; }
	public static string Rand(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

	/// <summary>A new unpaid account with a fresh token (sign-in completed).</summary>
	public static string NewAccount()
	{
		var a = new Account { No = Accounts.Count + 1 };
		Accounts.Add(a);
		var token = Rand(16);
		Tokens[token] = a;
		return token;
	}

	/// <summary>Every profile's history, for the "watching now" and weekly rows shared by all accounts.</summary>
	public static IEnumerable<(string Who, Hist H)> AllHistory() =>
		Accounts.SelectMany(a => a.P.SelectMany(p => p.Value.Hist.Values.Select(h => (a.No + "/" + p.Key, h))));
}
