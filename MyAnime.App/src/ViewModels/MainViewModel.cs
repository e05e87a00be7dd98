/*
 * Drives the main window. It loads every summary from the library into _all, then rebuilds the
 * visible Rows from either a text search or a status plus letter filter. Typing text also starts a
 * debounced TMDB search whose results can be added to the collection. Each change to the
 * collection, whether an add, an update or a closed detail view, runs Reload, which refreshes the
 * sidebar counts before filtering again. Selection flags on the filter objects are switched off
 * and on by hand beside the Selected* properties, so at most one entry of each list is marked.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyAnime.Core;

namespace MyAnime.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly AnimeLibrary _library;
    /// <summary>
    /// The full, unfiltered collection; Rows is always derived from it and never read back.
    /// </summary>
    private IReadOnlyList<AnimeSummary> _all = Array.Empty<AnimeSummary>();
    private CancellationTokenSource? _searchCts;

    [ObservableProperty] private StatusFilter _selectedStatus;
    [ObservableProperty] private LetterFilter _selectedLetter;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _heading = "Tous mes animés";
    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _isOnlineLoading;
    [ObservableProperty] private string? _onlineMessage;
    [ObservableProperty] private DetailViewModel? _detail;
    /// <summary>
    /// Changing this re-evaluates CanUpdateAll, which disables the update command while a run is in
    /// progress.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdateAllCommand))]
    private bool _isUpdating;
    [ObservableProperty] private string? _updateMessage;

    public ObservableCollection<AnimeSummary> Rows { get; } = new();
    public ObservableCollection<OnlineResultViewModel> OnlineResults { get; } = new();
    public ObservableCollection<StatusFilter> StatusFilters { get; }
    public ObservableCollection<LetterFilter> Letters { get; }

    public bool OnlineAvailable => _library.IsOnlineAvailable;

    public MainViewModel(AnimeLibrary library)
    {
        _library = library;
        StatusFilters = new ObservableCollection<StatusFilter>
        {
            new("Tous"),
            new(WatchStatusLabels.Label(WatchStatus.EnCours), WatchStatus.EnCours),
            new(WatchStatusLabels.Label(WatchStatus.AVoir), WatchStatus.AVoir),
            new(WatchStatusLabels.Label(WatchStatus.Termine), WatchStatus.Termine),
            new(WatchStatusLabels.Label(WatchStatus.EnPause), WatchStatus.EnPause),
            new(WatchStatusLabels.Label(WatchStatus.Abandonne), WatchStatus.Abandonne),
        };
        // Builds 28 entries: "Tout", "#", then A to Z from the code points 65 to 90.
        Letters = new ObservableCollection<LetterFilter>(
            new[] { "Tout", "#" }.Concat(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()))
                .Select(l => new LetterFilter(l)));
        // Assigned through the backing fields, so no change handlers fire before Reload fills the
        // rows.
        _selectedStatus = StatusFilters[0];
        _selectedStatus.IsSelected = true;
        _selectedLetter = Letters[0];
        _selectedLetter.IsSelected = true;
        Reload();
    }

    public void Reload()
    {
        _all = _library.Repository.GetSummaries();
        foreach (var f in StatusFilters)
        {
            // Counts cover the whole collection and ignore search and letter; "Tous" gets the
            // total.
            f.Count = f.Status is null ? _all.Count : _all.Count(s => s.Status == f.Status);
        }
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        IEnumerable<AnimeSummary> rows = _all;
        if (IsSearching)
        {
            // Both the query and each title go through SortKey before an ordinal containment test.
            // A search ignores the status and letter filters entirely.
            var key = TitleRules.SortKey(SearchText);
            rows = rows.Where(s => TitleRules.SortKey(s.DisplayTitle).Contains(key, StringComparison.Ordinal)
                || TitleRules.SortKey(s.OtherTitles).Contains(key, StringComparison.Ordinal));
        }
        else
        {
            if (SelectedStatus.Status is { } st) rows = rows.Where(s => s.Status == st);
            // Letters are collected after the status filter but before the letter filter, so the
            // bar disables only letters missing from the current status.
            var present = rows.Select(s => s.Letter.ToString()).ToHashSet();
            foreach (var l in Letters) l.IsEnabled = l.Label == "Tout" || present.Contains(l.Label);
            if (SelectedLetter.Label != "Tout") rows = rows.Where(s => s.Letter.ToString() == SelectedLetter.Label);
        }

        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);

        Heading = IsSearching ? "Dans ta collection" : SelectedStatus.Status is null ? "Tous mes animés" : SelectedStatus.Label;
        var n = Rows.Count;
        // For example n = 0 gives "aucun animé", 1 gives "1 animé" and 5 gives "5 animés".
        CountText = n switch { 0 => "aucun animé", 1 => "1 animé", _ => $"{n} animés" };
    }

    [RelayCommand]
    private void SelectStatus(StatusFilter f)
    {
        SelectedStatus.IsSelected = false;
        SelectedStatus = f;
        f.IsSelected = true;
        // Resets the letter to "Tout", since the old letter may have no titles under the new
        // status.
        SelectLetterCore(Letters[0]);
        // Leaving a detail view goes through Reload, which fetches the data again, because changes
        // may have been made there.
        if (Detail is not null) { Detail = null; Reload(); } else ApplyFilters();
    }

    [RelayCommand]
    private void SelectLetter(LetterFilter l)
    {
        if (!l.IsEnabled) return;
        SelectLetterCore(l);
        ApplyFilters();
    }

    private void SelectLetterCore(LetterFilter l)
    {
        SelectedLetter.IsSelected = false;
        SelectedLetter = l;
        l.IsSelected = true;
    }

    partial void OnSearchTextChanged(string value)
    {
        IsSearching = !string.IsNullOrWhiteSpace(value);
        ApplyFilters();
        // Fire-and-forget: errors and cancellation are handled inside the method.
        _ = SearchOnlineDebouncedAsync(value);
    }

    private async Task SearchOnlineDebouncedAsync(string text)
    {
        // Cancels any pending search, so only the most recent keystroke reaches TMDB.
        _searchCts?.Cancel();
        OnlineResults.Clear();
        OnlineMessage = null;
        // Queries shorter than two non-blank characters only clear the online panel.
        if (!IsSearching || text.Trim().Length < 2)
        {
            IsOnlineLoading = false;
            return;
        }
        if (!OnlineAvailable)
        {
            OnlineMessage = "Recherche en ligne indisponible : ajoute ta clé TMDB dans les Réglages (en bas à gauche).";
            return;
        }
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // A 400 ms pause: a keystroke within it cancels this token, and the delay throws
            // before any network call is made.
            await Task.Delay(400, cts.Token);
            IsOnlineLoading = true;
            var results = await _library.SearchOnlineAsync(text, cts.Token);
            // Drops results if a newer search cancelled this one during the request.
            if (cts.IsCancellationRequested) return;
            // At most 20 results are shown; the empty message depends on the full count.
            foreach (var r in results.Take(20)) OnlineResults.Add(new OnlineResultViewModel(r));
            OnlineMessage = results.Count == 0 ? "Aucun animé trouvé sur TMDB." : null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            OnlineMessage = "Recherche en ligne impossible : " + ex.Message;
        }
        finally
        {
            // A newer search has replaced _searchCts, so only the latest search owns the loading
            // flag.
            if (ReferenceEquals(_searchCts, cts)) IsOnlineLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddAsync(OnlineResultViewModel r)
    {
        // Skips repeated clicks while an add for the same result is still awaiting.
        if (r.Owned || r.IsAdding) return;
        r.IsAdding = true;
        try
        {
            await _library.AddFromTmdbAsync(r.TmdbId);
            r.Owned = true;
            Reload();
        }
        catch (Exception ex)
        {
            OnlineMessage = $"Ajout de « {r.Title} » impossible : {ex.Message}";
        }
        finally
        {
            r.IsAdding = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAllAsync()
    {
        if (!OnlineAvailable)
        {
            UpdateMessage = "Mise à jour impossible : ajoute ta clé TMDB dans les Réglages (en bas à gauche).";
            return;
        }
        IsUpdating = true;
        UpdateMessage = "Mise à jour…";
        try
        {
            var progress = new Progress<UpdateProgress>(p =>
                UpdateMessage = $"Mise à jour… {p.Done + 1} / {p.Total} · {p.Current}");
            var report = await _library.UpdateAllAsync(progress);
            UpdateMessage = report.Summary();
            // While a detail view is open, the reload is deferred to CloseDetail.
            if (Detail is null) Reload();
        }
        catch (Exception ex)
        {
            UpdateMessage = "Mise à jour impossible : " + ex.Message;
        }
        finally
        {
            IsUpdating = false;
        }
    }

    private bool CanUpdateAll() => !IsUpdating;

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    [RelayCommand]
    private void GoHome()
    {
        Detail = null;
        // Clearing the text runs OnSearchTextChanged, which clears the online results before the
        // status and letter are reset.
        SearchText = "";
        SelectedStatus.IsSelected = false;
        SelectedStatus = StatusFilters[0];
        SelectedStatus.IsSelected = true;
        SelectLetterCore(Letters[0]);
        Reload();
    }

    [RelayCommand]
    private void Open(AnimeSummary s)
    {
        // The detail view gets CloseDetail as its callback, so closing it reloads the list.
        Detail = new DetailViewModel(_library, s.Id, CloseDetail);
    }

    private void CloseDetail()
    {
        Detail = null;
        Reload();
    }
}

/// <summary>A sidebar entry: "Tous" has no status; Count covers the whole collection.</summary>
public sealed partial class StatusFilter(string label, WatchStatus? status = null) : ObservableObject
{
    public string Label { get; } = label;
    public WatchStatus? Status { get; } = status;

    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isSelected;
}

/// <summary>A letter of the bar: "Tout", "#", then A to Z; disabled when no title starts with it.</summary>
public sealed partial class LetterFilter(string label) : ObservableObject
{
    public string Label { get; } = label;

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _isSelected;
}
