/*
 * Immutable award entry compared by value across all five fields; Won flags whether it was won.
 */
namespace Brivebex.Core;

public sealed record Award(
    string Title,
    int Year,
    bool Won,
    string Key,
    string For
);
