/*
 * Sort orders for the document list, one ascending and one descending per field.
 * SortierModusConverter labels each.
 */
namespace DokuSuche.Services
{
    public enum SortierReihenfolge
    {
        NameAufsteigend,
        NameAbsteigend,
        ErstelltAufsteigend,
        ErstelltAbsteigend,
        GeaendertAufsteigend,
        GeaendertAbsteigend,
        VorlageAufsteigend,
        VorlageAbsteigend
    }
}
