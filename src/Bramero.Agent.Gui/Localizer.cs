/*
 * Picks one of six interface languages and returns UI strings in that language from a fixed table
 * keyed by identifiers. Init decides the language once: a saved code in a per-user file wins,
 * otherwise the Windows UI language, otherwise Spanish at position 0. That position is stored in
 * Index, and Translate and TranslateFormat read it to pick one entry from each string array. Save
 * only writes a code to the file and leaves Index unchanged, so a new choice takes effect the next
 * time Init runs. Codes, Names and every array in Texts share one position order, and that shared
 * order is what links a language to its strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bramero.Agent.Gui;

// Textos de la interfaz local y de los diálogos del equipo. La elección de
// idioma se guarda en RenleRen\language.txt y manda sobre el idioma de Windows.
internal static class Localizer
{
    /// <summary>
    /// Lowercase two-letter codes whose positions define the language index used everywhere else.
    /// They are compared case-sensitively against both the saved file text and
    /// CultureInfo.TwoLetterISOLanguageName, which returns lowercase codes such as "de" for de-DE
    /// or de-AT. For example, German Windows with no saved file gives "de", which is position 2. A
    /// new language has to be appended here, in Names, and at the same position in every Texts
    /// array. Otherwise Translate would read another language's entry or go past the end of an
    /// array.
    /// </summary>
    public static readonly string[] Codes = { "es", "en", "de", "fr", "pt", "it" };
    /// <summary>
    /// Display names in each language's own spelling, kept at the same positions as Codes. An index
    /// picked from this list names the same language in Codes, so it can be passed straight to
    /// Save. Reordering one array without the other would save the wrong code.
    /// </summary>
    public static readonly string[] Names =
        { "Español", "English", "Deutsch", "Français", "Português", "Italiano" };

    /// <summary>
    /// Only Init assigns this. Before Init runs it keeps the int default of 0, so Code is "es" and
    /// Translate returns Spanish. Init always leaves it between 0 and 5, because a lookup miss of
    /// -1 is raised to 0. Both Translate and Code index arrays with it without any further bounds
    /// check.
    /// </summary>
    public static int Index { get; private set; }
    /// <summary>
    /// The two-letter code for the active Index, such as "en" when Index is 1. It is computed on
    /// each read, so it follows Index if Init runs again.
    /// </summary>
    public static string Code => Codes[Index];

    /// <summary>
    /// Builds the path on every access from the per-user local application data folder, for example
    /// …\AppData\Local\RenleRen\language.txt. The setting is therefore per Windows user and is not
    /// shared between accounts. Init reads this path and Save creates its parent folder before
    /// writing.
    /// </summary>
    private static string PrefFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenleRen", "language.txt");

    /// <summary>
    /// Sets Index from the saved preference or, when there is none, from the Windows UI language.
    /// It does not change CultureInfo.CurrentCulture or CurrentUICulture, so number and date
    /// formatting in TranslateFormat still follow Windows settings. Strings are fetched live from
    /// Index, but callers that have already copied translated text into controls will keep the old
    /// text until they call Translate again.
    /// </summary>
    public static void Init()
    {
        // null here means "no preference read". Only this state makes the Windows-language
        // fallback run below. A file that exists and holds any text leaves saved non-null, even
        // when that text is not a known code.
        string? saved = null;
        // Only I/O and access-denied failures are swallowed, and both leave saved null, so a file
        // that cannot be read behaves like a missing file. Any other exception type is not caught
        // here and propagates out of Init.
        try
        {
            // File.Exists returns false rather than throwing when the path cannot be checked, so
            // that case also falls through to the Windows language. If the file disappears between
            // this check and the read, ReadAllText throws FileNotFoundException, which is an
            // IOException and is caught above. Trim removes a trailing newline or spaces, so a
            // file edited by hand to contain "fr" and a line break still matches.
            if (System.IO.File.Exists(PrefFile))
                saved = System.IO.File.ReadAllText(PrefFile).Trim();
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }

        // The fallback applies only when nothing was read. For example, a Windows UI in French
        // with no file gives "fr". Because it uses CurrentUICulture, it follows the display
        // language, not the regional format settings.
        saved ??= CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Array.IndexOf returns -1 for an unknown code, such as "nl" from Dutch Windows or "EN"
        // typed in uppercase. Math.Max turns that into 0, so any unmatched value selects Spanish.
        // A match returns its position directly: "it" gives 5.
        Index = Math.Max(0, Array.IndexOf(Codes, saved));
    }

    /// <summary>
    /// Writes the code at the given position to the preference file for the next Init. It does not
    /// update Index, so the running process keeps its current language until Init is called again.
    /// Passing an index outside 0–5 makes Codes[index] throw IndexOutOfRangeException. That
    /// exception is not one of the two caught below, so it reaches the caller.
    /// </summary>
    public static void Save(int index)
    {
        // I/O and permission failures are discarded without any signal to the caller. In that case
        // the file keeps its previous content, or stays absent, and the next Init falls back to
        // the Windows language.
        try
        {
            // Creates the RenleRen folder under local application data if needed; this does
            // nothing when the folder already exists. GetDirectoryName cannot return null for this
            // combined path, and the null-forgiving operator only silences the compiler's nullable
            // warning. Without this step, the first save on a new profile would fail with
            // DirectoryNotFoundException, an IOException that would be swallowed.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrefFile)!);
            // Replaces the whole file with just the code, for example "pt" with no newline. Init
            // trims what it reads anyway, so a trailing line break added by other tools does no
            // harm.
            System.IO.File.WriteAllText(PrefFile, Codes[index]);
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Looks up the key in Texts, a case-sensitive match under the default string comparer, and
    /// returns the entry at Index. With Index 1, "accept" gives "Accept"; with Index 4, "free"
    /// gives "Grátis". An unknown key is returned unchanged, so a misspelt identifier shows up as
    /// raw text in the UI rather than throwing. The lookup assumes every array has an entry at
    /// Index, which is why each array is written in Codes order with one string per language.
    /// </summary>
    public static string Translate(string key) => Texts.TryGetValue(key, out var v) ? v[Index] : key;

    /// <summary>
    /// Translates the key and then fills {0}, {1} and so on with args. The formatting uses
    /// CurrentCulture, the Windows regional settings, not the selected language, so a number may
    /// get a separator that does not match the language of the text. For example, "serverError"
    /// with 500 and Index 2 gives "Serverfehler: 500.". A template with more placeholders than
    /// args, such as "updateAsk" given one argument, makes string.Format throw FormatException. An
    /// unknown key is used as the format string itself.
    /// </summary>
    public static string TranslateFormat(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Translate(key), args);

    // Orden de los textos: español, inglés, alemán, francés, portugués, italiano.
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        // --- Pantalla del técnico ---
        ["techPlaceholder"] = new[]
        {
            "¿Vas a ayudar? Escribe el código de 9 dígitos de la sesión",
            "Helping someone? Type the 9-digit session code",
            "Helfen Sie jemandem? 9-stelligen Sitzungscode eingeben",
            "Vous aidez quelqu'un ? Saisissez le code de session à 9 chiffres",
            "Vai ajudar? Escreva o código de 9 dígitos da sessão",
            "Devi aiutare? Scrivi il codice di sessione a 9 cifre",
        },
        ["helpBtn"] = new[] { "Ayudar  ➔", "Help  ➔", "Helfen  ➔", "Aider  ➔", "Ajudar  ➔", "Aiuta  ➔" },
        ["codeNineDigits"] = new[]
        {
            "Escribe los 9 dígitos del código del otro ordenador.",
            "Type the 9-digit code of the other computer.",
            "Geben Sie den 9-stelligen Code des anderen Computers ein.",
            "Saisissez le code à 9 chiffres de l'autre ordinateur.",
            "Escreva o código de 9 dígitos do outro computador.",
            "Scrivi il codice di 9 cifre dell'altro computer.",
        },
        ["recentTitle"] = new[] { "Sesiones recientes", "Recent sessions", "Letzte Sitzungen", "Sessions récentes", "Sessões recentes", "Sessioni recenti" },
        ["recentEmpty"] = new[]
        {
            "Aquí aparecerán los equipos a los que te conectes.",
            "Computers you connect to will appear here.",
            "Hier erscheinen die Computer, mit denen Sie sich verbinden.",
            "Les ordinateurs auxquels vous vous connectez apparaîtront ici.",
            "Aqui aparecerão os computadores a que se ligar.",
            "Qui appariranno i computer a cui ti colleghi.",
        },
        ["recentConnect"] = new[] { "Conectar", "Connect", "Verbinden", "Se connecter", "Ligar", "Connetti" },
        ["recentRename"] = new[] { "Poner nombre", "Rename", "Umbenennen", "Renommer", "Dar nome", "Rinomina" },
        ["recentRemove"] = new[] { "Quitar de recientes", "Remove from recent", "Aus Verlauf entfernen", "Retirer des récents", "Remover dos recentes", "Rimuovi dai recenti" },
        ["recentHint"] = new[]
        {
            "Clic para conectar · clic derecho para más opciones",
            "Click to connect · right-click for options",
            "Klicken zum Verbinden · Rechtsklick für Optionen",
            "Cliquez pour vous connecter · clic droit pour les options",
            "Clique para ligar · botão direito para opções",
            "Clic per connetterti · tasto destro per le opzioni",
        },
        ["viewerNewTab"] = new[]
        {
            "Conectar con otro equipo", "Connect to another computer", "Mit einem anderen Computer verbinden",
            "Se connecter à un autre ordinateur", "Ligar a outro computador", "Connetti a un altro computer",
        },
        ["viewerCloseTab"] = new[]
        {
            "Desconectar y cerrar", "Disconnect and close", "Trennen und schließen",
            "Déconnecter et fermer", "Desligar e fechar", "Disconnetti e chiudi",
        },
        ["webviewMissing"] = new[]
        {
            "Falta el componente Microsoft Edge WebView2 para mostrar la pantalla remota. ¿Quieres descargarlo (gratuito, de Microsoft)?",
            "The Microsoft Edge WebView2 component is required to show the remote screen. Download it (free, from Microsoft)?",
            "Für die Fernanzeige wird Microsoft Edge WebView2 benötigt. Jetzt herunterladen (kostenlos, von Microsoft)?",
            "Le composant Microsoft Edge WebView2 est nécessaire pour afficher l'écran distant. Le télécharger (gratuit, Microsoft) ?",
            "Falta o componente Microsoft Edge WebView2 para mostrar o ecrã remoto. Quer descarregá-lo (gratuito, da Microsoft)?",
            "Serve il componente Microsoft Edge WebView2 per mostrare lo schermo remoto. Scaricarlo (gratuito, da Microsoft)?",
        },
        ["copiedForWeb"] = new[]
        {
            "Hemos copiado el código. En la web, pégalo en «Ayudar con un código» (Ctrl+V).\nEl visor del técnico funciona en el navegador.",
            "The code is copied. On the website, paste it into “Help with a code” (Ctrl+V).\nThe technician viewer runs in the browser.",
            "Der Code wurde kopiert. Fügen Sie ihn auf der Website unter „Mit einem Code helfen“ ein (Strg+V).\nDer Techniker-Viewer läuft im Browser.",
            "Le code a été copié. Sur le site, collez-le dans « Aider avec un code » (Ctrl+V).\nLa visionneuse du technicien fonctionne dans le navigateur.",
            "Copiámos o código. No site, cole-o em «Ajudar com um código» (Ctrl+V).\nO visualizador do técnico funciona no navegador.",
            "Abbiamo copiato il codice. Sul sito, incollalo in «Aiuta con un codice» (Ctrl+V).\nIl visualizzatore del tecnico funziona nel browser.",
        },

        // --- Antes de vincular ---
        ["installBar"] = new[]
        {
            "Estás usando la versión portátil. Instálala para tenerla siempre a mano en el Escritorio y el menú Inicio.",
            "You're using the portable version. Install it to keep it on your Desktop and Start menu.",
            "Sie nutzen die portable Version. Installieren Sie sie für Desktop und Startmenü.",
            "Vous utilisez la version portable. Installez-la pour l'avoir sur le Bureau et le menu Démarrer.",
            "Está a usar a versão portátil. Instale-a para a ter no Ambiente de Trabalho e no menu Iniciar.",
            "Stai usando la versione portatile. Installala per averla sul Desktop e nel menu Start.",
        },
        ["installBtn"] = new[]
        {
            "Instalar en este ordenador", "Install on this computer", "Auf diesem PC installieren",
            "Installer sur cet ordinateur", "Instalar neste computador", "Installa su questo computer",
        },
        ["starting"] = new[] { "Iniciando…", "Starting…", "Wird gestartet…", "Démarrage…", "A iniciar…", "Avvio…" },
        ["linkTitle"] = new[]
        {
            "Vincula este ordenador", "Link this computer", "Diesen PC verknüpfen",
            "Associer cet ordinateur", "Associar este computador", "Collega questo computer",
        },
        ["linkHelp"] = new[]
        {
            "Entra en {0} → Dispositivos → «Vincular ordenador»\ny escribe aquí el código que aparece. Solo se hace una vez.",
            "Go to {0} → Devices → “Link computer”\nand type the code shown here. You only do this once.",
            "Öffnen Sie {0} → Geräte → „PC verknüpfen“\nund geben Sie den Code hier ein. Nur einmal nötig.",
            "Allez sur {0} → Appareils → « Associer un ordinateur »\net saisissez ici le code affiché. Une seule fois suffit.",
            "Entre em {0} → Dispositivos → «Associar computador»\ne escreva aqui o código. Só é feito uma vez.",
            "Vai su {0} → Dispositivi → «Collega computer»\ne scrivi qui il codice. Si fa una sola volta.",
        },
        ["linkBtn"] = new[] { "Vincular", "Link", "Verknüpfen", "Associer", "Associar", "Collega" },

        // --- Ventana principal, equipo vinculado ---
        ["thisCode"] = new[]
        {
            "CÓDIGO DE ESTE ORDENADOR", "THIS COMPUTER'S CODE", "CODE DIESES PCS",
            "CODE DE CET ORDINATEUR", "CÓDIGO DESTE COMPUTADOR", "CODICE DI QUESTO COMPUTER",
        },
        ["gettingCode"] = new[]
        {
            "Obteniendo código…", "Getting code…", "Code wird abgerufen…",
            "Obtention du code…", "A obter código…", "Recupero codice…",
        },
        ["readyHelp"] = new[]
        {
            "Dicta este código a tu técnico. Deja esta ventana abierta: aquí te preguntaremos si aceptas.\nNada se comparte sin tu permiso. El código es el mismo mientras el programa esté abierto.",
            "Read this code to your technician. Keep this window open: we'll ask you here to accept.\nNothing is shared without your permission. The code stays the same while the app is open.",
            "Nennen Sie diesen Code Ihrem Techniker. Lassen Sie das Fenster offen: hier fragen wir Sie.\nNichts wird ohne Ihre Erlaubnis geteilt. Der Code bleibt gleich, solange das Programm läuft.",
            "Dictez ce code à votre technicien. Laissez cette fenêtre ouverte : nous vous demanderons ici.\nRien n'est partagé sans votre accord. Le code reste le même tant que l'application est ouverte.",
            "Dite este código ao seu técnico. Deixe esta janela aberta: perguntaremos aqui se aceita.\nNada é partilhado sem a sua autorização. O código mantém-se enquanto o programa estiver aberto.",
            "Detta questo codice al tuo tecnico. Lascia aperta questa finestra: qui ti chiederemo se accetti.\nNulla viene condiviso senza il tuo permesso. Il codice resta uguale finché il programma è aperto.",
        },
        ["copyCode"] = new[]
        {
            "Copiar código", "Copy code", "Code kopieren", "Copier le code", "Copiar código", "Copia codice",
        },
        ["allowFiles"] = new[]
        {
            "Permitir enviar y recibir archivos (se guardan en Descargas\\RenleRen)",
            "Allow sending and receiving files (saved in Downloads\\RenleRen)",
            "Senden und Empfangen von Dateien erlauben (gespeichert in Downloads\\RenleRen)",
            "Autoriser l'envoi et la réception de fichiers (enregistrés dans Téléchargements\\RenleRen)",
            "Permitir enviar e receber ficheiros (guardados em Transferências\\RenleRen)",
            "Consenti invio e ricezione di file (salvati in Download\\RenleRen)",
        },
        ["allowClipboard"] = new[]
        {
            "Permitir copiar y pegar texto entre los dos equipos",
            "Allow copying and pasting text between both computers",
            "Kopieren und Einfügen von Text zwischen beiden Computern erlauben",
            "Autoriser le copier-coller de texte entre les deux ordinateurs",
            "Permitir copiar e colar texto entre os dois computadores",
            "Consenti copia e incolla di testo tra i due computer",
        },
        ["allowControl"] = new[]
        {
            "Permitir también controlar mi ratón y teclado",
            "Also allow control of my mouse and keyboard",
            "Auch Steuerung von Maus und Tastatur erlauben",
            "Autoriser aussi le contrôle de ma souris et de mon clavier",
            "Permitir também controlar o meu rato e teclado",
            "Consenti anche il controllo di mouse e tastiera",
        },
        ["accept"] = new[] { "Aceptar", "Accept", "Annehmen", "Accepter", "Aceitar", "Accetta" },
        ["reject"] = new[] { "Rechazar", "Decline", "Ablehnen", "Refuser", "Recusar", "Rifiuta" },
        ["stopNow"] = new[] { "Detener ahora", "Stop now", "Jetzt beenden", "Arrêter maintenant", "Parar agora", "Interrompi ora" },
        ["panicHint"] = new[]
        {
            "Quitar el control: Ctrl+Mayús+F12", "Remove control: Ctrl+Shift+F12",
            "Steuerung entziehen: Strg+Umschalt+F12", "Retirer le contrôle : Ctrl+Maj+F12",
            "Retirar o controlo: Ctrl+Shift+F12", "Togli il controllo: Ctrl+Maiusc+F12",
        },

        // Tarjetas de la ventana principal.
        ["tileSecTitle"] = new[] { "🛡  Seguridad", "🛡  Security", "🛡  Sicherheit", "🛡  Sécurité", "🛡  Segurança", "🛡  Sicurezza" },
        ["tileSecBody"] = new[]
        {
            "Clave única de este equipo protegida por Windows. Cada conexión necesita tu «Aceptar».",
            "Unique key for this computer, protected by Windows. Every connection needs your “Accept”.",
            "Eindeutiger, von Windows geschützter Schlüssel. Jede Verbindung braucht Ihr „Annehmen“.",
            "Clé unique protégée par Windows. Chaque connexion nécessite votre « Accepter ».",
            "Chave única deste computador protegida pelo Windows. Cada ligação precisa do seu «Aceitar».",
            "Chiave unica protetta da Windows. Ogni connessione richiede il tuo «Accetta».",
        },
        ["tileCtlTitle"] = new[] { "🖱  Control", "🖱  Control", "🖱  Steuerung", "🖱  Contrôle", "🖱  Controlo", "🖱  Controllo" },
        ["tileCtlBody"] = new[]
        {
            "Ver y controlar son permisos distintos. Ctrl+Mayús+F12 corta el control al instante.",
            "Viewing and controlling are separate permissions. Ctrl+Shift+F12 cuts control instantly.",
            "Ansehen und Steuern sind getrennte Rechte. Strg+Umschalt+F12 beendet die Steuerung sofort.",
            "Voir et contrôler sont des autorisations distinctes. Ctrl+Maj+F12 coupe le contrôle aussitôt.",
            "Ver e controlar são permissões distintas. Ctrl+Shift+F12 corta o controlo de imediato.",
            "Vedere e controllare sono permessi distinti. Ctrl+Maiusc+F12 toglie subito il controllo.",
        },
        ["tileNetTitle"] = new[] { "⚡  Conexión", "⚡  Connection", "⚡  Verbindung", "⚡  Connexion", "⚡  Ligação", "⚡  Connessione" },
        ["tileNetBody"] = new[]
        {
            "Vídeo directo entre ordenadores, cifrado de extremo a extremo.",
            "Direct computer-to-computer video, end-to-end encrypted.",
            "Direktes Video zwischen PCs, Ende-zu-Ende verschlüsselt.",
            "Vidéo directe entre ordinateurs, chiffrée de bout en bout.",
            "Vídeo direto entre computadores, cifrado ponta a ponta.",
            "Video diretto tra computer, cifrato end-to-end.",
        },
        ["serverChecking"] = new[]
        {
            "Servidor: comprobando…", "Server: checking…", "Server: wird geprüft…",
            "Serveur : vérification…", "Servidor: a verificar…", "Server: verifica…",
        },
        ["serverOk"] = new[]
        {
            "Servidor: conectado ✓", "Server: connected ✓", "Server: verbunden ✓",
            "Serveur : connecté ✓", "Servidor: ligado ✓", "Server: connesso ✓",
        },

        // Ventana de ajustes.
        ["uaTitle"] = new[]
        {
            "Acceso desatendido", "Unattended access", "Unbeaufsichtigter Zugriff",
            "Accès sans surveillance", "Acesso não assistido", "Accesso non presidiato",
        },
        ["uaInfo"] = new[]
        {
            "Permite que el dueño de este equipo entre desde la web sin que nadie acepte, con una contraseña fija. Mientras esté conectado verás la barra roja con Detener y todo queda en el historial.",
            "Lets this computer's owner connect from the web without anyone accepting, using a fixed password. While connected you'll see the red bar with Stop, and everything is logged.",
            "Erlaubt dem Besitzer dieses PCs, sich ohne Bestätigung mit einem festen Passwort aus dem Web zu verbinden. Während der Verbindung sehen Sie die rote Leiste mit Stopp; alles wird protokolliert.",
            "Permet au propriétaire de cet ordinateur de se connecter depuis le web sans acceptation, avec un mot de passe fixe. Pendant la connexion, la barre rouge avec Arrêter reste visible et tout est journalisé.",
            "Permite ao dono deste computador ligar-se pela web sem que ninguém aceite, com uma palavra-passe fixa. Durante a ligação verá a barra vermelha com Parar e tudo fica no histórico.",
            "Consente al proprietario di questo computer di collegarsi dal web senza conferma, con una password fissa. Durante la connessione vedrai la barra rossa con Ferma e tutto viene registrato.",
        },
        ["uaEnable"] = new[]
        {
            "Activar acceso desatendido", "Enable unattended access", "Unbeaufsichtigten Zugriff aktivieren",
            "Activer l'accès sans surveillance", "Ativar acesso não assistido", "Attiva accesso non presidiato",
        },
        ["uaPass"] = new[]
        {
            "Contraseña (mínimo 8 caracteres)", "Password (at least 8 characters)", "Passwort (mindestens 8 Zeichen)",
            "Mot de passe (8 caractères minimum)", "Palavra-passe (mínimo 8 caracteres)", "Password (almeno 8 caratteri)",
        },
        ["uaPass2"] = new[]
        {
            "Repite la contraseña", "Repeat the password", "Passwort wiederholen",
            "Répétez le mot de passe", "Repita a palavra-passe", "Ripeti la password",
        },
        ["uaSave"] = new[] { "Guardar", "Save", "Speichern", "Enregistrer", "Guardar", "Salva" },
        ["uaCancel"] = new[] { "Cancelar", "Cancel", "Abbrechen", "Annuler", "Cancelar", "Annulla" },
        ["uaShort"] = new[]
        {
            "La contraseña debe tener al menos 8 caracteres.", "The password must have at least 8 characters.",
            "Das Passwort muss mindestens 8 Zeichen haben.", "Le mot de passe doit comporter au moins 8 caractères.",
            "A palavra-passe deve ter pelo menos 8 caracteres.", "La password deve avere almeno 8 caratteri.",
        },
        ["uaMismatch"] = new[]
        {
            "Las contraseñas no coinciden.", "Passwords don't match.", "Die Passwörter stimmen nicht überein.",
            "Les mots de passe ne correspondent pas.", "As palavras-passe não coincidem.", "Le password non coincidono.",
        },
        ["uaOn"] = new[]
        {
            "Acceso desatendido activado.", "Unattended access enabled.", "Unbeaufsichtigter Zugriff aktiviert.",
            "Accès sans surveillance activé.", "Acesso não assistido ativado.", "Accesso non presidiato attivato.",
        },
        ["uaOff"] = new[]
        {
            "Acceso desatendido desactivado.", "Unattended access disabled.",
            "Unbeaufsichtigter Zugriff deaktiviert.", "Accès sans surveillance désactivé.",
            "Acesso não assistido desativado.", "Accesso non presidiato disattivato.",
        },
        ["uaFail"] = new[]
        {
            "No se pudo guardar. Comprueba la conexión e inténtalo de nuevo.",
            "Couldn't save. Check the connection and try again.",
            "Speichern fehlgeschlagen. Verbindung prüfen und erneut versuchen.",
            "Enregistrement impossible. Vérifiez la connexion et réessayez.",
            "Não foi possível guardar. Verifique a ligação e tente novamente.",
            "Salvataggio non riuscito. Controlla la connessione e riprova.",
        },

        ["unlink"] = new[] { "Desvincular este equipo", "Unlink this computer", "PC-Verknüpfung lösen", "Dissocier cet ordinateur", "Desassociar este computador", "Scollega questo computer" },
        ["openLogs"] = new[] { "Abrir registros", "Open logs", "Protokolle öffnen", "Ouvrir les journaux", "Abrir registos", "Apri registri" },
        ["free"] = new[] { "Gratis", "Free", "Kostenlos", "Gratuit", "Grátis", "Gratis" },
        ["installed"] = new[]
        {
            "RenleRen está instalado. Tienes un acceso directo en el Escritorio y en el menú Inicio.\nTu vinculación se mantiene.",
            "RenleRen is installed. There's a shortcut on your Desktop and Start menu.\nYour link is kept.",
            "RenleRen ist installiert. Verknüpfungen finden Sie auf dem Desktop und im Startmenü.\nIhre Verknüpfung bleibt erhalten.",
            "RenleRen est installé. Un raccourci se trouve sur le Bureau et dans le menu Démarrer.\nVotre association est conservée.",
            "O RenleRen está instalado. Tem um atalho no Ambiente de Trabalho e no menu Iniciar.\nA associação mantém-se.",
            "RenleRen è installato. Trovi un collegamento sul Desktop e nel menu Start.\nIl collegamento resta attivo.",
        },
        ["installFail"] = new[]
        {
            "No se pudo instalar: {0}", "Couldn't install: {0}", "Installation fehlgeschlagen: {0}",
            "Installation impossible : {0}", "Não foi possível instalar: {0}", "Installazione non riuscita: {0}",
        },
        ["shortcutDesc"] = new[]
        {
            "RenleRen · asistencia remota", "RenleRen · remote support", "RenleRen · Fernhilfe",
            "RenleRen · assistance à distance", "RenleRen · assistência remota",
            "RenleRen · assistenza remota",
        },
        ["notLinked"] = new[] { "Sin vincular", "Not linked", "Nicht verknüpft", "Non associé", "Não associado", "Non collegato" },
        ["codeShort"] = new[]
        {
            "Escribe el código completo (8 caracteres).", "Type the full code (8 characters).",
            "Geben Sie den vollständigen Code ein (8 Zeichen).", "Saisissez le code complet (8 caractères).",
            "Escreva o código completo (8 caracteres).", "Scrivi il codice completo (8 caratteri).",
        },
        ["checkingCode"] = new[]
        {
            "Comprobando el código…", "Checking the code…", "Code wird geprüft…",
            "Vérification du code…", "A verificar o código…", "Verifica del codice…",
        },
        ["fingerprint"] = new[]
        {
            "Huella de este equipo:\n{0}\n\nComprueba que coincide en la web y pulsa «Confirmar vinculación».",
            "This computer's fingerprint:\n{0}\n\nCheck it matches on the website and click “Confirm link”.",
            "Fingerabdruck dieses PCs:\n{0}\n\nPrüfen Sie die Übereinstimmung auf der Website und klicken Sie „Verknüpfung bestätigen“.",
            "Empreinte de cet ordinateur :\n{0}\n\nVérifiez qu'elle correspond sur le site et cliquez sur « Confirmer l'association ».",
            "Impressão digital deste computador:\n{0}\n\nConfirme que coincide no site e clique em «Confirmar associação».",
            "Impronta di questo computer:\n{0}\n\nVerifica che coincida sul sito e premi «Conferma collegamento».",
        },
        ["waitWeb"] = new[]
        {
            "Esperando confirmación en la web…", "Waiting for confirmation on the website…",
            "Warte auf Bestätigung auf der Website…", "En attente de confirmation sur le site…",
            "A aguardar confirmação no site…", "In attesa di conferma sul sito…",
        },
        ["linkRejected"] = new[]
        {
            "Vinculación rechazada en la web.", "Link declined on the website.",
            "Verknüpfung auf der Website abgelehnt.", "Association refusée sur le site.",
            "Associação recusada no site.", "Collegamento rifiutato sul sito.",
        },
        ["codeExpired"] = new[]
        {
            "El código ha caducado. Genera otro en la web.", "The code has expired. Create a new one on the website.",
            "Der Code ist abgelaufen. Erstellen Sie auf der Website einen neuen.", "Le code a expiré. Générez-en un autre sur le site.",
            "O código expirou. Gere outro no site.", "Il codice è scaduto. Generane un altro sul sito.",
        },
        ["codeInvalid"] = new[]
        {
            "Código no válido o caducado. Genera otro en la web.", "Invalid or expired code. Create a new one on the website.",
            "Ungültiger oder abgelaufener Code. Erstellen Sie einen neuen.", "Code invalide ou expiré. Générez-en un autre sur le site.",
            "Código inválido ou expirado. Gere outro no site.", "Codice non valido o scaduto. Generane un altro sul sito.",
        },
        ["rateLimited"] = new[]
        {
            "Demasiados intentos. Espera 15 minutos.", "Too many attempts. Wait 15 minutes.",
            "Zu viele Versuche. Warten Sie 15 Minuten.", "Trop de tentatives. Attendez 15 minutes.",
            "Demasiadas tentativas. Aguarde 15 minutos.", "Troppi tentativi. Attendi 15 minuti.",
        },
        ["noInternet"] = new[]
        {
            "Sin conexión con el servidor. Revisa Internet.", "No connection to the server. Check your Internet.",
            "Keine Verbindung zum Server. Prüfen Sie das Internet.", "Pas de connexion au serveur. Vérifiez Internet.",
            "Sem ligação ao servidor. Verifique a Internet.", "Nessuna connessione al server. Controlla Internet.",
        },
        ["serverError"] = new[]
        {
            "Error del servidor: {0}.", "Server error: {0}.", "Serverfehler: {0}.",
            "Erreur du serveur : {0}.", "Erro do servidor: {0}.", "Errore del server: {0}.",
        },
        ["connecting"] = new[]
        {
            "Conectando…", "Connecting…", "Verbindung wird hergestellt…",
            "Connexion…", "A ligar…", "Connessione…",
        },
        ["ready"] = new[]
        {
            "Listo · esperando a tu técnico", "Ready · waiting for your technician",
            "Bereit · warte auf Ihren Techniker", "Prêt · en attente de votre technicien",
            "Pronto · à espera do seu técnico", "Pronto · in attesa del tecnico",
        },
        ["revoked"] = new[]
        {
            "Este equipo se ha desvinculado desde la web. Vuelve a vincularlo con un código nuevo.",
            "This computer was unlinked from the website. Link it again with a new code.",
            "Dieser PC wurde auf der Website entkoppelt. Verknüpfen Sie ihn mit einem neuen Code.",
            "Cet ordinateur a été dissocié depuis le site. Associez-le de nouveau avec un nouveau code.",
            "Este computador foi desassociado no site. Associe-o de novo com um código novo.",
            "Questo computer è stato scollegato dal sito. Ricollegalo con un nuovo codice.",
        },
        ["disconnectedErr"] = new[]
        {
            "Desconectado por un error. Cierra y vuelve a abrir.", "Disconnected by an error. Close and reopen.",
            "Durch einen Fehler getrennt. Schließen und neu öffnen.", "Déconnecté suite à une erreur. Fermez et rouvrez.",
            "Desligado por um erro. Feche e volte a abrir.", "Disconnesso per un errore. Chiudi e riapri.",
        },
        ["startFail"] = new[]
        {
            "No se pudo iniciar: {0}", "Couldn't start: {0}", "Start fehlgeschlagen: {0}",
            "Démarrage impossible : {0}", "Não foi possível iniciar: {0}", "Avvio non riuscito: {0}",
        },
        ["acceptedWaiting"] = new[]
        {
            "Aceptado · esperando a que el técnico abra tu pantalla…",
            "Accepted · waiting for the technician to open your screen…",
            "Angenommen · warte, bis der Techniker Ihren Bildschirm öffnet…",
            "Accepté · en attente que le technicien ouvre votre écran…",
            "Aceite · à espera que o técnico abra o seu ecrã…",
            "Accettato · in attesa che il tecnico apra il tuo schermo…",
        },

        // Pregunta sobre un técnico.
        ["wantsConnect"] = new[]
        {
            "{0} quiere conectarse", "{0} wants to connect", "{0} möchte sich verbinden",
            "{0} souhaite se connecter", "{0} quer ligar-se", "{0} vuole connettersi",
        },
        ["askWithControl"] = new[]
        {
            "Podrá ver tu pantalla. También ha pedido controlar tu ratón y teclado; márcalo solo si quieres permitirlo.",
            "They'll see your screen. They also asked to control your mouse and keyboard; tick it only if you want to allow it.",
            "Er sieht Ihren Bildschirm. Er bittet auch um Maus- und Tastatursteuerung; nur ankreuzen, wenn Sie es erlauben.",
            "Il verra votre écran. Il demande aussi à contrôler souris et clavier ; cochez seulement si vous l'acceptez.",
            "Poderá ver o seu ecrã. Também pediu para controlar o rato e o teclado; marque só se quiser permitir.",
            "Potrà vedere il tuo schermo. Ha chiesto anche di controllare mouse e tastiera; spunta solo se vuoi consentirlo.",
        },
        ["askViewOnly"] = new[]
        {
            "Podrá ver tu pantalla (sin controlar tu ratón ni teclado).", "They'll see your screen (without controlling your mouse or keyboard).",
            "Er sieht Ihren Bildschirm (ohne Maus- oder Tastatursteuerung).", "Il verra votre écran (sans contrôler votre souris ni votre clavier).",
            "Poderá ver o seu ecrã (sem controlar o rato nem o teclado).", "Potrà vedere il tuo schermo (senza controllare mouse e tastiera).",
        },
        ["requestStatus"] = new[] { "Solicitud de conexión", "Connection request", "Verbindungsanfrage", "Demande de connexion", "Pedido de ligação", "Richiesta di connessione" },
        ["startingConn"] = new[]
        {
            "Iniciando la conexión…", "Starting the connection…", "Verbindung wird gestartet…",
            "Démarrage de la connexion…", "A iniciar a ligação…", "Avvio della connessione…",
        },
        ["sharingWith"] = new[]
        {
            "Compartiendo tu pantalla con {0}", "Sharing your screen with {0}", "Ihr Bildschirm wird mit {0} geteilt",
            "Partage de votre écran avec {0}", "A partilhar o seu ecrã com {0}", "Condivisione dello schermo con {0}",
        },
        ["inSession"] = new[] { "Sesión en curso", "Session in progress", "Sitzung läuft", "Session en cours", "Sessão em curso", "Sessione in corso" },

        ["confirmUnlink"] = new[]
        {
            "¿Desvincular este equipo? Tendrás que vincularlo de nuevo con un código.",
            "Unlink this computer? You'll need a code to link it again.",
            "Diesen PC entkoppeln? Zum erneuten Verknüpfen brauchen Sie einen Code.",
            "Dissocier cet ordinateur ? Il faudra un code pour l'associer à nouveau.",
            "Desassociar este computador? Precisará de um código para o associar de novo.",
            "Scollegare questo computer? Servirà un codice per ricollegarlo.",
        },
        ["updateAsk"] = new[]
        {
            "Hay una nueva versión de RenleRen ({0}). Tienes la {1}.\n¿Actualizar ahora? Tardará un minuto y se volverá a abrir sola.",
            "A new version of RenleRen is available ({0}). You have {1}.\nUpdate now? It takes a minute and reopens by itself.",
            "Eine neue Version von RenleRen ist verfügbar ({0}). Sie haben {1}.\nJetzt aktualisieren? Dauert eine Minute und startet von selbst neu.",
            "Une nouvelle version d'RenleRen est disponible ({0}). Vous avez la {1}.\nMettre à jour ? Cela prend une minute et se rouvre tout seul.",
            "Há uma nova versão do RenleRen ({0}). Tem a {1}.\nAtualizar agora? Demora um minuto e volta a abrir sozinho.",
            "È disponibile una nuova versione di RenleRen ({0}). Hai la {1}.\nAggiornare ora? Richiede un minuto e si riapre da solo.",
        },
        ["updateDownloading"] = new[]
        {
            "Descargando la actualización…", "Downloading the update…", "Update wird heruntergeladen…",
            "Téléchargement de la mise à jour…", "A transferir a atualização…", "Download dell'aggiornamento…",
        },
        ["updateBadSig"] = new[]
        {
            "La actualización no está firmada por Bramero TPV y no se ha instalado. Descárgala desde la web.",
            "The update isn't signed by Bramero TPV and wasn't installed. Download it from the website.",
            "Das Update ist nicht von Bramero TPV signiert und wurde nicht installiert. Laden Sie es von der Website.",
            "La mise à jour n'est pas signée par Bramero TPV et n'a pas été installée. Téléchargez-la sur le site.",
            "A atualização não está assinada pela Bramero TPV e não foi instalada. Transfira-a do site.",
            "L'aggiornamento non è firmato da Bramero TPV e non è stato installato. Scaricalo dal sito.",
        },
        ["sodiumMissing"] = new[]
        {
            "No se pudo cargar un componente de seguridad de RenleRen. Reinstala la app o desactiva temporalmente el bloqueo del antivirus.",
            "A security component of RenleRen could not be loaded. Reinstall the app or temporarily allow it in your antivirus.",
            "Eine Sicherheitskomponente von RenleRen konnte nicht geladen werden. Installieren Sie die App neu oder erlauben Sie sie im Virenschutz.",
            "Un composant de sécurité d'RenleRen n'a pas pu être chargé. Réinstallez l'application ou autorisez-la dans l'antivirus.",
            "Não foi possível carregar um componente de segurança do RenleRen. Reinstale a app ou permita-a no antivírus.",
            "Impossibile caricare un componente di sicurezza di RenleRen. Reinstalla l'app o consentila nell'antivirus.",
        },
        ["alreadyOpen"] = new[]
        {
            "RenleRen ya está abierto. Búscalo en la barra de tareas.", "RenleRen is already open. Look for it in the taskbar.",
            "RenleRen ist bereits geöffnet. Sehen Sie in der Taskleiste nach.", "RenleRen est déjà ouvert. Cherchez-le dans la barre des tâches.",
            "O RenleRen já está aberto. Procure-o na barra de tarefas.", "RenleRen è già aperto. Cercalo nella barra delle applicazioni.",
        },
        ["langRestart"] = new[]
        {
            "El idioma se aplicará al reiniciar RenleRen. ¿Reiniciar ahora?",
            "The language applies after restarting RenleRen. Restart now?",
            "Die Sprache gilt nach einem Neustart von RenleRen. Jetzt neu starten?",
            "La langue s'appliquera au redémarrage d'RenleRen. Redémarrer maintenant ?",
            "O idioma aplica-se ao reiniciar o RenleRen. Reiniciar agora?",
            "La lingua sarà applicata al riavvio di RenleRen. Riavviare ora?",
        },
    };
}
