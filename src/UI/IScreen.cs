namespace Brivebex.UI;

/// <summary>A screen told each time Nav shows it.</summary>
public interface IScreen { void OnShown(); }

/// <summary>A screen that belongs to a header tab ("home", "catalog", …), which is lit while it is shown.</summary>
public interface ISection { string Section { get; } }

/// <summary>A screen with its own steps: Back asks it first; CanGoBack shows the back button.</summary>
public interface IBackHandler { bool HandleBack(); bool CanGoBack { get; } }
