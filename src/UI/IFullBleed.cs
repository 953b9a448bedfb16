using Brivebex.Core;

namespace Brivebex.UI;

/// <summary>
/// Default member returns true, so implementing the interface alone opts a view in.
/// </summary>
public interface IFullBleed { bool Bleed => true; }  // full-width content area, no padding/title column
