/*
 * Provides UI texts in seven languages from a built-in table, with one process-wide current
 * language. At startup Initialize takes the code saved in a text file under the roaming
 * application data folder, or else the operating system's UI language if it is listed in
 * Languages, or else German. SetLanguage accepts only codes that have a table, writes the choice
 * to that file and raises the static LanguageChanged event so listeners can re-read their texts
 * through Get. Get falls back from the current language to German and finally to the key itself,
 * so it works even before Initialize runs.
 */
using System.IO;

namespace DokuSuche.Helpers;

/// <summary>
/// Singleton: the private constructor leaves Instance as the only object, but the language list,
/// the file path, the text table and LanguageChanged are static, so listeners subscribe on the type
/// rather than on Instance.
/// </summary>
public class LanguageManager
{
    /// <summary>
    /// Static field initializers run in textual order, so this instance is created while Languages,
    /// _settingsFile and _t further down are still null; the constructor must therefore not touch
    /// any of them.
    /// </summary>
    public static LanguageManager Instance { get; } = new();
    /// <summary>
    /// Starts as German until Initialize or SetLanguage runs; the private setter keeps all changes
    /// inside this class. Initialize can store a code that has no table, in which case Get serves
    /// the German texts.
    /// </summary>
    public string CurrentLanguage { get; private set; } = "de";
    /// <summary>
    /// Private so that no second object with its own CurrentLanguage can be created outside the
    /// class.
    /// </summary>
    private LanguageManager() { }

    // Alle verfügbaren Sprachen: (Code, Flagge, Anzeigename)
    public static readonly (string Code, string Flag, string Name)[] Languages =
    {
        ("de", "🇩🇪", "Deutsch"),
        ("en", "🇬🇧", "English"),
        ("es", "🇪🇸", "Español"),
        ("fr", "🇫🇷", "Français"),
        ("pt", "🇵🇹", "Português"),
        ("ro", "🇷🇴", "Română"),
        ("nl", "🇳🇱", "Nederlands"),
    };

    /// <summary>
    /// Roaming application data path, e.g. %AppData%\DokuSuche\language.txt on Windows; the file
    /// holds nothing but the bare language code.
    /// </summary>
    private static readonly string _settingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DokuSuche", "language.txt");

    /// <summary>
    /// Raised only by SetLanguage, after CurrentLanguage is updated and saved, with the new code as
    /// argument; Initialize does not raise it. Because the event is static, every subscribed
    /// handler stays referenced for the life of the process unless it unsubscribes.
    /// </summary>
    public static event Action<string>? LanguageChanged;

    /// <summary>
    /// Call once at startup before texts are read: it sets the language without writing the file
    /// and without raising LanguageChanged, so nobody is notified of this first choice.
    /// </summary>
    public void Initialize()
    {
        // Gespeicherte Sprache oder Systemsprache
        var saved = Load();
        // A saved code is taken as-is, without checking it against the table; e.g. a file
        // containing "it" sets CurrentLanguage to "it", and Get then returns German texts. Load
        // has already trimmed it, so "fr" followed by a newline still counts as "fr".
        if (!string.IsNullOrEmpty(saved))
        {
            CurrentLanguage = saved;
            // Returning here lets a saved choice win over the system language.
            return;
        }
        // Reached only when nothing usable was loaded: missing file, empty or whitespace-only
        // content, or a read error.
        CurrentLanguage = DetectSystemLanguage();
    }

    public void SetLanguage(string lang)
    {
        // Codes without a table are ignored silently: nothing is saved and no event fires. The
        // check is against _t while DetectSystemLanguage checks Languages, so adding a language
        // needs an entry in both.
        if (!_t.ContainsKey(lang)) return;
        // Set before saving and before the event so that handlers calling Get already receive
        // texts in the new language.
        CurrentLanguage = lang;
        // Save swallows write errors, so the switch still applies for this session but may not be
        // there after a restart.
        Save(lang);
        // Fires even when lang equals the current language, since there is no comparison with the
        // old value.
        LanguageChanged?.Invoke(lang);
    }

