/*
 * Immutable review entry compared by value; Rating is fractional and Date stays a string.
 */
namespace Brivebex.Core;

public sealed record Review(
    string Id,
    string Author,
    string Avatar,
    double Rating,
    string Content,
    string Date,
    string Sentiment
);
