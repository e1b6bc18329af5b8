/*
 * Holds the installer's translated strings for the model download and preparation steps. It picks
 * one set from an installer-supplied language and formats byte counts into the download line.
 */
using System.Globalization;

namespace GarvoVan.Desktop.Runtime;

/// <summary>Installer-owned text for model download and preparation.</summary>
internal sealed record ModelDownloadText(
    string Installing,
    string Cancel,
    string Checking,
    string Preparing,
    string Downloaded,
    string VerifyHash,
    string SearchProgress)
{
    /// <summary>Picks the ru/de/es/fr copy for the installer language; any other language gets English.</summary>
    internal static ModelDownloadText ForInstaller()
    {
        var culture=CultureInfo.CurrentUICulture;
        // GARVOVAN_INSTALLER_LANGUAGE is read as a numeric LCID. A missing or non-numeric value
        // keeps the UI culture, and an LCID with no known culture throws ArgumentException, which
        // is swallowed.
        if(int.TryParse(Environment.GetEnvironmentVariable("GARVOVAN_INSTALLER_LANGUAGE"),out int lcid))
            try{culture=CultureInfo.GetCultureInfo(lcid);}catch(ArgumentException){}
        // Matching on the two-letter name means regional variants such as de-AT or fr-CA share one
        // copy.
        return culture.TwoLetterISOLanguageName switch
        {
            "ru" => new("Установка {0}","Отмена","Проверка установленной модели…","Подготовка модели к работе…","Загружено {0} из {1} МБ","Проверка SHA-256…","Загрузка и проверка модели смыслового поиска…"),
            "de" => new("{0} installieren","Abbrechen","Installiertes Modell wird geprüft…","Modell wird vorbereitet…","{0} von {1} MB heruntergeladen","SHA-256 wird geprüft…","Modell für die semantische Suche wird heruntergeladen und geprüft…"),
            "es" => new("Instalación de {0}","Cancelar","Comprobando el modelo instalado…","Preparando el modelo…","{0} de {1} MB descargados","Comprobando SHA-256…","Descargando y verificando el modelo de búsqueda semántica…"),
            "fr" => new("Installation de {0}","Annuler","Vérification du modèle installé…","Préparation du modèle…","{0} Mo sur {1} téléchargés","Vérification de SHA-256…","Téléchargement et vérification du modèle de recherche sémantique…"),
            _ => new("Installing {0}","Cancel","Checking the installed model…","Preparing the model…","Downloaded {0} of {1} MB","Verifying SHA-256…","Downloading and verifying the semantic search model…"),
        };
    }

    /// <summary>
    /// Only Downloaded takes two placeholders. Integer division into decimal megabytes truncates:
    /// 2_999_999 of 10_000_000 bytes gives 2 of 10.
    /// </summary>
    internal string FormatBytes(long done,long total)=>string.Format(Downloaded,done/1_000_000,total/1_000_000);
}
