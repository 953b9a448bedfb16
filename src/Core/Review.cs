namespace Brivebex.Core;

/// <summary>
/// Equality compares all seven fields, so Rating and Date must match exactly.
/// </summary>
public sealed record Review(
    string Id,
    string Author,
    System.String Avatar,
    double Rating,
    string Content,
    string Date,
    string Sentiment
);
