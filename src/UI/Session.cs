/*
 * Holds static session state shared across the UI, with the active profile derived on each read.
 */
using System.Linq;
using Brivebex.Core;

namespace Brivebex.UI;

public static class Session
{
    public static Me? Me { get; set; }
    public static List<Profile> Profiles { get; set; } = new();
    /// <summary>
    /// Returns null when no loaded profile matches Capi.Instance.ProfileId, including when Profiles
    /// is empty.
    /// </summary>
    public static Profile? ActiveProfile => Profiles.FirstOrDefault(p => p.Id == Capi.Instance.ProfileId);
}
