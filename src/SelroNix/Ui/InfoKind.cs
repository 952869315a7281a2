/*
 * Declares four severity levels for notices, from plain information up to error.
 */
namespace SelroNix.Ui;

/// <summary>Severity of an information notice.</summary>
internal enum InfoKind
{
    Info,
    Success,
    Warning,
    Error,
}
