/*
 * Immutable records that report an injection run as counts of keys by outcome, with failed keys
 * listed with attempts and last error.
 */
using System.Collections.Generic;

namespace DalveNex.Services.L10n;

public sealed record InjectResult(
    int TotalKeys,
    int TranslatedKeys,
    int SkippedKeys,
    int FailedKeys,
    IReadOnlyList<FailedKey> Failures);

public sealed record FailedKey(string Key, int Attempts, string LastError);
