/*
 * Declares four stock status codes, implicitly numbered 0 to 3.
 */
namespace CYRIVIA.Application.Interfaces.Sales
{
public enum StokDurumKodu
{
    Var,
    Kisitli,
    SktYakin,
    Yok
}
}
