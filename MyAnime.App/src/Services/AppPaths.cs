/*
 * Works out where the database and TMDB key file sit beside the executable, and finds the TMDB
 * key. A non-empty tmdb.key file wins over a resource of the same name embedded in the assembly.
 */
using System.IO;
using System.Reflection;

namespace MyAnime.App.Services;

public enum TmdbKeySource { None, File, Embedded }

public static class AppPaths
{
    public static string BaseDir => AppContext.BaseDirectory;

    // The database lives next to the executable.
    public static string Database => Path.Combine(BaseDir, "MyAnime.db");

    public static string KeyFile => Path.Combine(BaseDir, "tmdb.key");

    /// <summary>
    /// Whitespace-only text counts as absent in both sources. The Source value tells callers where
    /// the key came from, and (null, None) means neither source gave text.
    /// </summary>
    public static (string? Key, TmdbKeySource Source) TmdbKey()
    {
        if (File.Exists(KeyFile))
        {
            var fileKey = File.ReadAllText(KeyFile).Trim();
            if (fileKey.Length > 0) return (fileKey, TmdbKeySource.File);
        }

        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tmdb.key");
        if (s is not null)
        {
            using var reader = new StreamReader(s);
            var embedded = reader.ReadToEnd().Trim();
            if (embedded.Length > 0) return (embedded, TmdbKeySource.Embedded);
        }
        return (null, TmdbKeySource.None);
    }

    /// <summary>
    /// Overwrites any existing key file. After DeleteTmdbKey, TmdbKey falls back to the embedded
    /// key, if there is one.
    /// </summary>
    public static void SaveTmdbKey(string key) => File.WriteAllText(KeyFile, key.Trim());

    public static void DeleteTmdbKey() => File.Delete(KeyFile);
}
