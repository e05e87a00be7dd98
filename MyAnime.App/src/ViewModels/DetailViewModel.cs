/*
 * View model for one show's detail screen. It loads the show from the repository, keeps status,
 * rating, comment, custom title and season split in observable properties, and writes all of them
 * back through Save whenever one changes. Tabs and episode tiles are rebuilt from a season layout.
 * Each seen change goes through the library and is then reread from the repository, so the tiles
 * and the progress line match what is stored. The file also defines the tab, tile and status items
 * the screen binds to, and a converter that lights stars up to the rating.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyAnime.App.Services;
using MyAnime.Core;
using MyAnime.Core.Data;

namespace MyAnime.App.ViewModels;

/// <summary>
/// The detail screen of one show: season tabs, episode tiles and the personal fields, each change
/// saved at once.
/// </summary>
public sealed partial class DetailViewModel : ObservableObject
{
    private readonly AnimeLibrary _library;
    private readonly Action _close;
    /// <summary>
    /// _layout is null until BuildTabs runs, or when the repository returns none; _seen starts
    /// empty.
    /// </summary>
    private SeasonLayout? _layout;
    private IReadOnlySet<EpisodeRef> _seen = new HashSet<EpisodeRef>();

    [ObservableProperty] private StatusOption _status;
    [ObservableProperty] private int _rating;
    [ObservableProperty] private string? _comment;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayTitle), nameof(OtherTitles))]
    private string? _customTitle;
    [ObservableProperty] private bool _japaneseSplit;
    [ObservableProperty] private string _progressText = "";

    public DetailViewModel(AnimeLibrary library, long id, Action close)
    {
        _library = library;
        _close = close;
        // The result of Get is taken as non-null, so the id must exist.
        Anime = library.Repository.Get(id)!;
        // Backing fields are set directly so that opening the show saves nothing.
        _status = StatusOptions.First(o => o.Value == Anime.Status);
        _rating = Anime.Rating ?? 0;
        _comment = Anime.Comment;
        _customTitle = Anime.TitleFrCustom;
        // Any mode other than Tmdb counts as the Japanese split.
        _japaneseSplit = Anime.SeasonMode != SeasonMode.Tmdb;
        // BuildTabs comes last because it reads JapaneseSplit.
        BuildTabs();
    }

    public Anime Anime { get; }
    public string DisplayTitle => Anime.DisplayTitle;
    public string OtherTitles => AnimeRepository.OtherTitles(Anime);
    public string? NextEpisode => Anime.NextEpisodeLabel is { } label
        ? "Prochain : " + label + (Anime.NextEpisodeDate is { } d ? $" · le {d:dd/MM/yyyy}" : "")
        : null;
    /// <summary>
    /// There is one option per enum value, in declaration order, each labelled by Label().
    /// </summary>
    public IReadOnlyList<StatusOption> StatusOptions { get; } = [.. Enum.GetValues<WatchStatus>().Select(s => new StatusOption(s, s.Label()))];
    public int[] Stars { get; } = [1, 2, 3, 4, 5];
    public ObservableCollection<SeasonTab> Tabs { get; } = [];
    public ObservableCollection<EpisodeTile> Episodes { get; } = [];

    // The ComboBox writes null back when the screen closes and its list goes; that is no choice.
    partial void OnStatusChanged(StatusOption value)
    {
        if (value is not null) Save();
    }

    partial void OnRatingChanged(int value) => Save();
    partial void OnCommentChanged(string? value) => Save();

    partial void OnCustomTitleChanged(string? value)
    {
        // The shown titles are read from the entity, so it takes the new name too.
        Anime.TitleFrCustom = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // A blank title becomes null on the entity, so "  " clears the custom name. Save then
        // writes every user field.
        Save();
    }

    partial void OnJapaneseSplitChanged(bool value)
    {
        // The change is saved before the tabs are rebuilt, and rebuilding returns the selection to
        // the first tab.
        Save();
        BuildTabs();
    }

    /// <summary>No rating (0 stars) is stored as null, since the schema only takes 1 to 10.</summary>
    private void Save() => _library.Repository.UpdateUserFields(Anime.Id, Status.Value, Rating == 0 ? null : Rating,
        Comment, CustomTitle, JapaneseSplit ? SeasonMode.Japonais : SeasonMode.Tmdb);

    private void BuildTabs()
    {
        // The Japanese split is shown with the TMDB specials it lacks; TMDB's own split as stored.
        _layout = JapaneseSplit ? _library.Repository.GetDisplayLayout(Anime.Id) : _library.Repository.GetLayout(Anime.Id, SeasonMode.Tmdb);
        // Old tabs and tiles are dropped. Seen data is reloaded before the first tab is selected,
        // so its tiles start from the stored state; a layout with no seasons leaves both lists
        // empty.
        Tabs.Clear();
        Episodes.Clear();
        // A tab's Index is its position in the layout and is later passed back as the season
        // index.
        foreach (var (season, i) in (_layout?.Seasons ?? []).Select((s, i) => (s, i)))
            Tabs.Add(new SeasonTab(i, season));
        RefreshSeen();
        if (Tabs.Count > 0) SelectTab(Tabs[0]);
    }

    [RelayCommand]
    private void SelectTab(SeasonTab tab)
    {
        // Exactly one tab ends up selected.
        foreach (var t in Tabs) t.IsSelected = t == tab;
        Episodes.Clear();
        // Tile indexes are zero-based, and tiles from the specials season are marked as bonus.
        foreach (var (episode, i) in tab.Def.Episodes.Select((e, i) => (e, i)))
            Episodes.Add(new EpisodeTile(tab.Index, i, episode, _seen.Contains(episode.Ref)) { IsBonus = tab.Def.IsSpecials });
    }

    [RelayCommand]
    private void ToggleSeen(EpisodeTile tile)
    {
        // The opposite of the tile's current state is stored, and then every tile is reread
        // instead of flipping this one locally.
        _library.ToggleEpisode(Anime.Id, tile.Info.Ref, !tile.Seen);
        RefreshSeen();
    }

    [RelayCommand]
    private void MarkSeenUpTo(EpisodeTile tile)
    {
        // A layout exists here because tiles are only created after one was built; both indexes
        // are positions within it.
        _library.MarkSeenUpTo(Anime.Id, _layout!, tile.SeasonIndex, tile.Index);
        RefreshSeen();
    }

    private void RefreshSeen()
    {
        _seen = _library.Repository.GetSeen(Anime.Id);
        // Only the tiles of the current tab need updating.
        foreach (var t in Episodes) t.Seen = _seen.Contains(t.Info.Ref);
        // With no layout this produces "Aucun épisode · 0 / 0".
        var (season, seen, total) = _layout is null ? ("Aucun épisode", 0, 0) : SeasonRules.Progress(_layout, _seen);
        ProgressText = $"{season} · {seen} / {total}";
    }

    [RelayCommand]
    private void SetRating(int star) => Rating = star;

    [RelayCommand]
    private void Delete()
    {
        if (MessageBox.Show($"Retirer « {DisplayTitle} » de ta collection ? Les épisodes vus, la note et le commentaire seront perdus.",
                "MyAnime", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The show is deleted only after a Yes, and the screen closes afterwards.
        _library.Repository.Delete(Anime.Id);
        _close();
    }

    [RelayCommand]
    private void Back() => _close();
}

public static class DetailLabels
{
    /// <summary>Étoile pleine si la note (0-5) atteint le numéro de l'étoile.</summary>
    public static readonly IMultiValueConverter StarOn = new StarConverter();

    private sealed class StarConverter : IMultiValueConverter
    {
        /// <summary>
        /// Returns a boxed bool: star 3 with rating 4 gives true, and star 5 with rating 4 gives
        /// false. Any other input shape gives false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) =>
            values.Length == 2
            && values[0] is int star && values[1] is int rating
            && star <= rating;

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}

public sealed partial class SeasonTab(int index, SeasonDef def) : ObservableObject
{
    public int Index { get; } = index;
    public SeasonDef Def { get; } = def;
    /// <summary>
    /// The specials season is shown as "Bonus" rather than by its name.
    /// </summary>
    public string Label { get; } = def.IsSpecials ? "Bonus" : def.Name;
    public int Count { get; } = def.Episodes.Count;

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class EpisodeTile(int seasonIndex, int index, EpisodeInfo info, bool seen) : ObservableObject
{
    public int SeasonIndex { get; } = seasonIndex;
    public int Index { get; } = index;
    public EpisodeInfo Info { get; } = info;
    public bool IsBonus { get; init; }
    public int Number { get; } = index + 1;

    [ObservableProperty] private bool _seen = seen;

    public string Tooltip
    {
        get
        {
            string line = (IsBonus ? $"Bonus {Number}" : $"Ép. {Number}") + (Info.Title is { } t ? " · " + t : "");
            List<string> meta = [];
            // A TMDB season 0 episode shown in a regular tab is flagged as special.
            if (!IsBonus && Info.Ref.TmdbSeason == 0) meta.Add("épisode spécial");
            // For example, 95 minutes gives "1 h 35", 125 gives "2 h 05" and 45 gives "45 min".
            if (Info.Runtime is { } m) meta.Add(m >= 60 ? $"{m / 60} h {m % 60:00}" : $"{m} min");
            if (Info.AirDate is { } d) meta.Add($"diffusé le {d:dd/MM/yyyy}");
            // The second line appears only when there is at least one metadata item.
            return meta.Count == 0 ? line : line + "\n" + string.Join(" · ", meta);
        }
    }
}

public sealed record StatusOption(WatchStatus Value, string Label)
{
    /// <summary>
    /// Controls that show an item as text display its label.
    /// </summary>
    public override string ToString() => Label;
}
