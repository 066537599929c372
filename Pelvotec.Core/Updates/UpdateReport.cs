/*
 * One update run's outcome, a detail text, and the release version if known.
 */
namespace Pelvotec.Core.Updates;

public sealed record UpdateReport(
    UpdateOutcome Outcome, string Detail, Version? Version = null);
