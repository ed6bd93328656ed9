using DokuSuche.Models;
using System.Web;

namespace DokuSuche.Services
{
    /// <summary>
    /// The label converter maps each member by name, so a new member needs a label there or it
    /// shows the fallback text.
    /// </summary>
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
    public enum SuchKriteriumTyp
    {
        MussEnthalten,       // UND — muss im Inhalt vorkommen
        DarfNichtEnthalten,  // UND NICHT — darf nicht im Inhalt vorkommen
        /// <summary>
        /// Unlike the other two, this one checks the folder path instead of the content.
        /// </summary>
        PfadFilter           // UND PFAD — muss im Ordnerpfad vorkommen
    }
}
