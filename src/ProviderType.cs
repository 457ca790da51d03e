/*
 * Identifies which e-invoice backend a provider instance targets, with each numeric value set
 * explicitly.
 */
namespace ERacunConnector
{
    public enum ProviderType
    {
        Fina = 0,
        MojERacun = 1,
        EPoslovanje = 2
    }
}
