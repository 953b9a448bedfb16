/*
 * Specifies how voice-over names are compared, chosen and remembered. VoiceMatch folds spelling,
 * script, numbering and aliases to compare names and find one in a list. VoicePick ranks a
 * release's tracks by sticky choice, then history, then the preferred chain, then a dub.
 * VoicePrefs stores that chain per profile. The prefs tests give each instance a fresh profile id
 * and join the "state" collection, because the profile and Learns are static.
 */
using Brivebex.Core;
using static Brivebex.Core.VoiceMatch;
using static Brivebex.Core.VoicePick;
using static Brivebex.Core.VoicePrefs;

namespace Brivebex.Tests;

public class VoiceMatchTests
{
    /// <summary>
    /// Case and ё are folded, a too-short prefix does not count, and names made only of punctuation
    /// never match.
    /// </summary>
    [Theory]
    [InlineData("HDRezka", "Резка", true)]
    [InlineData("LostFilm.TV (2)", "LostFilm", true)] // prefix of 5+
    [InlineData("HD Rezka", "HD Rezka (2)", true)] // alias with a build number
    [InlineData("Ёлка Студио", "елка студио", true)]
    [InlineData("AniLibria", "AniDub", false)]
    [InlineData("Kra", "Kraken", false)] // prefix too short
    [InlineData("!!!", "???", false)]
    public void SameFoldsSynonymsAndNumbering(string a, string b, bool want) => Assert.Equal(want, Same(a, b));

    [Fact]
    public void FindPrefersExactThenKeyThenPrefix()
    {
        // An exact match at index 1 beats an alias match at 0. A spelling in another script is a
        // key match and beats a prefix, prefix matching is only the fallback, and a blank target
        // returns -1.
        Assert.Equal(1, Find(["HD Rezka", "HDRezka"], "HDRezka"));
        Assert.Equal(1, Find(["LostFilm.TV (2)", "Лостфильм"], "LostFilm"));
        Assert.Equal(0, Find(["LostFilm.TV (2)", "Amedia"], "LostFilm"));
        Assert.Equal(0, Find(["Озвучка 1"], "Яскьер", [["Jaskier"]]));
        Assert.Equal(-1, Find([""], " "));
    }

    [Theory]
    [InlineData("Dubbed", true)]
    [InlineData("MVO", false)]
    public void IsDubByMeaning(string name, bool want) => Assert.Equal(want, IsDub(name));
}

public class VoicePickTests
{
    /// <summary>
    /// Names and Ids line up by position; index 0 is the original and index 2 the dub.
    /// </summary>
    static readonly string[] Names = ["Оригинал", "LostFilm", "Дубляж", "HDRezka"], Ids = ["a", "b", "c", "d"];

    /// <summary>
    /// The arguments are sticky id and name, then history id and name, then the chain, and the
    /// result is reduced to index and reason.
    /// </summary>
    static (int, Why) P(string? sId, string? sName, string? hId, string? hName, params string[] chain) =>
        Choose(Names, Ids, sId, sName, hId, hName, chain) is var p ? (p.Index, p.Why) : default;

    [Fact]
    public void ChoiceOrderIsStickyHistoryChainDubFirst()
    {
        // A sticky id wins over history, and an unknown sticky id still resolves by name. History
        // wins by id or by name, and the first chain entry present is used next. Otherwise the dub
        // at index 2 is chosen, or index 0 when the list has no dub.
        Assert.Equal((3, Why.Sticky), P("d", null, "b", null));
        Assert.Equal((3, Why.Sticky), P("zz", "HD Rezka", "b", null));
        Assert.Equal((1, Why.History), P(null, null, "b", null, "Дубляж"));
        Assert.Equal((1, Why.History), P(null, null, null, "Lost Film"));
        Assert.Equal((3, Why.Chain), P(null, null, null, null, "Jaskier", "Резка", "LostFilm"));
        Assert.Equal((2, Why.Default), P(null, null, null, "Amedia", "Jaskier"));
        Assert.Equal(0, Choose(["Оригинал", "LostFilm"], ["a", "b"], null, null, null, null, []).Index);
    }

    [Fact]
    public void MissedListsHistoryThenChainOnce()
    {
        // Missed lists unmatched history and chain names in that order, skipping entries that name
        // a voice already listed. A sticky hit leaves it empty.
        Assert.Equal(["Amedia", "Jaskier"], Choose(Names, Ids, null, null, null, "Amedia", ["Амедиа", "Jaskier", "Яскьер"]).Missed);
        Assert.Empty(Choose(Names, Ids, "a", null, null, "Amedia", []).Missed);
    }
}

[Collection("state")]
public class VoicePrefsTests
{
    /// <summary>
    /// A fresh profile id means every test starts with no stored chain and its storage key is
    /// unique.
    /// </summary>
    public VoicePrefsTests() => Capi.Instance.ProfileId = "vp-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void SetChainDedupsCapsAndSurvivesJunk()
    {
        // A later spelling of a name already kept is dropped, blanks are skipped and the chain is
        // capped at five. Label joins the first three with arrows and an ellipsis.
        SetChain(["HDRezka", " HD Rezka ", "", "Jaskier", "Amedia", "AniDub", "LostFilm", "BaibaKo"]);
        Assert.Equal(["HDRezka", "Jaskier", "Amedia", "AniDub", "LostFilm"], Chain());
        Assert.Equal("HDRezka → Jaskier → Amedia …", Label());
        SetChain([]);
        Assert.Empty(Chain());
        Assert.Equal("не выбрана", Label());
        // Corrupt JSON under the profile's storage key reads as an empty chain instead of
        // throwing.
        Storage.Set("voice_chain:" + Capi.Instance.ProfileId, "{not json");
        Assert.Empty(Chain());
    }

    [Fact]
    public void LearnMovesToFrontOrAppends()
    {
        SetChain(["Jaskier", "LostFilm"]);
        // Learning at the front replaces the older spelling with the new one and moves it first.
        // Appending skips names already present under another spelling, and with Learns off
        // nothing changes.
        Learn("Lost Film");
        Assert.Equal(["Lost Film", "Jaskier"], Chain());
        Learn("Amedia", front: false);
        Learn("Яскьер", front: false);
        Assert.Equal(["Lost Film", "Jaskier", "Amedia"], Chain());
        Learns = false;
        Learn("AniDub");
        Assert.Equal(3, Chain().Count);
    }
}
