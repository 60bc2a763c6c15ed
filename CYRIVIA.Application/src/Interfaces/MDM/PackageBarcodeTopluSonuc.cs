/*
 * Bulk result made of three counters and a message list.
 */
namespace CYRIVIA.Application.Interfaces.MDM
{
    public sealed record PackageBarcodeTopluSonuc(
        int Uretilen,
        int ZatenVardi,
        int Atlanan,
        List<string> Mesajlar);
}