    /// <summary>
    /// Lookup order: the current language's table, then the German table, then the key itself. E.g.
    /// with "fr", Get("login.btn_login") gives "Se connecter"; a key missing in French but present
    /// in German yields the German text; an unknown key such as "x.y" comes back unchanged, so an
    /// untranslated key shows up verbatim in the UI instead of failing.
    /// </summary>
    public string Get(string key) =>
        _t.TryGetValue(CurrentLanguage, out var d) && d.TryGetValue(key, out var v) ? v :
        _t.TryGetValue("de", out var de) && de.TryGetValue(key, out var dv) ? dv : key;

    /// <summary>
    /// Writes the bare code, replacing any earlier content of the file.
    /// </summary>
    private static void Save(string lang)
    {
        // The directory is created first because WriteAllText does not create missing folders; any
        // IO or permission error is caught and dropped, so callers never see a failure.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!); File.WriteAllText(_settingsFile, lang); }
        catch { }
    }

    /// <summary>
    /// Returns an empty string rather than throwing when the file is missing or cannot be read, so
    /// Initialize only has to test with IsNullOrEmpty.
    /// </summary>
    private static string Load()
    {
        // Trim removes a trailing newline or spaces from a hand-edited file, e.g. "en\r\n" becomes
        // "en".
        try { return File.Exists(_settingsFile) ? File.ReadAllText(_settingsFile).Trim() : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Maps the UI culture of the operating system to a supported code, falling back to German.
    /// </summary>
    private static string DetectSystemLanguage()
    {
        // Only the two-letter language part is used, so regional cultures collapse: fr-CA and
        // fr-FR both give "fr", pt-BR gives "pt".
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
        // Array.Find returns the default tuple when no entry matches; its Code is null, so the
        // property pattern fails and "de" is returned, e.g. for "it" or "pl". On a match the
        // pattern binds the Code from Languages, which equals lang.
        return Array.Find(Languages, l => l.Code == lang) is { Code: { Length: > 0 } code } ? code : "de";
    }

    // ── Übersetzungen aller 7 Sprachen ───────────────────────────────────
    private static readonly Dictionary<string, Dictionary<string, string>> _t = new()
    {
        ["de"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Anmelden",
            ["login.subtitle"]        = "Für OCR bitte anmelden",
            ["login.hint_email"]      = "E-Mail",
            ["login.hint_password"]   = "Passwort",
            ["login.stay_logged_in"]  = "Angemeldet bleiben",
            ["login.btn_offline"]     = "Ohne Login weiter",
            ["login.btn_login"]       = "Anmelden",
            ["login.btn_loading"]     = "Bitte warten...",
            ["login.new_here"]        = "Neu hier?",
            ["login.register_link"]   = "Kostenlos registrieren",
            ["login.tooltip_offline"] = "App ohne OCR-Funktion nutzen",
            ["reg.window_title"]      = "Kostenlos registrieren – DokuSuche",
            ["reg.heading"]           = "Kostenlosen Account erstellen",
            ["reg.subtitle"]          = "Starten Sie mit 250 Gratis-Seiten OCR",
            ["reg.hint_firstname"]    = "Vorname",
            ["reg.hint_lastname"]     = "Nachname",
            ["reg.hint_email"]        = "E-Mail-Adresse",
            ["reg.hint_password"]     = "Passwort (mind. 8 Zeichen)",
            ["reg.hint_password2"]    = "Passwort wiederholen",
            ["reg.btn_register"]      = "Kostenlos registrieren",
            ["reg.terms"]             = "Mit der Registrierung akzeptieren Sie unsere Nutzungsbedingungen und Datenschutzerklärung.",
            ["reg.already"]           = "Bereits registriert?",
            ["reg.to_login"]          = "Zum Login",
            ["reg.success_title"]     = "Willkommen bei DokuSuche",
            ["reg.success_msg"]       = "Registrierung erfolgreich!\n\nBitte prüfen Sie Ihre E-Mails und bestätigen Sie Ihre Registrierung.\nDanach können Sie sich anmelden.",
            ["reg.val_email"]         = "Bitte eine gültige E-Mail-Adresse eingeben.",
            ["reg.val_name"]          = "Bitte Vor- und Nachnamen eingeben.",
            ["reg.val_password"]      = "Das Passwort muss mindestens 8 Zeichen lang sein.",
            ["reg.val_password_match"] = "Die Passwörter stimmen nicht überein.",
            ["reg.error_unexpected"]  = "Ein unerwarteter Fehler ist aufgetreten.",
            ["login.val_email"]       = "Bitte E-Mail eingeben",
            ["login.val_password"]    = "Bitte Passwort eingeben",
            ["login.error_credentials"] = "E-Mail oder Passwort falsch",
            ["login.error_prefix"]    = "Fehler",
            ["login.error_connection"] = "Verbindungsfehler",

                },
        ["en"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Sign In",
            ["login.subtitle"]        = "Please sign in to use OCR",
            ["login.hint_email"]      = "Email",
            ["login.hint_password"]   = "Password",
            ["login.stay_logged_in"]  = "Stay logged in",
            ["login.btn_offline"]     = "Continue without login",
            ["login.btn_login"]       = "Sign in",
            ["login.btn_loading"]     = "Please wait...",
            ["login.new_here"]        = "New here?",
            ["login.register_link"]   = "Register for free",
            ["login.tooltip_offline"] = "Use app without OCR",
            ["reg.window_title"]      = "Register for free – DokuSuche",
            ["reg.heading"]           = "Create a free account",
            ["reg.subtitle"]          = "Start with 250 free OCR pages",
            ["reg.hint_firstname"]    = "First name",
            ["reg.hint_lastname"]     = "Last name",
            ["reg.hint_email"]        = "Email address",
            ["reg.hint_password"]     = "Password (min. 8 characters)",
            ["reg.hint_password2"]    = "Confirm password",
            ["reg.btn_register"]      = "Register for free",
            ["reg.terms"]             = "By registering you accept our terms of use and privacy policy.",
            ["reg.already"]           = "Already registered?",
            ["reg.to_login"]          = "To login",
            ["reg.success_title"]     = "Welcome to DokuSuche",
            ["reg.success_msg"]       = "Registration successful!\n\nPlease check your emails and confirm your registration.\nThen you can sign in.",
            ["reg.val_email"]         = "Please enter a valid email address.",
            ["reg.val_name"]          = "Please enter your first and last name.",
            ["reg.val_password"]      = "Password must be at least 8 characters.",
            ["reg.val_password_match"] = "Passwords do not match.",
            ["reg.error_unexpected"]  = "An unexpected error occurred.",
            ["login.val_email"]       = "Please enter your email",
            ["login.val_password"]    = "Please enter your password",
            ["login.error_credentials"] = "Email or password incorrect",
            ["login.error_prefix"]    = "Error",
            ["login.error_connection"] = "Connection error",

                },
        ["es"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Iniciar sesión",
            ["login.subtitle"]        = "Inicia sesión para usar OCR",
            ["login.hint_email"]      = "Correo electrónico",
            ["login.hint_password"]   = "Contraseña",
            ["login.stay_logged_in"]  = "Mantener sesión iniciada",
            ["login.btn_offline"]     = "Continuar sin cuenta",
            ["login.btn_login"]       = "Iniciar sesión",
            ["login.btn_loading"]     = "Por favor espere...",
            ["login.new_here"]        = "¿Nuevo aquí?",
            ["login.register_link"]   = "Registrarse gratis",
            ["login.tooltip_offline"] = "Usar la app sin OCR",
            ["reg.window_title"]      = "Registro gratuito – DokuSuche",
            ["reg.heading"]           = "Crear una cuenta gratuita",
            ["reg.subtitle"]          = "Empiece con 250 páginas OCR gratis",
            ["reg.hint_firstname"]    = "Nombre",
            ["reg.hint_lastname"]     = "Apellido",
            ["reg.hint_email"]        = "Dirección de correo",
            ["reg.hint_password"]     = "Contraseña (mín. 8 caracteres)",
            ["reg.hint_password2"]    = "Confirmar contraseña",
            ["reg.btn_register"]      = "Registrarse gratis",
            ["reg.terms"]             = "Al registrarse acepta nuestros términos de uso y política de privacidad.",
            ["reg.already"]           = "¿Ya registrado?",
            ["reg.to_login"]          = "Ir al login",
            ["reg.success_title"]     = "Bienvenido a DokuSuche",
            ["reg.success_msg"]       = "¡Registro exitoso!\n\nPor favor revise sus correos y confirme su registro.\nDespués podrá iniciar sesión.",
            ["reg.val_email"]         = "Por favor ingrese un correo electrónico válido.",
            ["reg.val_name"]          = "Por favor ingrese su nombre y apellido.",
            ["reg.val_password"]      = "La contraseña debe tener al menos 8 caracteres.",
            ["reg.val_password_match"] = "Las contraseñas no coinciden.",
            ["reg.error_unexpected"]  = "Ocurrió un error inesperado.",
            ["login.val_email"]       = "Por favor ingrese su correo",
            ["login.val_password"]    = "Por favor ingrese su contraseña",
            ["login.error_credentials"] = "Correo o contraseña incorrectos",
            ["login.error_prefix"]    = "Error",
            ["login.error_connection"] = "Error de conexión",

                },
        ["fr"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Connexion",
            ["login.subtitle"]        = "Connectez-vous pour utiliser l'OCR",
            ["login.hint_email"]      = "E-mail",
            ["login.hint_password"]   = "Mot de passe",
            ["login.stay_logged_in"]  = "Rester connecté",
            ["login.btn_offline"]     = "Continuer sans compte",
            ["login.btn_login"]       = "Se connecter",
            ["login.btn_loading"]     = "Veuillez patienter...",
            ["login.new_here"]        = "Nouveau ici ?",
            ["login.register_link"]   = "S'inscrire gratuitement",
            ["login.tooltip_offline"] = "Utiliser l'app sans OCR",
            ["reg.window_title"]      = "Inscription gratuite – DokuSuche",
            ["reg.heading"]           = "Créer un compte gratuit",
            ["reg.subtitle"]          = "Commencez avec 250 pages OCR offertes",
            ["reg.hint_firstname"]    = "Prénom",
            ["reg.hint_lastname"]     = "Nom de famille",
            ["reg.hint_email"]        = "Adresse e-mail",
            ["reg.hint_password"]     = "Mot de passe (min. 8 caractères)",
            ["reg.hint_password2"]    = "Confirmer le mot de passe",
            ["reg.btn_register"]      = "S'inscrire gratuitement",
            ["reg.terms"]             = "En vous inscrivant, vous acceptez nos conditions d'utilisation et notre politique de confidentialité.",
            ["reg.already"]           = "Déjà inscrit ?",
            ["reg.to_login"]          = "Connexion",
            ["reg.success_title"]     = "Bienvenue sur DokuSuche",
            ["reg.success_msg"]       = "Inscription réussie !\n\nVeuillez vérifier vos e-mails et confirmer votre inscription.\nVous pourrez ensuite vous connecter.",
            ["reg.val_email"]         = "Veuillez entrer une adresse e-mail valide.",
            ["reg.val_name"]          = "Veuillez entrer votre prénom et nom.",
            ["reg.val_password"]      = "Le mot de passe doit comporter au moins 8 caractères.",
            ["reg.val_password_match"] = "Les mots de passe ne correspondent pas.",
            ["reg.error_unexpected"]  = "Une erreur inattendue est survenue.",
            ["login.val_email"]       = "Entrez votre e-mail",
            ["login.val_password"]    = "Entrez votre mot de passe",
            ["login.error_credentials"] = "E-mail ou mot de passe incorrect",
            ["login.error_prefix"]    = "Erreur",
            ["login.error_connection"] = "Erreur de connexion",

                },
        ["pt"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Iniciar sessão",
            ["login.subtitle"]        = "Inicie sessão para usar OCR",
            ["login.hint_email"]      = "E-mail",
            ["login.hint_password"]   = "Palavra-passe",
            ["login.stay_logged_in"]  = "Manter sessão iniciada",
            ["login.btn_offline"]     = "Continuar sem conta",
            ["login.btn_login"]       = "Entrar",
            ["login.btn_loading"]     = "Por favor aguarde...",
            ["login.new_here"]        = "Novo aqui?",
            ["login.register_link"]   = "Registar gratuitamente",
            ["login.tooltip_offline"] = "Usar a app sem OCR",
            ["reg.window_title"]      = "Registo gratuito – DokuSuche",
            ["reg.heading"]           = "Criar uma conta gratuita",
            ["reg.subtitle"]          = "Comece com 250 páginas OCR grátis",
            ["reg.hint_firstname"]    = "Nome",
            ["reg.hint_lastname"]     = "Apelido",
            ["reg.hint_email"]        = "Endereço de e-mail",
            ["reg.hint_password"]     = "Palavra-passe (mín. 8 caracteres)",
            ["reg.hint_password2"]    = "Confirmar palavra-passe",
            ["reg.btn_register"]      = "Registar gratuitamente",
            ["reg.terms"]             = "Ao registar-se aceita os nossos termos de uso e política de privacidade.",
            ["reg.already"]           = "Já registado?",
            ["reg.to_login"]          = "Para o login",
            ["reg.success_title"]     = "Bem-vindo ao DokuSuche",
            ["reg.success_msg"]       = "Registo bem-sucedido!\n\nPor favor verifique os seus e-mails e confirme o seu registo.\nDepois poderá iniciar sessão.",
            ["reg.val_email"]         = "Por favor insira um e-mail válido.",
            ["reg.val_name"]          = "Por favor insira o seu nome e apelido.",
            ["reg.val_password"]      = "A palavra-passe deve ter pelo menos 8 caracteres.",
            ["reg.val_password_match"] = "As palavras-passe não coincidem.",
            ["reg.error_unexpected"]  = "Ocorreu um erro inesperado.",
            ["login.val_email"]       = "Insira o seu e-mail",
            ["login.val_password"]    = "Insira a sua palavra-passe",
            ["login.error_credentials"] = "E-mail ou palavra-passe incorretos",
            ["login.error_prefix"]    = "Erro",
            ["login.error_connection"] = "Erro de ligação",

                },
        ["ro"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Autentificare",
            ["login.subtitle"]        = "Conectați-vă pentru a folosi OCR",
            ["login.hint_email"]      = "E-mail",
            ["login.hint_password"]   = "Parolă",
            ["login.stay_logged_in"]  = "Rămâi conectat",
            ["login.btn_offline"]     = "Continuați fără cont",
            ["login.btn_login"]       = "Conectare",
            ["login.btn_loading"]     = "Vă rugăm așteptați...",
            ["login.new_here"]        = "Nou aici?",
            ["login.register_link"]   = "Înregistrare gratuită",
            ["login.tooltip_offline"] = "Folosiți aplicația fără OCR",
            ["reg.window_title"]      = "Înregistrare gratuită – DokuSuche",
            ["reg.heading"]           = "Creați un cont gratuit",
            ["reg.subtitle"]          = "Începeți cu 250 pagini OCR gratuite",
            ["reg.hint_firstname"]    = "Prenume",
            ["reg.hint_lastname"]     = "Nume de familie",
            ["reg.hint_email"]        = "Adresă de e-mail",
            ["reg.hint_password"]     = "Parolă (min. 8 caractere)",
            ["reg.hint_password2"]    = "Confirmați parola",
            ["reg.btn_register"]      = "Înregistrare gratuită",
            ["reg.terms"]             = "Prin înregistrare acceptați termenii de utilizare și politica de confidențialitate.",
            ["reg.already"]           = "Deja înregistrat?",
            ["reg.to_login"]          = "La autentificare",
            ["reg.success_title"]     = "Bun venit la DokuSuche",
            ["reg.success_msg"]       = "Înregistrare reușită!\n\nVă rugăm verificați e-mailurile și confirmați înregistrarea.\nDupă aceea vă puteți conecta.",
            ["reg.val_email"]         = "Vă rugăm introduceți o adresă de e-mail validă.",
            ["reg.val_name"]          = "Vă rugăm introduceți prenumele și numele.",
            ["reg.val_password"]      = "Parola trebuie să aibă cel puțin 8 caractere.",
            ["reg.val_password_match"] = "Parolele nu coincid.",
            ["reg.error_unexpected"]  = "A apărut o eroare neașteptată.",
            ["login.val_email"]       = "Introduceți e-mailul",
            ["login.val_password"]    = "Introduceți parola",
            ["login.error_credentials"] = "E-mail sau parolă incorecte",
            ["login.error_prefix"]    = "Eroare",
            ["login.error_connection"] = "Eroare de conexiune",

                },
        ["nl"] = new()
        {
            ["login.window_title"]    = "DokuSuche – Aanmelden",
            ["login.subtitle"]        = "Meld u aan voor OCR",
            ["login.hint_email"]      = "E-mail",
            ["login.hint_password"]   = "Wachtwoord",
            ["login.stay_logged_in"]  = "Ingelogd blijven",
            ["login.btn_offline"]     = "Doorgaan zonder login",
            ["login.btn_login"]       = "Aanmelden",
            ["login.btn_loading"]     = "Even geduld...",
            ["login.new_here"]        = "Nieuw hier?",
            ["login.register_link"]   = "Gratis registreren",
            ["login.tooltip_offline"] = "App gebruiken zonder OCR",
            ["reg.window_title"]      = "Gratis registreren – DokuSuche",
            ["reg.heading"]           = "Gratis account aanmaken",
            ["reg.subtitle"]          = "Start met 250 gratis OCR-pagina's",
            ["reg.hint_firstname"]    = "Voornaam",
            ["reg.hint_lastname"]     = "Achternaam",
            ["reg.hint_email"]        = "E-mailadres",
            ["reg.hint_password"]     = "Wachtwoord (min. 8 tekens)",
            ["reg.hint_password2"]    = "Wachtwoord bevestigen",
            ["reg.btn_register"]      = "Gratis registreren",
            ["reg.terms"]             = "Door u te registreren accepteert u onze gebruiksvoorwaarden en het privacybeleid.",
            ["reg.already"]           = "Al geregistreerd?",
            ["reg.to_login"]          = "Naar inloggen",
            ["reg.success_title"]     = "Welkom bij DokuSuche",
            ["reg.success_msg"]       = "Registratie geslaagd!\n\nControleer uw e-mails en bevestig uw registratie.\nDaarna kunt u inloggen.",
            ["reg.val_email"]         = "Voer een geldig e-mailadres in.",
            ["reg.val_name"]          = "Voer uw voor- en achternaam in.",
            ["reg.val_password"]      = "Het wachtwoord moet minimaal 8 tekens bevatten.",
            ["reg.val_password_match"] = "De wachtwoorden komen niet overeen.",
            ["reg.error_unexpected"]  = "Er is een onverwachte fout opgetreden.",
            ["login.val_email"]       = "Voer uw e-mailadres in",
            ["login.val_password"]    = "Voer uw wachtwoord in",
            ["login.error_credentials"] = "E-mail of wachtwoord onjuist",
            ["login.error_prefix"]    = "Fout",
            ["login.error_connection"] = "Verbindingsfout",
        },
    };
}
