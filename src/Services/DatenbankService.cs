/*
 * Keeps a SQLite archive of indexed files, their OCR text, keywords and review dates, plus the
 * list of scanned folders, and answers searches over it through Dapper. The constructor builds or
 * upgrades the schema before any other call can run, and every database method then creates its
 * own short-lived connection. DokumentSpeichernAsync writes the rows, and the OCR, keyword and
 * date setters fill them in later; triggers copy the searchable columns into an FTS5 index on
 * every insert, update and delete. SucheAsync narrows candidate Ids term by term through that
 * index and LIKE fallbacks, then LadeErgebnisseAsync applies path and exclusion filters and loads
 * the rows. Rows for vanished files are flagged through IstGeloescht rather than removed, and
 * almost every query skips them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using DokuSuche.Models;
using Microsoft.Data.Sqlite;

namespace DokuSuche.Services;

public class DatenbankService
{
    /// <summary>
    /// Kept only so DatenbankPfad can report where the database file lives; the connection string
    /// is derived from it once.
    /// </summary>
    private readonly string _dbPfad;
    private readonly string _connectionString;

    /// <summary>
    /// Registration with SqlMapper is process-wide, so every new instance adds the handler again.
    /// The schema step runs synchronously, so construction blocks until the tables, indexes and
    /// triggers exist.
    /// </summary>
    public DatenbankService(string dbPfad)
    {
        _dbPfad = dbPfad;
        // Microsoft.Data.Sqlite opens in read-write-create mode by default, so the file is created
        // on first open if it is missing.
        _connectionString = $"Data Source={dbPfad}";

        // Register DateTime handler
        SqlMapper.AddTypeHandler(new DateTimeNullableHandler());

        // Datenbank und Tabellen erstellen falls nicht vorhanden
        InitialisiereDatenbank();
    }

    /// <summary>
    /// Returns an unopened connection. Dapper opens and closes it around each call unless the
    /// caller opened it, which is why the multi-step methods open it themselves.
    /// </summary>
    private IDbConnection CreateConnection()
    {
        return new SqliteConnection(_connectionString);
    }

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, so this runs on each start and only adds what is missing.
    /// The order matters because the FTS table and triggers refer to DokumentArchiv columns.
    /// </summary>
    private void InitialisiereDatenbank()
    {
        using var connection = CreateConnection();
        connection.Open();

        // Haupttabelle erstellen
        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS DokumentArchiv (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                
                -- Dateipfade
                Dateipfad TEXT NOT NULL UNIQUE,
                Dateiname TEXT NOT NULL,
                Ordnerpfad TEXT NOT NULL,
                PfadSuchtext TEXT NOT NULL,
                
                -- Keywords
                Keywords TEXT,
                
                -- OCR-Ergebnisse
                OcrText TEXT,
                OcrStatus TEXT DEFAULT 'Ausstehend',
                OcrDatum TEXT,
                OcrFehler TEXT,
                Seitenanzahl INTEGER,
                
                -- Datei-Metadaten
                DateiGroesse INTEGER,
                DateiErstelltAm TEXT,
                DateiGeaendertAm TEXT,
                DateiHash TEXT,
                
                -- Verwaltung
                ErstelltAm TEXT DEFAULT (datetime('now', 'localtime')),
                AktualisiertAm TEXT,
                LetzterZugriff TEXT,
                IstGeloescht INTEGER DEFAULT 0
            )");

        // Index für schnelle Abfragen
        connection.Execute(@"
            CREATE INDEX IF NOT EXISTS IX_DokumentArchiv_OcrStatus 
            ON DokumentArchiv(OcrStatus)");

        connection.Execute(@"
            CREATE INDEX IF NOT EXISTS IX_DokumentArchiv_IstGeloescht 
            ON DokumentArchiv(IstGeloescht)");

        // Migration: Vorlagetermin-Spalte hinzufügen falls noch nicht vorhanden
        try
        {
            // SQLite has no IF NOT EXISTS for ADD COLUMN. On every start after the first, this
            // statement throws and the empty catch lets startup continue.
            connection.Execute(@"ALTER TABLE DokumentArchiv ADD COLUMN Vorlagetermin TEXT");
        }
        catch { } // Spalte existiert bereits

        // ---------------------------------------------------------------
        // Tabelle GescannteVerzeichnisse
        // Merkt sich, welche Ordner bereits indiziert wurden, damit die
        // Datei-Überwachung sie live beobachten kann.
        // ---------------------------------------------------------------
        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS GescannteVerzeichnisse (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Pfad TEXT NOT NULL UNIQUE,
                MitUnterverzeichnissen INTEGER NOT NULL DEFAULT 1,
                LetzterScanAm TEXT
            )");

        // Einmalige Migration: Ordnerpfade aus bestehendem Archiv übernehmen,
        // damit Benutzer sofort sinnvolle Beobachtungswerte sehen.
        bool istNeu     = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM GescannteVerzeichnisse") == 0;
        // Both counts are read before any insert. istNeu only means the table is empty, so the
        // copy below also runs again on any later start where all folder rows have been removed.
        bool hatDokumente = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DokumentArchiv WHERE IstGeloescht = 0") > 0;

        if (istNeu && hatDokumente)
        {
            // Hole alle distinct Ordnerpfade aus DokumentArchiv
            var ordnerPfade = connection.Query<string>(
                "SELECT DISTINCT Ordnerpfad FROM DokumentArchiv " +
                "WHERE IstGeloescht = 0 AND Ordnerpfad != ''").ToList();

            // Paths made only of blanks pass the SQL != '' test and are dropped here. INSERT OR
            // IGNORE skips duplicates against the UNIQUE Pfad column, and each folder is stored
            // with MitUnterverzeichnissen 0, covering that folder alone.
            foreach (var pfad in ordnerPfade.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                connection.Execute(@"
                    INSERT OR IGNORE INTO GescannteVerzeichnisse (Pfad, MitUnterverzeichnissen, LetzterScanAm)
                    VALUES (@Pfad, 0, datetime('now', 'localtime'))", new { Pfad = pfad });
            }
        }

        // FTS5 Volltextindex
        connection.Execute(@"
            CREATE VIRTUAL TABLE IF NOT EXISTS DokumentArchiv_fts USING fts5(
                Keywords,
                Dateiname,
                PfadSuchtext,
                OcrText,
                content='DokumentArchiv',
                content_rowid='Id'
            )");

        // Trigger für FTS-Synchronisation
        connection.Execute(@"
            CREATE TRIGGER IF NOT EXISTS DokumentArchiv_ai AFTER INSERT ON DokumentArchiv BEGIN
                INSERT INTO DokumentArchiv_fts(rowid, Keywords, Dateiname, PfadSuchtext, OcrText)
                VALUES (new.Id, new.Keywords, new.Dateiname, new.PfadSuchtext, new.OcrText);
            END");

        // An external-content FTS5 table stores no text of its own. Deletion therefore uses the
        // special 'delete' command and must pass the exact old values that were indexed, or stale
        // tokens stay in the index.
        connection.Execute(@"
            CREATE TRIGGER IF NOT EXISTS DokumentArchiv_ad AFTER DELETE ON DokumentArchiv BEGIN
                INSERT INTO DokumentArchiv_fts(DokumentArchiv_fts, rowid, Keywords, Dateiname, PfadSuchtext, OcrText)
                VALUES ('delete', old.Id, old.Keywords, old.Dateiname, old.PfadSuchtext, old.OcrText);
            END");

        // Fires on every update, including OCR, keyword and IstGeloescht changes, and re-indexes
        // the row as a delete followed by an insert. Soft-deleted rows therefore stay in the
        // index, and searches filter them out later by IstGeloescht.
        connection.Execute(@"
            CREATE TRIGGER IF NOT EXISTS DokumentArchiv_au AFTER UPDATE ON DokumentArchiv BEGIN
                INSERT INTO DokumentArchiv_fts(DokumentArchiv_fts, rowid, Keywords, Dateiname, PfadSuchtext, OcrText)
                VALUES ('delete', old.Id, old.Keywords, old.Dateiname, old.PfadSuchtext, old.OcrText);
                INSERT INTO DokumentArchiv_fts(rowid, Keywords, Dateiname, PfadSuchtext, OcrText)
                VALUES (new.Id, new.Keywords, new.Dateiname, new.PfadSuchtext, new.OcrText);
            END");
    }

    /// <summary>
    /// Upserts by Dateipfad and returns the row Id. For a known path only the file facts are
    /// refreshed and IstGeloescht is reset to 0, so a rescan revives a flagged row and keeps its
    /// OCR result, keywords and review date. A new path gets a fresh row whose OcrStatus defaults
    /// to 'Ausstehend', which queues it for OCR.
    /// </summary>
    public async Task<int> DokumentSpeichernAsync(Dokument dok)
    {
        using var conn = CreateConnection();
        // Opened once, so Dapper does not close it between the calls below.
        conn.Open();
        // Uses int? so that a missing row comes back as null instead of 0.
        var existingId = await conn.ExecuteScalarAsync<int?>(
            "SELECT Id FROM DokumentArchiv WHERE Dateipfad = @Dateipfad", new { dok.Dateipfad });

        if (existingId.HasValue)
        {
            await conn.ExecuteAsync(@"
                UPDATE DokumentArchiv SET
                    Dateiname = @Dateiname,
                    Ordnerpfad = @Ordnerpfad,
                    PfadSuchtext = @PfadSuchtext,
                    DateiGroesse = @DateiGroesse,
                    DateiErstelltAm = @DateiErstelltAm,
                    DateiGeaendertAm = @DateiGeaendertAm,
                    DateiHash = @DateiHash,
                    AktualisiertAm = datetime('now', 'localtime'),
                    IstGeloescht = 0
                WHERE Id = @Id",
                new
                {
                    dok.Dateiname, dok.Ordnerpfad, dok.PfadSuchtext,
                    dok.DateiGroesse, dok.DateiErstelltAm, dok.DateiGeaendertAm, dok.DateiHash,
                    Id = existingId.Value,
                });
            return existingId.Value;
        }

        // Dapper binds only the properties named in the SQL, so the rest of Dokument is ignored
        // here. Keywords and the OCR columns take their defaults.
        await conn.ExecuteAsync(@"
            INSERT INTO DokumentArchiv (Dateipfad, Dateiname, Ordnerpfad, PfadSuchtext, DateiGroesse, DateiErstelltAm, DateiGeaendertAm, DateiHash)
            VALUES (@Dateipfad, @Dateiname, @Ordnerpfad, @PfadSuchtext, @DateiGroesse, @DateiErstelltAm, @DateiGeaendertAm, @DateiHash)",
            dok);

        // last_insert_rowid() is per connection, so it must run on the same open connection as
        // the INSERT, as it does here.
        return await conn.ExecuteScalarAsync<int>("SELECT last_insert_rowid()");
    }

    /// <summary>
    /// Overwrites all OCR columns at once, so leaving out fehler clears an earlier error message.
    /// OcrDatum is stamped but AktualisiertAm is left alone. HoleStatistikAsync counts the status
    /// strings 'Verarbeitet', 'Ausstehend' and 'Fehler'.
    /// </summary>
    public async Task OcrErgebnisSpeichernAsync(int id, string? ocrText, int? seitenanzahl, string status, string? fehler = null)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync(@"
            UPDATE DokumentArchiv SET
                OcrText = @OcrText,
                Seitenanzahl = @Seitenanzahl,
                OcrStatus = @Status,
                OcrFehler = @Fehler,
                OcrDatum = datetime('now', 'localtime')
            WHERE Id = @Id",
            new { Id = id, OcrText = ocrText, Seitenanzahl = seitenanzahl, Status = status, Fehler = fehler });
    }

    /// <summary>
    /// A null termin writes NULL and so removes the row from HoleVorlageterminDokumenteAsync. Any
    /// other value is stored as text in the same layout that datetime('now') produces.
    /// </summary>
    public async Task VorlageterminSpeichernAsync(int id, DateTime? termin)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync(@"
            UPDATE DokumentArchiv SET
                Vorlagetermin = @Vorlagetermin,
                AktualisiertAm = datetime('now', 'localtime')
            WHERE Id = @Id",
            new { Id = id, Vorlagetermin = termin?.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    /// <summary>
    /// Null or whitespace-only input is stored as NULL, and other text is trimmed, so '  Steuer  '
    /// becomes 'Steuer'. The update trigger re-indexes the row, so new keywords are searchable at
    /// once.
    /// </summary>
    public async Task KeywordsSpeichernAsync(int id, string? keywords)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync(@"
            UPDATE DokumentArchiv SET
                Keywords = @Keywords,
                AktualisiertAm = datetime('now', 'localtime')
            WHERE Id = @Id",
            new { Id = id, Keywords = string.IsNullOrWhiteSpace(keywords) ? null : keywords.Trim() });
    }

    /// <summary>
    /// Aktualisiert Dateipfad, Dateiname, Ordnerpfad und PfadSuchtext in der DB.
    /// </summary>
    public async Task DateipfadAktualisierenAsync(int id, string neuerPfad, string neuerDateiname)
    {
        using var conn = CreateConnection();
        var neuerSuchtext = GeneriertePfadSuchtext(neuerPfad);
        // GetDirectoryName returns null for a root path. That case is stored as an empty string
        // because Ordnerpfad is NOT NULL.
        var neuerOrdner   = System.IO.Path.GetDirectoryName(neuerPfad) ?? "";
        // Dateipfad is UNIQUE, so this update fails if another row already holds neuerPfad.
        await conn.ExecuteAsync(@"
            UPDATE DokumentArchiv SET
                Dateipfad = @NeuerPfad,
                Dateiname = @NeuerDateiname,
                Ordnerpfad = @Ordnerpfad,
                PfadSuchtext = @PfadSuchtext,
                AktualisiertAm = datetime('now', 'localtime')
            WHERE Id = @Id",
            new { Id = id, NeuerPfad = neuerPfad, NeuerDateiname = neuerDateiname,
                  Ordnerpfad = neuerOrdner, PfadSuchtext = neuerSuchtext });
    }

    /// <summary>
    /// Splits on both slash kinds, drops a leading drive part ending in ':', breaks each segment on
    /// , ; _ - . and joins every piece with spaces. Example: D:\Projekte\Bau_Plan-B.pdf gives the
    /// parts D:, Projekte and Bau_Plan-B.pdf, then Projekte and Bau Plan B pdf, so the result is
    /// 'Projekte Bau Plan B pdf'.
    /// </summary>
    private string GeneriertePfadSuchtext(string pfad)
    {
        var pfadTeile = pfad.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (pfadTeile.Length > 0 && pfadTeile[0].EndsWith(':'))
            pfadTeile = pfadTeile.Skip(1).ToArray();
        var bereinigt = pfadTeile.Select(t => string.Join(" ", t.Split([',', ';', '_', '-', '.'],
            StringSplitOptions.RemoveEmptyEntries)));
        return string.Join(" ", bereinigt).Trim();
    }

    /// <summary>
    /// Removes the row for good, and the delete trigger drops its index entry.
    /// BereinigeFehlendeDateienAsync, by contrast, only flags rows.
    /// </summary>
    public async Task DokumentLoeschenAsync(int id)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync("DELETE FROM DokumentArchiv WHERE Id = @Id", new { Id = id });
    }

    /// <summary>
    /// Returns the oldest rows first by ErstelltAm, up to maxAnzahl. A row leaves this list once
    /// OcrErgebnisSpeichernAsync stores a status other than 'Ausstehend'.
    /// </summary>
    public async Task<List<Dokument>> HoleAusstehendeOcrDokumenteAsync(int maxAnzahl = 100)
    {
        using var conn = CreateConnection();
        var result = await conn.QueryAsync<Dokument>(@"
            SELECT * FROM DokumentArchiv
            WHERE OcrStatus = 'Ausstehend' AND IstGeloescht = 0
            ORDER BY ErstelltAm
            LIMIT @MaxAnzahl", new { MaxAnzahl = maxAnzahl });
        return result.ToList();
    }

    /// <summary>
    /// Durchsucht alle indizierten Dokumente. nurNotizen: ausschließlich Keywords durchsuchen.
    /// </summary>
    public async Task<List<Dokument>> SucheAsync(
        string suchtext,
        int maxErgebnisse = 500,
        bool nurNotizen = false,
        CancellationToken ct = default)
    {
        // SuchService splits the input into typed criteria. Input that yields no criteria returns
        // an empty list without touching the database.
        var suchService = new SuchService();
        var kriterien = suchService.ParseSuchtext(suchtext);
        if (!kriterien.Any()) return new List<Dokument>();

        using var conn = CreateConnection();
        // Positive terms are combined with AND. Exclusion and path terms are applied only in the
        // final query.
        var positiv = kriterien.Where(k => k.Typ == SuchKriteriumTyp.MussEnthalten).ToList();
        var negativKriterien = kriterien.Where(k => k.Typ == SuchKriteriumTyp.DarfNichtEnthalten).ToList();
        var pfadKriterien = kriterien.Where(k => k.Typ == SuchKriteriumTyp.PfadFilter).ToList();

        // null means no positive term has been seen yet. An empty set, by contrast, means nothing
        // matched.
        HashSet<long>? kandidatenIds = null;

        foreach (var pk in positiv)
        {
            // Cancellation is checked between terms, and each query also receives ct.
            ct.ThrowIfCancellationRequested();

            HashSet<long> idsFuerBegriff;

            // nurNotizen limits only the positive terms to Keywords; exclusions still check every
            // text column later. In normal mode, each fallback stage runs only when the stage
            // before it found nothing, so a term with any FTS hit gets no LIKE matches added.
            if (nurNotizen)
            {
                // kw:-Modus: ausschließlich Keywords-Spalte per LIKE
                idsFuerBegriff = await LikeKeywordsIdsAsync(conn, pk.Begriff, ct);
            }
            else
            {
                // Stufe 1: FTS5-Volltextindex (Dateiname, Pfad, Keywords, OCR-Text)
                idsFuerBegriff = await FtsIdsAsync(conn, pk.Begriff, ct);

                // Fallback: LIKE schnell (Dateiname + Pfad + Keywords)
                if (idsFuerBegriff.Count == 0)
                    idsFuerBegriff = await LikeSchnellIdsAsync(conn, pk.Begriff, ct);

                // Fallback: LIKE vollständig inkl. OCR-Text
                if (idsFuerBegriff.Count == 0)
                    idsFuerBegriff = await LikeOcrIdsAsync(conn, pk.Begriff, ct);
            }

            // Each term narrows the set. For example, {1,2,5} for the first term and {2,5,9} for
            // the second leave {2,5}.
            if (kandidatenIds == null)
                kandidatenIds = idsFuerBegriff;
            else
                kandidatenIds.IntersectWith(idsFuerBegriff);

            // Once the intersection is empty, no later term can add rows back, so the remaining
            // terms are skipped.
            if (kandidatenIds.Count == 0)
                return new List<Dokument>();
        }

        // Nur negative Kriterien, keine positiven
        if (kandidatenIds == null)
            kandidatenIds = await AlleIdsAsync(conn, ct);

        // Finale Abfrage mit allen Kriterien (Pfad- und negative Filter)
        return await LadeErgebnisseAsync(conn, kandidatenIds, negativKriterien, pfadKriterien, maxErgebnisse, ct);
    }

    /// <summary>
    /// Turns the term into an FTS5 prefix query: 'rech' becomes rech* and matches indexed words
    /// that start with it. Any failure, such as a query FTS5 cannot parse, yields an empty set,
    /// which sends SucheAsync to its LIKE fallbacks. Soft-deleted rows can appear here, and
    /// LadeErgebnisseAsync removes them.
    /// </summary>
    private async Task<HashSet<long>> FtsIdsAsync(IDbConnection conn, string begriff, CancellationToken ct)
    {
        try
        {
            var ftsQuery = EscapeFts(begriff) + "*";
            var sql = @"
                SELECT fts.rowid
                FROM DokumentArchiv_fts fts
                WHERE DokumentArchiv_fts MATCH @FtsQuery";
            var cmd = new CommandDefinition(sql, new { FtsQuery = ftsQuery }, cancellationToken: ct);
            return (await conn.QueryAsync<long>(cmd)).ToHashSet();
        }
        catch { return new HashSet<long>(); }
    }

    /// <summary>
    /// Matches substrings through %term%. SQLite LIKE ignores case only for ASCII letters, so 'ä'
    /// and 'Ä' count as different.
    /// </summary>
    private async Task<HashSet<long>> LikeSchnellIdsAsync(IDbConnection conn, string begriff, CancellationToken ct)
    {
        var sql = @"
            SELECT Id FROM DokumentArchiv
            WHERE IstGeloescht = 0
              AND (Dateiname       LIKE @Muster
               OR PfadSuchtext     LIKE @Muster
               OR COALESCE(Keywords, '') LIKE @Muster)";
        var cmd = new CommandDefinition(sql, new { Muster = $"%{begriff}%" }, cancellationToken: ct);
        return (await conn.QueryAsync<long>(cmd)).ToHashSet();
    }

    /// <summary>
    /// Used only in nurNotizen mode. Rows without keywords never match.
    /// </summary>
    private async Task<HashSet<long>> LikeKeywordsIdsAsync(IDbConnection conn, string begriff, CancellationToken ct)
    {
        var sql = @"
            SELECT Id FROM DokumentArchiv
            WHERE IstGeloescht = 0
              AND COALESCE(Keywords, '') LIKE @Muster";
        var cmd = new CommandDefinition(sql, new { Muster = $"%{begriff}%" }, cancellationToken: ct);
        return (await conn.QueryAsync<long>(cmd)).ToHashSet();
    }

    /// <summary>
    /// The last stage. It scans OcrText of each non-deleted row, because a leading % cannot use an
    /// index.
    /// </summary>
    private async Task<HashSet<long>> LikeOcrIdsAsync(IDbConnection conn, string begriff, CancellationToken ct)
    {
        var sql = @"
            SELECT Id FROM DokumentArchiv
            WHERE IstGeloescht = 0
              AND COALESCE(OcrText, '') LIKE @Muster";
        var cmd = new CommandDefinition(sql, new { Muster = $"%{begriff}%" }, cancellationToken: ct);
        return (await conn.QueryAsync<long>(cmd)).ToHashSet();
    }

    /// <summary>
    /// Gives the starting set for searches that have only exclusion or path terms.
    /// </summary>
    private async Task<HashSet<long>> AlleIdsAsync(IDbConnection conn, CancellationToken ct)
    {
        var sql = "SELECT Id FROM DokumentArchiv WHERE IstGeloescht = 0";
        var cmd = new CommandDefinition(sql, cancellationToken: ct);
        return (await conn.QueryAsync<long>(cmd)).ToHashSet();
    }

    /// <summary>
    /// Builds one query from the candidate Ids plus the filters. Parameters are named p0, p1 and so
    /// on, path terms first; for example, path 'Akten' and exclusion 'Entwurf' give p0 = %Akten%
    /// and p1 = %Entwurf%.
    /// </summary>
    private async Task<List<Dokument>> LadeErgebnisseAsync(
        IDbConnection conn,
        HashSet<long> ids,
        List<SuchKriterium> negativ,
        List<SuchKriterium> pfad,
        int maxErgebnisse,
        CancellationToken ct)
    {
        // No candidate Ids means no rows, so the query is skipped.
        if (ids.Count == 0)
            return new List<Dokument>();

        // Baue WHERE-Bedingungen mit Parametern
        var dp = new DynamicParameters();
        dp.Add("MaxErgebnisse", maxErgebnisse);

        // Applied again here because FTS candidates can include soft-deleted rows.
        var bedingungen = new List<string> { "IstGeloescht = 0" };
        int paramIdx = 0;

        // Pfad-Kriterien (positiver Pfadfilter)
        foreach (var p in pfad)
        {
            var key = $"p{paramIdx++}";
            dp.Add(key, $"%{p.Begriff}%");
            // Path terms match Ordnerpfad only, as substrings, so 'Akten' also hits a folder named
            // 'Altakten'.
            bedingungen.Add($"Ordnerpfad LIKE @{key}");
        }

        // Negative Kriterien (NOT)
        foreach (var n in negativ)
        {
            var key = $"p{paramIdx++}";
            dp.Add(key, $"%{n.Begriff}%");
            // A row is excluded if the term occurs in its path text, file name, OCR text or
            // keywords. COALESCE turns NULL into '', so NOT LIKE yields true instead of NULL; a
            // NULL would drop the row from the result.
            bedingungen.Add(
                $"COALESCE(PfadSuchtext, '') NOT LIKE @{key} " +
                $"AND Dateiname NOT LIKE @{key} " +
                $"AND COALESCE(OcrText, '') NOT LIKE @{key} " +
                $"AND COALESCE(Keywords, '') NOT LIKE @{key}");
        }

        // Id IN (...)
        var idList = string.Join(",", ids);
        // The Ids are longs, so the inlined comma list puts only digits and commas into the SQL.
        bedingungen.Add($"Id IN ({idList})");

        var whereClause = string.Join("\n          AND ", bedingungen);

        // OcrSnippet holds the first 300 characters of the OCR text. The query has no ORDER BY, so
        // SQLite's scan order decides which rows remain under LIMIT.
        var sql = $@"
            SELECT *,
                CASE WHEN OcrText IS NOT NULL
                     THEN substr(OcrText, 1, 300)
                     ELSE NULL
                END AS OcrSnippet
            FROM DokumentArchiv
            WHERE {whereClause}
            LIMIT @MaxErgebnisse";

        var cmd = new CommandDefinition(sql, dp, cancellationToken: ct);

        var result = await conn.QueryAsync<Dokument>(cmd);
        return result.ToList();
    }

    /// <summary>
    /// Doubles any double quotes, removes leading dots, and wraps a term containing ( ) ^ + or - in
    /// quotes, so A-17 becomes "A-17". The bare words AND, OR and NOT, in any case, are quoted as
    /// well so that they are searched as words rather than read as operators.
    /// </summary>
    private static string EscapeFts(string term)
    {
        term = term.Replace("\"", "\"\"");
        term = term.TrimStart('.');
        if (term.IndexOfAny(['(', ')', '^', '+', '-']) >= 0)
            term = "\"" + term + "\"";
        if (term.Equals("AND", StringComparison.OrdinalIgnoreCase) ||
            term.Equals("OR", StringComparison.OrdinalIgnoreCase) ||
            term.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            term = "\"" + term + "\"";
        return term;
    }

    /// <summary>
    /// Searches file name and path text only, without FTS or OCR text, and returns the most
    /// recently modified files first.
    /// </summary>
    public async Task<List<Dokument>> SchnellSucheAsync(string suchbegriff, int maxErgebnisse = 10)
    {
        using var conn = CreateConnection();
        
        var result = await conn.QueryAsync<Dokument>(@"
            SELECT * FROM DokumentArchiv
            WHERE IstGeloescht = 0
              AND (Dateiname LIKE @Pattern OR PfadSuchtext LIKE @Pattern)
            ORDER BY DateiGeaendertAm DESC
            LIMIT @MaxErgebnisse",
            new { Pattern = $"%{suchbegriff}%", MaxErgebnisse = maxErgebnisse });
        return result.ToList();
    }

    /// <summary>
    /// An aggregate query without GROUP BY returns one row even when no document exists. The size
    /// is divided by 1024 twice in integer arithmetic, so 5,000,000 bytes gives 4 MB (5,000,000 /
    /// 1024 = 4882, then / 1024 = 4).
    /// </summary>
    public async Task<ArchivStatistik> HoleStatistikAsync()
    {
        using var conn = CreateConnection();
        
        var result = await conn.QuerySingleOrDefaultAsync<ArchivStatistik>(@"
            SELECT 
                COUNT(*) AS GesamtDokumente,
                SUM(CASE WHEN OcrStatus = 'Verarbeitet' THEN 1 ELSE 0 END) AS MitOcr,
                SUM(CASE WHEN OcrStatus = 'Ausstehend' THEN 1 ELSE 0 END) AS OcrAusstehend,
                SUM(CASE WHEN OcrStatus = 'Fehler' THEN 1 ELSE 0 END) AS OcrFehler,
                COALESCE(SUM(DateiGroesse), 0) / 1024 / 1024 AS GesamtGroesseMB,
                COALESCE(SUM(Seitenanzahl), 0) AS GesamtSeiten
            FROM DokumentArchiv
            WHERE IstGeloescht = 0");
        return result ?? new ArchivStatistik();
    }

    /// <summary>
    /// Checks each non-deleted path on disk, up to 8 at a time, and flags missing ones with
    /// IstGeloescht = 1 instead of deleting them. DokumentSpeichernAsync clears the flag if the
    /// same path is saved again. Returns the number of rows flagged.
    /// </summary>
    public async Task<int> BereinigeFehlendeDateienAsync()
    {
        using var conn = CreateConnection();
        var docs = (await conn.QueryAsync<(int Id, string Dateipfad)>(
            "SELECT Id, Dateipfad FROM DokumentArchiv WHERE IstGeloescht = 0")).ToList();

        // A ConcurrentBag is used because the loop body runs on several threads at once.
        var zuLoeschen = new ConcurrentBag<int>();
        await Parallel.ForEachAsync(docs, new ParallelOptions { MaxDegreeOfParallelism = 8 }, async (doc, _) =>
        {
            if (!File.Exists(doc.Dateipfad))
                zuLoeschen.Add(doc.Id);
            // The body does no async work; this line only completes the async lambda.
            await Task.CompletedTask;
        });

        if (zuLoeschen.IsEmpty) return 0;

        // The Ids are ints, so the inlined list holds only digits and commas.
        var ids = string.Join(",", zuLoeschen);
        await conn.ExecuteAsync(
            $"UPDATE DokumentArchiv SET IstGeloescht = 1, AktualisiertAm = datetime('now', 'localtime') WHERE Id IN ({ids})");

        return zuLoeschen.Count;
    }

    /// <summary>
    /// Flagged rows count as absent, even though their Dateipfad still takes the UNIQUE slot.
    /// </summary>
    public async Task<bool> ExistiertAsync(string dateipfad)
    {
        using var conn = CreateConnection();
        var count = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM DokumentArchiv WHERE Dateipfad = @Dateipfad AND IstGeloescht = 0",
            new { Dateipfad = dateipfad });
        return count > 0;
    }

    /// <summary>
    /// Returns every non-deleted row that has a review date, unsorted, with the same 300-character
    /// OcrSnippet as the search.
    /// </summary>
    public async Task<List<Dokument>> HoleVorlageterminDokumenteAsync()
    {
        using var conn = CreateConnection();
        var result = await conn.QueryAsync<Dokument>(@"
            SELECT *,
                CASE WHEN OcrText IS NOT NULL
                     THEN substr(OcrText, 1, 300)
                     ELSE NULL
                END AS OcrSnippet
            FROM DokumentArchiv
            WHERE IstGeloescht = 0
              AND Vorlagetermin IS NOT NULL");
        return result.ToList();
    }

    /// <summary>
    /// Returns null when no non-deleted row has this path or when the stored text does not parse.
    /// TryParse uses the current culture.
    /// </summary>
    public async Task<DateTime?> HoleDateiGeaendertAmAsync(string dateipfad)
    {
        using var conn = CreateConnection();
        var result = await conn.ExecuteScalarAsync<string?>(
            "SELECT DateiGeaendertAm FROM DokumentArchiv WHERE Dateipfad = @Dateipfad AND IstGeloescht = 0",
            new { Dateipfad = dateipfad });
        return DateTime.TryParse(result, out var dt) ? dt : null;
    }

    /// <summary>
    /// Puts a changed file back into the OCR queue by clearing the results, setting OcrStatus to
    /// 'Ausstehend' and storing the new modification time, which HoleDateiGeaendertAmAsync then
    /// returns. It matches by path without checking IstGeloescht, so flagged rows are reset too.
    /// </summary>
    public async Task OcrZuruecksetzenAsync(string dateipfad, DateTime neuesGeaendertAm)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync(@"
        UPDATE DokumentArchiv SET
            OcrStatus = 'Ausstehend',
            OcrText = NULL,
            OcrFehler = NULL,
            OcrDatum = NULL,
            Seitenanzahl = NULL,
            DateiGeaendertAm = @GeaendertAm,
            AktualisiertAm = datetime('now', 'localtime')
        WHERE Dateipfad = @Dateipfad",
            new { Dateipfad = dateipfad, GeaendertAm = neuesGeaendertAm.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    /// <summary>
    /// Empties the archive and returns how many rows it held, flagged ones included;
    /// GescannteVerzeichnisse is left unchanged. The connection is opened once so that every step
    /// shares it.
    /// </summary>
    public async Task<int> AllesDatenLoeschenAsync()
    {
        using var conn = CreateConnection();
        conn.Open();

        var anzahl = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM DokumentArchiv");

        await conn.ExecuteAsync("DELETE FROM DokumentArchiv");
        // AUTOINCREMENT keeps the highest Id in sqlite_sequence. Removing that entry makes new Ids
        // start at 1 again.
        await conn.ExecuteAsync("DELETE FROM sqlite_sequence WHERE name='DokumentArchiv'");
        // 'rebuild' regenerates the FTS index from the now empty content table, clearing anything
        // the per-row delete trigger left behind.
        await conn.ExecuteAsync("INSERT INTO DokumentArchiv_fts(DokumentArchiv_fts) VALUES('rebuild')");
        // VACUUM rewrites the file to hand freed pages back to the file system. It cannot run
        // inside a transaction, and none is open here.
        await conn.ExecuteAsync("VACUUM");

        return anzahl;
    }

    public string DatenbankPfad => _dbPfad;

    /// <summary>
    /// Inserts or updates on the UNIQUE Pfad column. excluded refers to the proposed row, so a
    /// rescan overwrites the subfolder flag and the scan time. The bool is stored as 1 or 0.
    /// </summary>
    public async Task VerzeichnisSpeichernAsync(string pfad, bool mitUnterverzeichnissen)
    {
        using var conn = CreateConnection();
        await conn.ExecuteAsync(@"
            INSERT INTO GescannteVerzeichnisse (Pfad, MitUnterverzeichnissen, LetzterScanAm)
            VALUES (@Pfad, @MitUnterverzeichnissen, datetime('now', 'localtime'))
            ON CONFLICT(Pfad) DO UPDATE SET
                MitUnterverzeichnissen = excluded.MitUnterverzeichnissen,
                LetzterScanAm = excluded.LetzterScanAm",
            new { Pfad = pfad, MitUnterverzeichnissen = mitUnterverzeichnissen ? 1 : 0 });
    }

    /// <summary>
    /// Returns every scanned folder sorted by path, including those copied in by the startup
    /// migration.
    /// </summary>
    public async Task<List<GescannteVerzeichnis>> HoleGescannteVerzeichnisseAsync()
    {
        using var conn = CreateConnection();
        var result = await conn.QueryAsync<GescannteVerzeichnis>(
            "SELECT Pfad, MitUnterverzeichnissen, LetzterScanAm FROM GescannteVerzeichnisse ORDER BY Pfad");
        return result.ToList();
    }
}
