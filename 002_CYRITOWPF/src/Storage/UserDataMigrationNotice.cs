/*
 * Immutable record carrying a migration's source and destination strings plus an optional
 * exception.
 */
using System;

namespace NORNEZO.Storage;

internal sealed record UserDataMigrationNotice(
    string Source,
    string Destination,
    Exception? Error = null);
