/*
 * Outcome of importing a certificate into automatically chosen primary and secondary slots.
 */
namespace DralaTra;

public sealed class ImportCertificateAutoSlotResult
{
    public bool PrimarySuccess { get; set; }
    public bool SecondarySuccess { get; set; }
    public byte? PrimarySlot { get; set; }
    public byte? SecondarySlot { get; set; }
    public string? Error { get; set; }
}
